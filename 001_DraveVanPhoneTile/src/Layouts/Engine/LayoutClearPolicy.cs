/*
 * Decides whether an existing item blocks a layout apply. Non-surface items, items without an id,
 * and items whose id matches a catalog physical object block it; only other surface items do not.
 */
using System;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutClearPolicy
{
    public static bool BlocksApply(bool isSurfaceItem, string? itemId)
    {
        if (!isSurfaceItem || string.IsNullOrWhiteSpace(itemId))
            return true;
        // The catalog is scanned linearly, and ids are compared ordinally, so case matters.
        foreach (var candidate in GeneratedLayoutApplyCatalog.PhysicalObjects)
        {
            if (string.Equals(candidate.GameItemId, itemId, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
