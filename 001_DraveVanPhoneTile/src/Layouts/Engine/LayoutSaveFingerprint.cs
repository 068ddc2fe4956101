/*
 * Builds a stable fingerprint for a save directory from its parent folder name, its slot folder
 * name, the creation time in Metadata.json and the seed in Game.json. Each piece is normalized to
 * invariant text and joined with newlines behind a fixed label. The result is hashed with SHA-256
 * to lowercase hex and prefixed with "v2-". Missing files, missing or non-integer fields,
 * oversized JSON, and I/O, access or JSON parse errors make TryCreate return false with an empty
 * fingerprint.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutSaveFingerprint
{
    /// <summary>
    /// A 1 MiB cap; larger Metadata.json or Game.json files are rejected before parsing.
    /// </summary>
    private const long MaxJsonBytes = 1_048_576;

    public static bool TryCreate(string activeSaveDirectory, out string fingerprint)
    {
        fingerprint = "";
        try
        {
            var full = Path.GetFullPath(activeSaveDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The slot is the directory's own name and the root is its parent's name; for example,
            // Saves/SaveGame_3 gives slot SaveGame_3 and root Saves.
            var slot = Path.GetFileName(full);
            var root = Path.GetFileName(Path.GetDirectoryName(full));
            if (!Directory.Exists(full) || !IsSlot(slot) || string.IsNullOrWhiteSpace(root))
                return false;
            if (!TryReadCreation(full, out var creation) ||
                !TryReadSeed(full, out var seed))
                return false;

            // The root name is hashed on its own before joining, and the slot is lowercased so the
            // folder's casing does not change the result.
            fingerprint = "v2-" + Hash(string.Join("\n", new[]
            {
                "dravevan/layout-save-fingerprint/v2",
                Hash(root), slot.ToLowerInvariant(), creation, seed
            }));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (JsonException) { return false; }
    }

    private static bool TryReadCreation(string directory, out string creation)
    {
        creation = "";
        if (!TryReadJson(Path.Combine(directory, "Metadata.json"), out var document)) return false;
        using (document)
        {
            var root = document.RootElement;
            if (!root.TryGetProperty("CreationDate", out var date) ||
                date.ValueKind != JsonValueKind.Object ||
                !date.TryGetProperty("Year", out var year) ||
                !date.TryGetProperty("Month", out var month) ||
                !date.TryGetProperty("Day", out var day) ||
                !date.TryGetProperty("Hour", out var hour) ||
                !date.TryGetProperty("Minute", out var minute) ||
                !date.TryGetProperty("Second", out var second) ||
                !year.TryGetInt32(out var y) || !month.TryGetInt32(out var m) ||
                !day.TryGetInt32(out var d) || !hour.TryGetInt32(out var h) ||
                !minute.TryGetInt32(out var min) || !second.TryGetInt32(out var s))
                return false;
            // Passing the six fields through DateTime normalizes them to one invariant format, so
            // single-digit months, hours or seconds gain leading zeros.
            creation = new DateTime(y, m, d, h, min, s, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }

    private static bool TryReadSeed(string directory, out string seed)
    {
        seed = "";
        if (!TryReadJson(Path.Combine(directory, "Game.json"), out var document)) return false;
        using (document)
        {
            if (!document.RootElement.TryGetProperty("Seed", out var seedElement) || !seedElement.TryGetInt64(out var value))
                return false;
            // The seed must be a JSON integer that fits in a long, and it is written with
            // invariant culture.
            seed = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }

    private static bool TryReadJson(string path, out JsonDocument document)
    {
        document = null!;
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxJsonBytes) return false;
        // Read, write and delete sharing lets the open succeed even when another handle holds the
        // file for those accesses.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        document = JsonDocument.Parse(stream);
        return true;
    }

    /// <summary>
    /// A slot name is SaveGame_ followed by one or more digits, with the prefix matched
    /// case-insensitively. For example, savegame_12 passes, while SaveGame_ and SaveGame_1a fail.
    /// </summary>
    private static bool IsSlot(string value) =>
        value.StartsWith("SaveGame_", StringComparison.OrdinalIgnoreCase) &&
        value.Length > "SaveGame_".Length &&
        value["SaveGame_".Length..].All(char.IsDigit);

    private static string Hash(string value)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
