/*
 * Maps each capture outcome to a fixed lowercase reason string. CapturedPartial maps to
 * partial_skipped rather than its own name, and Unavailable or any undefined value falls through
 * to capture_unavailable.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutCaptureReasons
{
    public static string For(LayoutCaptureOutcome outcome)
    {
        // The discard arm keeps the switch total, so an enum member added without an arm yields
        // capture_unavailable instead of throwing.
        return outcome switch
        {
            LayoutCaptureOutcome.Captured => "captured",
            LayoutCaptureOutcome.CapturedPartial => "partial_skipped",
            LayoutCaptureOutcome.SaveUnavailable => "save_unavailable",
            LayoutCaptureOutcome.NoOwnedProperty => "no_owned_property",
            LayoutCaptureOutcome.TargetNotFound => "target_not_found",
            LayoutCaptureOutcome.TargetUnowned => "target_unowned",
            LayoutCaptureOutcome.TargetUnreadable => "target_unreadable",
            LayoutCaptureOutcome.NothingBuilt => "nothing_built",
            LayoutCaptureOutcome.NoSupportedObjects => "no_supported_objects",
            LayoutCaptureOutcome.ScopeLimitExceeded => "scope_limit_exceeded",
            LayoutCaptureOutcome.QueueFull => "queue_full",
            LayoutCaptureOutcome.Queued => "queued",
            _ => "capture_unavailable",
        };
    }
}
