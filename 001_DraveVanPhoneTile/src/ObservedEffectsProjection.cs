/*
 * Turns the effect list on a mix's last step into deduplicated labels for display and filtering.
 * Raw effect strings are folded to lower-case letters and digits and looked up in a table built
 * from the known effect names plus two internal-id aliases. Anything not in that table falls under
 * one shared unknown key. FromMix does the projection, and Matches and GetFilters reuse it to test
 * a mix against a filter key and to list the filters present across mixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile;

public sealed class ObservedEffect
{
    public string Key = "";
    public string Label = "";
    public bool IsUnknown;
}

public sealed class ObservedEffectsPresentation
{
    public ObservedEffectsState State;
    public List<ObservedEffect> Effects = [];
    public string DisplayText = "";
}

public sealed class ObservedEffectFilter
{
    public string Key = "";
    public string Label = "";
}

/// <summary>
/// Projects a mix's final observed effects onto the known game effect names. It has no game/UI
/// type dependencies. Folding keeps letters and digits only, lower-cased; a few internal ids
/// are mapped to their effect names.
/// </summary>
public static class ObservedEffects
{
    public const string AllFilterKey = "";
    public const string UnknownFilterKey = "unknown";

    private static readonly string[] CanonicalNames =
    {
        "Shrinking", "Zombifying", "Cyclopean", "Anti-Gravity", "Long-Faced", "Electrifying",
        "Glowing", "Tropic Thunder", "Thought-Provoking", "Jennerising", "Bright-Eyed",
        "Spicy", "Foggy", "Slippery", "Athletic", "Balding", "Calorie-Dense", "Sedating",
        "Sneaky", "Energizing", "Gingeritis", "Euphoric", "Focused", "Refreshing",
        "Munchies", "Calming", "Disorienting", "Explosive", "Laxative", "Paranoia",
        "Schizophrenic", "Seizure-Inducing", "Smelly", "Toxic", "Lethal"
    };

    /// <summary>
    /// Keys are written in folded form because they are looked up with FoldToken output.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InternalIdAliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["giraffying"] = "Long-Faced",
        ["glowie"] = "Glowing",
    };

    private static readonly Dictionary<string, string> CanonicalByFolded = BuildCanonicalByFolded();

    private static Dictionary<string, string> BuildCanonicalByFolded()
    {
        // ToDictionary throws if two names fold to the same key, failing type initialization;
        // aliases are added afterwards with the indexer, so they overwrite rather than throw.
        var result = CanonicalNames.ToDictionary(FoldToken, label => label, StringComparer.Ordinal);
        foreach (var alias in InternalIdAliases)
        {
            result[alias.Key] = alias.Value;
        }
        return result;
    }

    public static string FoldToken(string raw)
    {
        // Example: "Anti-Gravity" folds to "antigravity" and "Tropic Thunder" to "tropicthunder".
        return new string(raw.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    internal static IReadOnlyList<string> GetCanonicalEffectNames()
    {
        // Copies the array before wrapping it, so callers cannot change CanonicalNames.
        return Array.AsReadOnly(CanonicalNames.ToArray());
    }

    internal static bool TryCanonicalizeEffectName(string? raw, out string canonicalName)
    {
        canonicalName = "";
        // Example: "long faced" and "GIRAFFYING" both fold to keys that map to "Long-Faced".
        if (string.IsNullOrWhiteSpace(raw)
            || !CanonicalByFolded.TryGetValue(FoldToken(raw), out var result))
        {
            return false;
        }
        canonicalName = result;
        return true;
    }

    internal static string CanonicalizeEffectForRequest(string? effect)
    {
        if (string.IsNullOrWhiteSpace(effect))
        {
            return effect!;
        }
        // Only alias ids are rewritten; any other effect, and a null or blank one, is returned
        // exactly as given, case included, so "spicy" stays "spicy" while "Glowie" becomes
        // "Glowing".
        return InternalIdAliases.TryGetValue(FoldToken(effect), out var canonical)
            ? canonical
            : effect;
    }

    public static ObservedEffectsPresentation FromMix(LocalMix mix)
    {
        var result = new ObservedEffectsPresentation();
        // Only the final step's effects are read; earlier steps are ignored.
        if (mix.Steps.Count == 0 || !mix.Steps[^1].EffectsAvailable)
        {
            result.State = ObservedEffectsState.Unavailable;
            result.DisplayText = "Effects unavailable";
            return result;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in mix.Steps[^1].OutputEffects)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var folded = FoldToken(raw);
            if (folded.Length == 0)
            {
                continue;
            }
            var known = CanonicalByFolded.TryGetValue(folded, out var label);
            // Every unrecognized effect shares the unknown key, so the seen set lets at most one
            // unknown entry through. Example: ["Spicy", "spicy!", "Mystery", "Other"] gives Spicy
            // and then a single "Unknown game effect", in first-seen order.
            var key = known ? folded : UnknownFilterKey;
            if (!seen.Add(key))
            {
                continue;
            }
            result.Effects.Add(new ObservedEffect
            {
                Key = key,
                Label = known ? label! : "Unknown game effect",
                IsUnknown = !known,
            });
        }

        if (result.Effects.Count == 0)
        {
            result.State = ObservedEffectsState.Empty;
            result.DisplayText = "No observed effects";
            return result;
        }
        result.State = ObservedEffectsState.Observed;
        result.DisplayText = string.Join(", ", result.Effects.Select(effect => effect.Label));
        return result;
    }

    public static bool Matches(LocalMix mix, string filterKey)
    {
        // The empty key matches every mix, even one whose effects are unavailable; any other key
        // rebuilds the projection on each call.
        return filterKey == AllFilterKey || FromMix(mix).Effects.Any(effect => effect.Key == filterKey);
    }

    public static List<ObservedEffectFilter> GetFilters(IEnumerable<LocalMix> mixes)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var mix in mixes)
        {
            foreach (var effect in FromMix(mix).Effects)
            {
                // A later mix overwrites the label stored for a key; unknown entries are
                // relabelled "Unknown effect" for the filter list.
                labels[effect.Key] = effect.IsUnknown ? "Unknown effect" : effect.Label;
            }
        }
        var result = new List<ObservedEffectFilter> { new() { Key = AllFilterKey, Label = "All effects" } };
        // Result order: "All effects", then known effects sorted by label ignoring case, then the
        // unknown filter last if any mix had one.
        result.AddRange(labels
            .Where(pair => pair.Key != UnknownFilterKey)
            .OrderBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new ObservedEffectFilter { Key = pair.Key, Label = pair.Value }));
        if (labels.ContainsKey(UnknownFilterKey))
        {
            result.Add(new ObservedEffectFilter { Key = UnknownFilterKey, Label = "Unknown effect" });
        }
        return result;
    }

    public static string FilterLabel(string filterKey)
    {
        if (filterKey == AllFilterKey)
        {
            return "All effects";
        }
        // The key is looked up as given, without folding; any key not in the table also shows as
        // "Unknown effect".
        return filterKey == UnknownFilterKey
            ? "Unknown effect"
            : (CanonicalByFolded.TryGetValue(filterKey, out var label) ? label : "Unknown effect");
    }
}
