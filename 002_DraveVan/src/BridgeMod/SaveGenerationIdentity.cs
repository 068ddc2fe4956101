/*
 * Derives a stable fingerprint for one save slot from its folder layout and two JSON files.
 * TryCreate first checks that the path has the shape <parent>/SaveGame_<digits>. It then reads the
 * creation timestamp from Metadata.json and the seed from Game.json, and hashes them together with
 * the hashed parent folder name into a "v2-" string. Each required JSON field must appear exactly
 * once with the expected kind, or the whole attempt fails. IsV2Fingerprint checks the shape of
 * such strings without touching disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraveVan.BridgeMod;

/// <summary>
/// Result of a successful TryCreate. SteamIdHash is the lowercase SHA-256 hex of the parent folder
/// name, SlotId keeps the folder name's original casing, and Fingerprint is the prefixed hash of
/// the full payload.
/// </summary>
internal sealed record ProvenSaveIdentity(
    string SteamIdHash,
    string SlotId,
    string Fingerprint);

internal static class SaveGenerationIdentity
{
    /// <summary>
    /// Together with the 64 hex digits of a SHA-256 digest, a well-formed fingerprint is 67
    /// characters long.
    /// </summary>
    internal const string FingerprintV2Prefix = "v2-";
    /// <summary>
    /// This is 1 MiB (1,048,576 bytes); larger JSON files are refused before being opened.
    /// </summary>
    private const long MaxMetadataBytes = 1024 * 1024;

    internal static bool TryCreate(
        string activeSaveDirectory,
        out ProvenSaveIdentity? identity,
        out string reason)
    {
        identity = null;
        // This default reason covers every later failure except a bad path, including the caught
        // IO, access and parse exceptions.
        reason = "generation-metadata-unavailable";
        try
        {
            if (!TryGetDirectoryIdentity(
                    activeSaveDirectory,
                    out var steamDirectory,
                    out var slotId))
            {
                reason = "generation-save-path-invalid";
                return false;
            }
            if (!TryReadMetadata(activeSaveDirectory, out var creation) ||
                !TryReadSeed(activeSaveDirectory, out var seed))
            {
                return false;
            }

            // Only the last segment of the parent folder is hashed, so the same slot under a
            // differently rooted path gives the same hash.
            var steamIdHash = Sha256(Path.GetFileName(steamDirectory));
            // The line order and wording of the payload are part of the fingerprint, so changing
            // any label, format or separator changes every fingerprint produced. The slot is
            // lowercased so that "SaveGame_3" and "savegame_3" hash alike, and the time is cut to
            // whole seconds in invariant culture.
            var payload = string.Join("\n",
                "dravevan/save-fingerprint/v2",
                "steam=" + steamIdHash,
                "slot=" + slotId.ToLowerInvariant(),
                "created=" + creation.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture),
                "seed=" + seed.ToString(CultureInfo.InvariantCulture));
            identity = new ProvenSaveIdentity(
                steamIdHash,
                slotId,
                FingerprintV2Prefix + Sha256(payload));
            // An empty reason marks success.
            reason = string.Empty;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static bool IsV2Fingerprint(string? value)
    {
        if (value is null)
        {
            return false;
        }
        // Any length other than 67, or a prefix that differs in case, is rejected.
        if (value.Length != FingerprintV2Prefix.Length + 64 ||
            !value.StartsWith(FingerprintV2Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        for (var index = FingerprintV2Prefix.Length; index < value.Length; index++)
        {
            var character = value[index];
            // Because 'and' binds tighter than 'or', this rejects anything outside '0'-'9' and
            // 'a'-'f'. Uppercase hex therefore fails, matching the lowercase output of Sha256.
            if (character is < '0' or > '9' and < 'a' or > 'f')
            {
                return false;
            }
        }
        return true;
    }

    private static bool TryGetDirectoryIdentity(
        string activeSaveDirectory,
        out string steamDirectory,
        out string slotId)
    {
        steamDirectory = string.Empty;
        slotId = string.Empty;
        if (string.IsNullOrWhiteSpace(activeSaveDirectory))
        {
            return false;
        }
        // Trimming the trailing separator matters: for "C:\Saves\123\SaveGame_3\", GetFileName
        // would otherwise return an empty string and the slot check would fail.
        var full = Path.GetFullPath(activeSaveDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(full))
        {
            return false;
        }
        slotId = Path.GetFileName(full);
        if (!IsSaveSlot(slotId))
        {
            return false;
        }
        // The parent must have a non-blank name; a slot folder directly under a root leaves
        // nothing to hash and is rejected.
        steamDirectory = Path.GetDirectoryName(full) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(Path.GetFileName(steamDirectory));
    }

    private static bool TryReadMetadata(string saveDirectory, out DateTime creation)
    {
        creation = default;
        if (!TryReadJson(Path.Combine(saveDirectory, "Metadata.json"), out var document))
        {
            return false;
        }
        using (document)
        {
            var root = document.RootElement;
            // Every listed field must be present once with the right kind. Only DataType's value
            // is compared and only the six date parts are kept; the other fields just have to
            // exist.
            if (!HasString(root, "DataType", "MetaData") ||
                !HasInt32(root, "DataVersion") ||
                !HasNonEmptyString(root, "GameVersion") ||
                !HasNonEmptyString(root, "CreationVersion") ||
                !TryGetUniqueProperty(root, "CreationDate", out var creationDate) ||
                creationDate.ValueKind != JsonValueKind.Object ||
                !HasNonEmptyString(creationDate, "DataType") ||
                !HasInt32(creationDate, "DataVersion") ||
                !HasNonEmptyString(creationDate, "GameVersion") ||
                !TryGetInt32(creationDate, "Year", out var year) ||
                !TryGetInt32(creationDate, "Month", out var month) ||
                !TryGetInt32(creationDate, "Day", out var day) ||
                !TryGetInt32(creationDate, "Hour", out var hour) ||
                !TryGetInt32(creationDate, "Minute", out var minute) ||
                !TryGetInt32(creationDate, "Second", out var second))
            {
                return false;
            }
            try
            {
                // Invalid combinations such as month 13 or February 30 throw here and become
                // false. Kind Unspecified keeps the values as written, with no time zone shift.
                creation = new DateTime(
                    year,
                    month,
                    day,
                    hour,
                    minute,
                    second,
                    DateTimeKind.Unspecified);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }

    private static bool TryReadSeed(string saveDirectory, out long seed)
    {
        seed = 0;
        if (!TryReadJson(Path.Combine(saveDirectory, "Game.json"), out var document))
        {
            return false;
        }
        using (document)
        {
            var root = document.RootElement;
            // The seed must fit in a signed 64-bit integer; a fractional number fails TryGetInt64.
            return HasString(root, "DataType", "GameData") &&
                HasInt32(root, "DataVersion") &&
                HasNonEmptyString(root, "GameVersion") &&
                TryGetInt64(root, "Seed", out seed);
        }
    }

    private static bool TryReadJson(string path, out JsonDocument document)
    {
        // Callers read the document only after a true result.
        document = null!;
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxMetadataBytes)
        {
            return false;
        }
        // Sharing write and delete lets other processes keep writing or deleting the file while it
        // is read. A file that vanishes after the Exists check surfaces as an IOException, which
        // TryCreate catches.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // Malformed JSON throws JsonException here, which TryCreate catches.
        document = JsonDocument.Parse(stream);
        return true;
    }

    private static bool HasString(JsonElement element, string propertyName, string expected)
    {
        return TryGetUniqueProperty(element, propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    private static bool HasNonEmptyString(JsonElement element, string propertyName)
    {
        return TryGetUniqueProperty(element, propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(value.GetString());
    }

    private static bool HasInt32(JsonElement element, string propertyName)
    {
        return TryGetInt32(element, propertyName, out _);
    }

    private static bool TryGetInt32(
        JsonElement element,
        string propertyName,
        out int value)
    {
        value = 0;
        // The kind check comes first because JsonElement.TryGetInt32 throws on non-number values.
        // Numbers with fractions or outside the int range return false.
        return TryGetUniqueProperty(element, propertyName, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out value);
    }

    private static bool TryGetInt64(
        JsonElement element,
        string propertyName,
        out long value)
    {
        value = 0;
        return TryGetUniqueProperty(element, propertyName, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt64(out value);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive. Because JsonDocument keeps duplicate properties, a
    /// name that appears twice makes the lookup fail instead of picking one of the values.
    /// </summary>
    private static bool TryGetUniqueProperty(
        JsonElement element,
        string propertyName,
        out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var found = false;
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.Ordinal))
            {
                continue;
            }
            if (found)
            {
                value = default;
                return false;
            }
            found = true;
            value = property.Value;
        }
        return found;
    }

    private static bool IsSaveSlot(string value)
    {
        // The prefix is matched case-insensitively, but at least one ASCII digit must follow:
        // "savegame_07" passes, while "SaveGame_" and "SaveGame_1a" do not.
        if (!value.StartsWith("SaveGame_", StringComparison.OrdinalIgnoreCase) ||
            value.Length == "SaveGame_".Length)
        {
            return false;
        }
        for (var index = "SaveGame_".Length; index < value.Length; index++)
        {
            if (value[index] is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }

    private static string Sha256(string value)
    {
        // The text is hashed as UTF-8 and returned as 64 lowercase hex characters.
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)))
            .ToLowerInvariant();
    }
}
