/*
 * Filters a recipe list by base product and required effects taken from a normalized query, then
 * sorts it by name or by profit and returns a materialized array. Base filtering maps each
 * recipe's base product to a filter category. Effect filtering requires every requested effect to
 * be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile;

internal static class RecipeCatalogQueryApplier
{
    public static IReadOnlyList<RecipeDetailViewModel> Apply(
        IReadOnlyList<RecipeDetailViewModel> recipes,
        RecipeCatalogQuery query)
    {
        if (recipes == null)
            throw new ArgumentNullException(nameof(recipes));
        var normalized = RecipeCatalogQueryNormalizer.Normalize(query);
        IEnumerable<RecipeDetailViewModel> filtered = recipes;
        // All skips base filtering. The Where filters are deferred and only run in the final
        // ToArray.
        if (normalized.Base != RecipeBaseFilter.All)
        {
            filtered = filtered.Where(recipe =>
                MatchesBase(normalized.Base, recipe.Summary.BaseProduct));
        }
        if (normalized.Effects.Count > 0)
        {
            filtered = filtered.Where(recipe =>
                MatchesEveryEffect(
                    normalized.Effects,
                    recipe.Summary.Effects));
        }

        // Profit sort places recipes with a known profit first, highest profit first, then breaks
        // ties by name ignoring case and finally by id, so the order is deterministic; profits 25,
        // 10 and null come out as 25, 10, null. Name sort uses the same name and id tie-breaks.
        IOrderedEnumerable<RecipeDetailViewModel> ordered =
            normalized.Sort == RecipeSortMode.Profit
            ? filtered
                .OrderByDescending(recipe => recipe.Summary.Profit.HasValue)
                .ThenByDescending(recipe =>
                    recipe.Summary.Profit ?? decimal.MinValue)
                .ThenBy(recipe => recipe.Summary.Name,
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(recipe => recipe.Summary.Id,
                    StringComparer.Ordinal)
            : filtered
                .OrderBy(recipe => recipe.Summary.Name,
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(recipe => recipe.Summary.Id,
                    StringComparer.Ordinal);
        return ordered.ToArray();
    }

    /// <summary>
    /// A base that classifies to null never equals a filter value, so recipes with unrecognised
    /// bases are dropped whenever a specific base is requested.
    /// </summary>
    private static bool MatchesBase(
        RecipeBaseFilter filter,
        string baseProduct)
        => ClassifyBase(baseProduct) == filter;

    private static RecipeBaseFilter? ClassifyBase(string? baseProduct)
    {
        // The folded token is matched against lowercase keys such as "ogkush". Several weed
        // strains share the Weed category, and a null base is treated as empty.
        switch (ObservedEffects.FoldToken(baseProduct ?? ""))
        {
            case "meth":
                return RecipeBaseFilter.Meth;
            case "cocaine":
                return RecipeBaseFilter.Cocaine;
            case "shrooms":
            case "shroom":
                return RecipeBaseFilter.Shrooms;
            case "ogkush":
            case "sourdiesel":
            case "greencrack":
            case "granddaddypurple":
                return RecipeBaseFilter.Weed;
            default:
                return null;
        }
    }

    /// <summary>
    /// Every required effect must appear among the recipe's effects, ignoring case. Extra effects
    /// are allowed, and an empty required list matches any recipe.
    /// </summary>
    private static bool MatchesEveryEffect(
        IReadOnlyList<string> required,
        IReadOnlyList<string> present)
    {
        foreach (var effect in required)
        {
            var found = false;
            foreach (var candidate in present)
            {
                if (string.Equals(
                    effect,
                    candidate,
                    StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                return false;
        }
        return true;
    }
}
