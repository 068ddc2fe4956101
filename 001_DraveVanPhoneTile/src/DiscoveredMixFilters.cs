/*
 * Keeps the user's base, effect and priced-only filter choices for the discovered-mix list, and
 * tests each mix against them. Refresh rebuilds the offered base and effect options from the
 * current mixes and resets any selection that is no longer offered. SelectBase and SelectEffect
 * ignore values that are not in the current lists, so Refresh has to run first.
 * DiscoveredMixFilterCatalog maps a raw base identifier to a category and gives each category its
 * display label.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace DraveVan.PhoneTile;


internal sealed class DiscoveredMixFilterState
{
    public IReadOnlyList<DiscoveredMixBaseFilter> BaseFilters { get; private set; } =
        new[] { DiscoveredMixBaseFilter.All };
    public IReadOnlyList<ObservedEffectFilter> EffectFilters { get; private set; } =
        new[] { new ObservedEffectFilter { Key = "", Label = "All effects" } };
    public DiscoveredMixBaseFilter SelectedBase { get; private set; } =
        DiscoveredMixBaseFilter.All;
    public string SelectedEffect { get; private set; } = "";
    public bool PricedOnly { get; private set; }

    public void Refresh(IEnumerable<LocalMix> mixes)
    {
        List<LocalMix> available = mixes.ToList();
        BaseFilters = DiscoveredMixFilterCatalog.GetBaseFilters(available);
        EffectFilters = ObservedEffects.GetFilters(available);
        // When the new mixes drop the selected category, the selection falls back to All, so
        // Matches never filters on an option the list no longer shows.
        if (!BaseFilters.Contains(SelectedBase)) SelectedBase = DiscoveredMixBaseFilter.All;
        // The selection resets to the empty key, which is the key the initial list uses for its
        // All effects entry.
        if (!EffectFilters.Any(filter => filter.Key == SelectedEffect))
            SelectedEffect = "";
    }

    public void SelectBase(DiscoveredMixBaseFilter filter)
    {
        if (BaseFilters.Contains(filter)) SelectedBase = filter;
    }

    public void SelectEffect(string filterKey)
    {
        if (EffectFilters.Any(filter => filter.Key == filterKey)) SelectedEffect = filterKey;
    }

    public void SetPricedOnly(bool value)
    {
        PricedOnly = value;
    }

    public bool Matches(LocalMix mix, bool pricedAvailable)
    {
        // A base that ClassifyBase does not recognise classifies to null, so that mix fails every
        // specific base filter and passes only All.
        if (SelectedBase != DiscoveredMixBaseFilter.All &&
            DiscoveredMixFilterCatalog.ClassifyBase(mix.Base) != SelectedBase)
            return false;
        // The caller supplies pricedAvailable; while PricedOnly is off, its value does not matter.
        return ObservedEffects.Matches(mix, SelectedEffect) && (!PricedOnly || pricedAvailable);
    }
}

internal static class DiscoveredMixFilterCatalog
{
    public static List<DiscoveredMixBaseFilter> GetBaseFilters(IEnumerable<LocalMix> mixes)
    {
        // All always comes first, and each category follows once, in the order its first mix
        // appears. For example, bases meth, og_kush, meth give All, Meth, Weed.
        List<DiscoveredMixBaseFilter> result = new() { DiscoveredMixBaseFilter.All };
        foreach (LocalMix mix in mixes)
        {
            DiscoveredMixBaseFilter? category = ClassifyBase(mix.Base);
            if (category is not null && !result.Contains(category.Value)) result.Add(category.Value);
        }
        return result;
    }

    public static DiscoveredMixBaseFilter? ClassifyBase(string baseId)
    {
        // Underscores are removed and case is folded before matching, so "OG_Kush" becomes
        // "ogkush" and maps to Weed; any other text yields null.
        string normalized = baseId.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized switch
        {
            "meth" => DiscoveredMixBaseFilter.Meth,
            "cocaine" => DiscoveredMixBaseFilter.Cocaine,
            "shrooms" or "shroom" => DiscoveredMixBaseFilter.Shrooms,
            "ogkush" or "sourdiesel" or "greencrack" or "granddaddypurple" =>
                DiscoveredMixBaseFilter.Weed,
            _ => null
        };
    }
    public static string FilterLabel(DiscoveredMixBaseFilter filter)
    {
        return filter switch
        {
            DiscoveredMixBaseFilter.All => "All",
            DiscoveredMixBaseFilter.Weed => "Weed",
            DiscoveredMixBaseFilter.Meth => "Meth",
            DiscoveredMixBaseFilter.Cocaine => "Cocaine",
            DiscoveredMixBaseFilter.Shrooms => "Shrooms",
            _ => filter.ToString()
        };
    }
}
