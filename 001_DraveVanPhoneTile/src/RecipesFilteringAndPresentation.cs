namespace DraveVan.PhoneTile;

// The Recipes lists' filter state. Strictly a view filter over the catalog;
// it never writes back to the game.
internal enum RecipeBaseFilter
{
    All,
    Weed,
    Meth,
    Cocaine,
    Shrooms
}

internal enum DiscoveredMixBaseFilter
{
    All,
    Weed,
    Meth,
    Cocaine,
    Shrooms
}

/// <summary>
/// Where a recipe row comes from.
/// </summary>
internal enum RecipeSource
{
    Community,
    Discovered,
    Saved,
    Phone
}

internal enum RecipeSortMode
{
    Name,
    Profit
}
