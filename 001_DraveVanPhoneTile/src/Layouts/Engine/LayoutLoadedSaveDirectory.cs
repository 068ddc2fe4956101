/*
 * Picks the save directory. It prefers the active save path when that resolves to an existing
 * directory, falls back to the loaded game folder, and otherwise reports nothing.
 */
using System;
using System.IO;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutLoadedSaveDirectory
{
    public static bool TrySelect(string? activeSavePath, string? loadedGameFolderPath, out string? directory)
    {
        directory = ValidDirectory(activeSavePath) ?? ValidDirectory(loadedGameFolderPath);
        return directory is not null;
    }

    /// <summary>
    /// Returns an absolute path with trailing separators trimmed, or null. I/O and access errors
    /// count as not found, so the fallback path is still tried.
    /// </summary>
    private static string? ValidDirectory(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        try
        {
            var full = Path.GetFullPath(candidate)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Directory.Exists(full) ? full : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
