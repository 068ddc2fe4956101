/*
 * Holds the result of adapting a captured scope; both complete and partial captures count as
 * success.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutCapturedScopeAdaptationResult(
    LayoutCaptureOutcome Outcome,
    string Reason,
    ReviewedPrimitivePlacementScope Scope,
    int CapturedObjectCount,
    int SkippedObjectCount)
{
    public bool Succeeded => Outcome is LayoutCaptureOutcome.CapturedComplete or LayoutCaptureOutcome.CapturedPartial;
}
