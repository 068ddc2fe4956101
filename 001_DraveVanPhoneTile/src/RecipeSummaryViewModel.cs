/*
 * An immutable summary of one recipe for the phone views, holding identity, source, name, base
 * product, a frozen effect list and nullable economic figures with their economics state.
 */
namespace DraveVan.PhoneTile;

internal sealed record RecipeSummaryViewModel
{
    public RecipeSummaryViewModel(
        string id,
        RecipeSource source,
        string name,
        string baseProduct,
        IReadOnlyList<string> effects,
        decimal? sellPrice,
        decimal? cost,
        decimal? profit,
        decimal? addictionPercent,
        EconomicsState economics)
    {
        // Only the id is validated; a null or blank id throws. Name and base product are stored as
        // given, and the decimal figures may stay null.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException(
                "Recipe identity is required.",
                nameof(id));
        }
        Id = id;
        Source = source;
        Name = name;
        BaseProduct = baseProduct;
        Effects = PhoneViewModelCollections.Freeze(effects, nameof(effects));
        SellPrice = sellPrice;
        Cost = cost;
        Profit = profit;
        AddictionPercent = addictionPercent;
        Economics = economics;
    }

    public string Id { get; }
    public RecipeSource Source { get; }
    public string Name { get; }
    public string BaseProduct { get; }
    public IReadOnlyList<string> Effects { get; }
    public decimal? SellPrice { get; }
    public decimal? Cost { get; }
    public decimal? Profit { get; }
    public decimal? AddictionPercent { get; }
    public EconomicsState Economics { get; }
}
