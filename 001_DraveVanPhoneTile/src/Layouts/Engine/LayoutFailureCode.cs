/*
 * Returns null unchanged. Returns any identifier of 1 to 64 ASCII letters, digits or underscores
 * that starts with a letter. Anything else becomes UNEXPECTED_FAILURE.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutFailureCode
{
    public const string Unexpected = "UNEXPECTED_FAILURE";

    public static string? Sanitize(string? value)
    {
        if (value is null) return null;
        // "9X" fails here; "Bad-Code" fails later, at the hyphen.
        if (value.Length is < 1 or > 64 || !IsAsciiLetter(value[0])) return Unexpected;
        for (var i = 1; i < value.Length; i++)
        {
            var ch = value[i];
            if (!IsAsciiLetter(ch) && ch is not (>= '0' and <= '9') && ch != '_') return Unexpected;
        }
        return value;
    }

    private static bool IsAsciiLetter(char value) => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
