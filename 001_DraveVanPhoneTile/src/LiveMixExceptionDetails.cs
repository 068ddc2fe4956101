/*
 * Builds a one-line "stage: type: message" summary of an exception, unwrapping reflection wrappers
 * so the type and message reported are those of the underlying failure.
 */
using System.Reflection;

namespace DraveVan.PhoneTile;

/// <summary>
/// Formats a short stage/type/message line for an exception.
/// Exception objects themselves are never retained.
/// </summary>
internal static class LiveMixExceptionDetails
{
    internal static string Describe(Exception exception, string stage)
    {
        if (exception == null) throw new ArgumentNullException(nameof(exception));
        if (string.IsNullOrWhiteSpace(stage)) throw new ArgumentException("Stage is required.", nameof(stage));

        var primary = exception;
        // Example: a TargetInvocationException around InvalidOperationException("boom") with stage
        // "read" yields "read: InvalidOperationException: boom".
        while (primary is TargetInvocationException && primary.InnerException != null)
            primary = primary.InnerException;

        var message = string.IsNullOrWhiteSpace(primary.Message)
            ? primary.GetType().Name
            : primary.Message.Trim();
        return $"{stage}: {primary.GetType().Name}: {message}";
    }
}
