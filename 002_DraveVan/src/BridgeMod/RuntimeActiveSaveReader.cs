using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.BridgeMod;

internal sealed record RuntimeActiveSave(string SavePath);

/// <summary>
/// The save folder the running game has loaded. The game objects are read where they are asked
/// for, so callers off the game thread must marshal the call to it.
/// </summary>
internal static class RuntimeActiveSaveReader
{
    private const string SlotPrefix = "SaveGame_";

    /// <summary>
    /// The active save path wins; the loaded game folder is used only when the first is blank or
    /// not an existing directory. Null when neither is, or on any error.
    /// </summary>
    public static RuntimeActiveSave? TryRead()
    {
        try
        {
            var loadManager = Singleton<LoadManager>.Instance;
            if (loadManager is null) return null;
            return LayoutLoadedSaveDirectory.TrySelect(
                loadManager.ActiveSaveInfo?.SavePath, loadManager.LoadedGameFolderPath, out var directory)
                ? new RuntimeActiveSave(directory!)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// "SaveGame_" in any case followed by one or more ASCII digits, e.g. "savegame_12"; null
    /// otherwise.
    /// </summary>
    public static string? ExtractSaveSlot(string? fileName)
    {
        if (fileName is null
            || fileName.Length == SlotPrefix.Length
            || !fileName.StartsWith(SlotPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        for (var index = SlotPrefix.Length; index < fileName.Length; index++)
        {
            if (fileName[index] is < '0' or > '9') return null;
        }
        return fileName;
    }
}
