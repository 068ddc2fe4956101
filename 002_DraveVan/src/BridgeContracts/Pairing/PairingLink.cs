using System.Text.RegularExpressions;

namespace DraveVan.BridgeContracts.Pairing;

/// <summary>Platform-neutral construction and exact validation for the static pairing hand-off link.</summary>
internal static class PairingLink
{
    // A fragment uses one eight-character form. Display input may carry a single dash between the
    // two four-character groups, which is removed; every other placement and repeated dash is rejected.
    private static readonly Regex Code = new(
        "^(?:[A-HJ-NP-Z2-9]{8}|[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4})$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the dash-free eight-character form is accepted, with nothing after the code.
    /// </summary>
    private static readonly Regex Fragment = new(
        "^#code=([A-HJ-NP-Z2-9]{8})$",
        RegexOptions.CultureInvariant);

    internal static string TryCreate(string displayCode, long? qrDeadlineTick, long nowTick)
    {
        // Returns null once the deadline is reached (nowTick equal to the deadline counts as
        // expired) or when no deadline exists.
        if (!qrDeadlineTick.HasValue || nowTick >= qrDeadlineTick.Value || displayCode is null) return null;
        // Upper-casing happens before the match, so lower-case display codes are accepted.
        var normalized = displayCode.Trim().ToUpperInvariant();
        if (!Code.IsMatch(normalized)) return null;
        return "https://pair-link.example/pair#code=" + normalized.Replace("-", "");
    }

    internal static string Parse(string value)
    {
        // Everything before '#' is checked for '?' because an empty query such as "/pair?" still
        // has to be rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" ||
            uri.Host != "pair-link.example" ||
            uri.Port != 443 ||
            uri.AbsolutePath != "/pair" ||
            uri.UserInfo.Length != 0 ||
            value.Split('#')[0].Contains('?'))
        {
            return null;
        }

        var fragmentStart = value.IndexOf('#');
        var fragment = Fragment.Match(fragmentStart < 0 ? "" : value[fragmentStart..]);
        return fragment.Success ? fragment.Groups[1].Value : null;
    }
}
