/*
 * A layout content hash is exactly the canonical scope hash of the given scope.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutContentHash
{
    public static string Compute(ReviewedPrimitivePlacementScope scope) =>
        HhlV1Canonical.ComputeScopeHash(scope);
}
