/*
 * Describes one live game item; confirmation hashing needs its float price to be exact positive
 * cents.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutLiveItem(string GameItemId, string DisplayName, LayoutPlacementClass PlacementClass, float Price);
