/*
 * Validates a recipe catalog query and rebuilds it with canonical, de-duplicated, ordinal-sorted
 * effect names, so equal filters compare alike; it also counts active filters.
 */
namespace DraveVan.PhoneTile;

internal static class RecipeCatalogQueryNormalizer
{
    public static RecipeCatalogQuery Normalize(RecipeCatalogQuery query)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));
        if (!Enum.IsDefined(typeof(RecipeSortMode), query.Sort))
            throw new ArgumentException("Unknown recipe sort mode.", nameof(query));
        if (!Enum.IsDefined(typeof(RecipeBaseFilter), query.Base))
            throw new ArgumentException("Unknown recipe base filter.", nameof(query));
        if (query.Effects is null)
            throw new ArgumentException("Recipe effects are required.", nameof(query));

        // Each name is canonicalized first, so the case-insensitive Distinct folds canonical
        // spellings; the result is then ordered ordinally, e.g. canonical B, A, b becomes A, B.
        var effects = query.Effects
            .Select(CanonicalEffectName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        return new RecipeCatalogQuery(query.Sort, query.Base, effects);
    }

    public static int ActiveFilterCount(this RecipeCatalogQuery query)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));
        // Each effect counts once and a non-All base adds one, e.g. two effects with a specific
        // base gives 3.
        return query.Effects.Count + (query.Base == RecipeBaseFilter.All ? 0 : 1);
    }

    private static string CanonicalEffectName(string effect)
    {
        // Any name the lookup cannot canonicalize aborts the whole normalization with an
        // ArgumentException.
        if (ObservedEffects.TryCanonicalizeEffectName(effect, out var canonical))
            return canonical;
        throw new ArgumentException("Unknown recipe effect.", nameof(effect));
    }
}
