/*
 * Defines capture outcomes and result records, and converts a bridge capture result into this
 * layer's types. FromBridge maps each bridge outcome that has a counterpart here and sends any
 * other to Unavailable. It keeps the bridge reason and property and adds the requested property
 * code. Each record's Succeeded treats Captured and CapturedPartial alike.
 */
using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile.Layouts.Engine;

public enum LayoutCaptureOutcome
{
    Captured,
    CapturedPartial,
    /// <summary>
    /// Queued, NoOwnedProperty, ScopeLimitExceeded and QueueFull have no arm in FromBridge, so a
    /// bridge result never produces them.
    /// </summary>
    Queued,
    NothingBuilt,
    NoSupportedObjects,
    NoOwnedProperty,
    TargetNotFound,
    TargetUnowned,
    TargetUnreadable,
    SaveUnavailable,
    ScopeLimitExceeded,
    QueueFull,
    Unavailable,
}

public sealed record LayoutCurrentPropertyCaptureResult(
    LayoutCaptureOutcome Outcome,
    string Reason,
    BridgeLayoutProperty? Property = null,
    string? TargetPropertyCode = null)
{
    public bool Succeeded => Outcome is LayoutCaptureOutcome.Captured or LayoutCaptureOutcome.CapturedPartial;

    public static LayoutCurrentPropertyCaptureResult FromBridge(
        BridgeLayoutCaptureResult result,
        string targetPropertyCode)
    {
        var outcome = result.Outcome switch
        {
            BridgeLayoutCaptureOutcome.Captured => LayoutCaptureOutcome.Captured,
            BridgeLayoutCaptureOutcome.CapturedPartial => LayoutCaptureOutcome.CapturedPartial,
            BridgeLayoutCaptureOutcome.NothingBuilt => LayoutCaptureOutcome.NothingBuilt,
            BridgeLayoutCaptureOutcome.NoSupportedObjects => LayoutCaptureOutcome.NoSupportedObjects,
            BridgeLayoutCaptureOutcome.TargetNotFound => LayoutCaptureOutcome.TargetNotFound,
            BridgeLayoutCaptureOutcome.TargetUnowned => LayoutCaptureOutcome.TargetUnowned,
            BridgeLayoutCaptureOutcome.TargetUnreadable => LayoutCaptureOutcome.TargetUnreadable,
            BridgeLayoutCaptureOutcome.SaveUnavailable => LayoutCaptureOutcome.SaveUnavailable,
            _ => LayoutCaptureOutcome.Unavailable,
        };

        // The reason is passed through from the bridge unchanged and is not regenerated from
        // LayoutCaptureReasons, including when the outcome falls back to Unavailable.
        return new LayoutCurrentPropertyCaptureResult(
            outcome,
            result.Reason,
            result.Property,
            targetPropertyCode);
    }
}

public sealed record LayoutCaptureAttempt(
    LayoutCaptureOutcome Outcome,
    string Reason,
    string? PropertyCode,
    int CapturedObjectCount,
    int SkippedObjectCount)
{
    public bool Succeeded => Outcome is LayoutCaptureOutcome.Captured or LayoutCaptureOutcome.CapturedPartial;
}
