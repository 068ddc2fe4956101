/*
 * Decides which recipes still need economics requests and whether a profit-sorted list should wait
 * for them. Recipes in the Calculating state are collected by id, with duplicates removed and ids
 * sorted ordinally so that plans built from the same catalog ask in the same order, and the list
 * is then capped at maximumRequests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile;

internal sealed record RecipeEconomicsPlan(
    IReadOnlyList<string> MissingRecipeIds,
    bool WaitForAtomicProfitOrder);

internal static class RecipeEconomicsPlanner
{
    public static RecipeEconomicsPlan Plan(
        IReadOnlyList<RecipeSummaryViewModel> catalog,
        RecipeCatalogQuery query,
        int maximumRequests)
    {
        if (catalog == null)
            throw new ArgumentNullException(nameof(catalog));
        if (query == null)
            throw new ArgumentNullException(nameof(query));
        if (maximumRequests < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumRequests));
        var missing = catalog
            .Where(recipe => recipe.Economics == EconomicsState.Calculating)
            .Select(recipe => recipe.Id)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        // The wait flag counts all missing ids, not just the capped ones: 5 missing with a cap of
        // 2 requests 2 ids yet still waits. A cap of 0 requests none.
        return new RecipeEconomicsPlan(
            missing.Take(maximumRequests).ToArray(),
            query.Sort == RecipeSortMode.Profit && missing.Length > 0);
    }
}
