/*
 * Copies a list into a read-only array wrapper so callers' later edits never show through.
 */
namespace DraveVan.PhoneTile;

internal static class PhoneViewModelCollections
{
    public static IReadOnlyList<T> Freeze<T>(IReadOnlyList<T>? values, string parameterName)
    {
        if (values is null)
            throw new ArgumentNullException(parameterName);
        return Array.AsReadOnly(values.ToArray());
    }
}
