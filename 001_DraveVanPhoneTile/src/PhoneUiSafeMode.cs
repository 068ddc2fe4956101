/*
 * Decides whether a small text switch file asks for the S1API phone host: its trimmed text must
 * equal s1api, ignoring case, and any read failure counts as not forced.
 */
using System.Text;

namespace DraveVan.PhoneTile;

internal static class PhoneUiSafeMode
{
    private const int MaximumBytes = 32;
    private const string ForcedValue = "s1api";

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "phone-ui-host.txt");

    internal static bool IsForced(Func<string?> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        try
        {
            // A null read counts as empty, so a missing or oversized file is not forced.
            return string.Equals((read() ?? string.Empty).Trim(), ForcedValue,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // This switch is a safety preference. Failure to read it must never break the phone presentation.
            return false;
        }
    }

    internal static bool IsForcedAt(string? path)
    {
        return IsForced(() => ReadBounded(path));
    }

    private static string? ReadBounded(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite);
        // The length check allows 64 bytes, twice MaximumBytes; larger files return null without
        // being read.
        const int maximumCharacters = MaximumBytes * 2;
        if (input.Length > maximumCharacters)
            return null;
        using var reader = new StreamReader(input,
            new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        // A leading byte order mark character left in the text is stripped before the comparison.
        return reader.ReadToEnd()
            .TrimStart('\uFEFF');
    }
}
