/*
 * Finds the static operator that a delegate type declares for combining or removing delegates. It
 * maps the operation name to the operator's metadata name, then takes the first non-generic method
 * with exactly two parameters, both of that same delegate type, or returns null when none matches.
 */
using System.Linq;
using System.Reflection;

namespace DraveVan.PhoneTile;

/// <summary>
/// Finds a delegate type's static addition or subtraction operator by its
/// two-parameter, delegate-typed signature.
/// </summary>
internal static class LiveMixRuntimeDelegateOperations
{
    internal static MethodInfo FindBinaryOperator(Type delegateType, string operation)
    {
        if (delegateType == null) throw new ArgumentNullException(nameof(delegateType));
        // Only "Combine" and "Remove" are accepted; any other string throws before reflection
        // runs.
        var operatorName = operation switch
        {
            "Combine" => "op_Addition",
            "Remove" => "op_Subtraction",
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
        return delegateType.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(method =>
            {
                if (!string.Equals(method.Name, operatorName, StringComparison.Ordinal) ||
                    method.IsGenericMethodDefinition)
                {
                    return false;
                }
                var parameters = method.GetParameters();
                return parameters.Length == 2 &&
                    parameters.All(parameter => parameter.ParameterType == delegateType);
            });
    }
}
