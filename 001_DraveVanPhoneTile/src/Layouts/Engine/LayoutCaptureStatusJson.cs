/*
 * Turns a capture attempt into indented camelCase JSON status text. A successful attempt and a
 * failed one each get their own fixed field set.
 */
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutCaptureStatusJson
{
    /// <summary>
    /// The anonymous-object property names are already camelCase, so this policy leaves them as
    /// written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public static string Serialize(LayoutCaptureAttempt attempt)
    {
        // Success covers both complete and partial captures. Only a partial capture reports
        // partialCapture as true and carries its reason; otherwise partialCaptureReason is null.
        if (attempt.Succeeded)
        {
            return JsonSerializer.Serialize(new
            {
                state = "capture_ready",
                propertyCode = attempt.PropertyCode,
                capturedObjectCount = attempt.CapturedObjectCount,
                partialCapture = attempt.Outcome == LayoutCaptureOutcome.CapturedPartial,
                skippedObjectCount = attempt.SkippedObjectCount,
                partialCaptureReason = attempt.Outcome == LayoutCaptureOutcome.CapturedPartial ? attempt.Reason : null,
                instruction = "Clear this property in build mode, then run authoritative preflight.",
            }, Options);
        }

        // Failed attempts expose the outcome enum name and the reason, and always report
        // partialCapture as false.
        return JsonSerializer.Serialize(new
        {
            state = "capture_failed",
            outcome = attempt.Outcome.ToString(),
            reason = attempt.Reason,
            propertyCode = attempt.PropertyCode,
            capturedObjectCount = attempt.CapturedObjectCount,
            partialCapture = false,
            skippedObjectCount = attempt.SkippedObjectCount,
        }, Options);
    }
}
