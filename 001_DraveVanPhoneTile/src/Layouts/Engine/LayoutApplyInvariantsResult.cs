/*
 * Holds an invariant check's failure code, price in cents and preflight snapshot; a null code
 * means admitted.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>An invariant check result.</summary>
public sealed record LayoutApplyInvariantsResult(
    string? FailureCode,
    long AuthoritativePriceCents,
    LayoutPreflightSnapshot Snapshot)
{
    public bool Admitted => FailureCode == null;
}
