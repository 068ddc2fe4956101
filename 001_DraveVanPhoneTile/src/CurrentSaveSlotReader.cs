using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// The save folder the running game has loaded, read the same way the bridge reads it
/// (RuntimeActiveSaveReader).
/// </summary>
internal static class CurrentSaveSlotReader
{
    internal static bool TryReadActiveDirectory(out string? saveDirectory, out string source)
    {
        saveDirectory = RuntimeActiveSaveReader.TryRead()?.SavePath;
        if (string.IsNullOrWhiteSpace(saveDirectory))
        {
            saveDirectory = null;
            source = "unavailable";
            return false;
        }
        source = "loadManager";
        return true;
    }
}
