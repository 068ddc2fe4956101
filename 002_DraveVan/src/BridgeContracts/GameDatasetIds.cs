/*
 * Normalizes product and ingredient spellings to underscore ids, reports whether an id is a base
 * product, and produces a display label.
 */
namespace DraveVan.BridgeContracts;

/// <summary>Maps game save/dataset spellings to the stable ids the web app and ledger use.</summary>
public static class GameDatasetIds
{
    /// <summary>
    /// Compact spellings map to underscore ids. Lookup ignores case, so "OGKush" also resolves to
    /// "og_kush".
    /// </summary>
    private static readonly Dictionary<string, string> CanonicalAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ogkush"] = "og_kush",
        ["sourdiesel"] = "sour_diesel",
        ["greencrack"] = "green_crack",
        ["granddaddypurple"] = "granddaddy_purple",
        ["shroom"] = "shrooms",
        ["energydrink"] = "energy_drink",
        ["motoroil"] = "motor_oil",
        ["megabean"] = "mega_bean",
        ["flumedicine"] = "flu_medicine",
        ["horsesemen"] = "horse_semen",
        ["viagor"] = "viagra",
    };

    private static readonly Dictionary<string, string> FriendlyLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["og_kush"] = "OG Kush",
        ["sour_diesel"] = "Sour Diesel",
        ["green_crack"] = "Green Crack",
        ["granddaddy_purple"] = "Granddaddy Purple",
        ["shrooms"] = "Shrooms",
        ["meth"] = "Meth",
        ["cocaine"] = "Cocaine",
        ["flu_medicine"] = "Flu Medicine",
        ["energy_drink"] = "Energy Drink",
        ["motor_oil"] = "Motor Oil",
        ["mega_bean"] = "Mega Bean",
        ["horse_semen"] = "Horse Semen",
        // Keep the existing public Advisor/dataset spelling until those identifiers migrate too.
        ["viagra"] = "Viagor",
    };

    /// <summary>
    /// Holds canonical ids only, so IsBaseProduct canonicalizes its input before the lookup.
    /// </summary>
    private static readonly HashSet<string> BaseProducts = new(
        new[] { "og_kush", "sour_diesel", "green_crack", "granddaddy_purple", "meth", "cocaine", "shrooms" },
        StringComparer.OrdinalIgnoreCase);

    public static string Canonicalize(string value)
    {
        // Null, empty and whitespace-only input is returned unchanged rather than trimmed.
        if (string.IsNullOrWhiteSpace(value)) return value;
        var trimmed = value.Trim();
        // An unknown id comes back trimmed with its case intact. " OgKush " becomes "og_kush",
        // while " Blue_Dream " becomes "Blue_Dream".
        return CanonicalAliases.TryGetValue(trimmed, out var canonical) ? canonical : trimmed;
    }

    public static bool IsBaseProduct(string value) => BaseProducts.Contains(Canonicalize(value));

    public static string FriendlyName(string value)
    {
        var canonical = Canonicalize(value);
        if (FriendlyLabels.TryGetValue(canonical, out var label)) return label;

        // The fallback title-cases each word and leaves the rest of it as is: "blue_dream" gives
        // "Blue Dream", and "x__y" gives "X Y" because empty entries are dropped.
        var words = canonical.Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < words.Length; index++)
        {
            if (words[index].Length > 0)
                words[index] = char.ToUpperInvariant(words[index][0]) + words[index][1..];
        }
        return string.Join(" ", words);
    }
}
