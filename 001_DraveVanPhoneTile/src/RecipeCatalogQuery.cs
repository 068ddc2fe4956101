/*
 * An immutable recipe catalog query holding a sort mode, a base filter and an effect list frozen
 * through PhoneViewModelCollections.Freeze. Default sorts by name with no base filter and no
 * effects.
 */
namespace DraveVan.PhoneTile;

internal sealed record RecipeCatalogQuery
{
    public static RecipeCatalogQuery Default { get; } = new(
        RecipeSortMode.Name,
        RecipeBaseFilter.All,
        Array.Empty<string>());

    public RecipeCatalogQuery(
        RecipeSortMode sort,
        RecipeBaseFilter @base,
        IReadOnlyList<string> effects)
    {
        Sort = sort;
        Base = @base;
        Effects = PhoneViewModelCollections.Freeze(effects, nameof(effects));
    }

    public RecipeSortMode Sort { get; }
    public RecipeBaseFilter Base { get; }
    public IReadOnlyList<string> Effects { get; }
}
