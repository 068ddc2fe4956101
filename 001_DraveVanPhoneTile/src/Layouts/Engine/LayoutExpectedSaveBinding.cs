/*
 * Holds the save fingerprint a layout expects. Each loaded save replaces it, and blank
 * fingerprints are stored as null.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed class LayoutExpectedSaveBinding
{
    public string? ExpectedSaveFingerprint { get; private set; }

    public void ReplaceForLoadedSave(string? observedSaveFingerprint)
    {
        ExpectedSaveFingerprint = string.IsNullOrWhiteSpace(observedSaveFingerprint)
            ? null
            : observedSaveFingerprint;
    }
}
