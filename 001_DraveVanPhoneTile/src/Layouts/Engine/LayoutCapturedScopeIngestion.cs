using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>Ingestion seam for captured-scope listing. It must not mint a token or invoke Apply.</summary>
public static class LayoutCapturedScopeIngestion
{
    /// <summary>
    /// Only the outcome is returned; the selected scope is discarded, so this path cannot feed an
    /// apply.
    /// </summary>
    public static LayoutCaptureOutcome TryReplace(BridgeLayoutProperty? capturedProperty, string targetPropertyCode)
        => LayoutCapturedScopeSelection.Replace(capturedProperty, targetPropertyCode).Outcome;
}
