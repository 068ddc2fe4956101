using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

internal enum DetectedSaveState
{
    Validated,
    RuntimeStarting,
    RuntimeUnavailable,
    GenerationUnavailable,
    Stale,
    Invalid
}

/// <summary>A save the helper has recognized: its fingerprint plus enough context to display.</summary>
/// <param name="SlotDirectory">The game's save-slot directory, when known.</param>
internal sealed record DetectedSave(
    BridgeSaveFingerprint Fingerprint,
    string GameVersion,
    string StatusLine,
    string? SlotDirectory = null,
    DetectedSaveState State = DetectedSaveState.Validated)
{
    /// <summary>
    /// Every non-Validated state, including RuntimeStarting and Stale, counts as fallback and is
    /// not eligible for pairing.
    /// </summary>
    internal bool IsFallback => State != DetectedSaveState.Validated;
    internal bool IsPairingEligible => State == DetectedSaveState.Validated;

    /// <summary>Placeholder used before a real save has been detected.</summary>
    public static DetectedSave Fallback(
        string slotId,
        string reason,
        DetectedSaveState state = DetectedSaveState.RuntimeUnavailable) =>
        new(new BridgeSaveFingerprint
            {
                SlotId = slotId, Fingerprint = ("fallback-" + slotId).PadRight(16, '0')
            },
            GameVersion: "0.4.7f12",
            StatusLine: reason,
            SlotDirectory: null,
            State: state);
}
