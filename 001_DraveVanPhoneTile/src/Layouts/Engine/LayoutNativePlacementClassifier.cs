/*
 * Maps native flags to a placement class. Grid alone or surface alone decides it, both together
 * are ambiguous and give Unknown, and neither gives Dependent only when a built item exists.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutNativePlacementClassifier
{
    public static LayoutPlacementClass Classify(bool isGrid, bool isSurface, bool hasBuiltItem)
    {
        if (isGrid && isSurface) return LayoutPlacementClass.Unknown;
        if (isGrid) return LayoutPlacementClass.Grid;
        if (isSurface) return LayoutPlacementClass.Surface;
        return hasBuiltItem ? LayoutPlacementClass.Dependent : LayoutPlacementClass.Unknown;
    }
}
