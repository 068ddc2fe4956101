/*
 * Gathers the command results the bridge writes, one JSON file per request id, and returns those
 * that belong to the active save. TakeKnown turns the pending request ids into expected file paths
 * and passes them to TakePaths. TakePaths checks each file with TryRead, then skips it, deletes
 * it, or deletes it and reports its result. A caller can also hand TakePaths arbitrary paths,
 * since TryRead re-checks the file name itself.
 */
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Takes the bridge's bridge-command-result-&lt;requestId&gt;.json files (BridgeCommandResultWriter).
/// A result for the active save is returned once and its file deleted; a result for another save
/// is left in place; a file that can never be valid is deleted.
/// </summary>
internal static class BridgeCommandResultReader
{
    private const string FilePrefix = "bridge-command-result-";
    private const string FileSuffix = ".json";
    /// <summary>
    /// Files larger than this count as invalid before any parsing, so they are deleted without
    /// being read.
    /// </summary>
    private const long MaxResultBytes = 4096;

    internal static IReadOnlyList<BridgeCommandResult> TakeKnown(
        string directory,
        IReadOnlyCollection<string> pendingRequestIds,
        string? activeSaveFingerprint)
        => TakePaths(
            pendingRequestIds.Where(IsSafeRequestId).Select(id => Path.Combine(directory, FilePrefix + id + FileSuffix)),
            activeSaveFingerprint);

    internal static IReadOnlyList<BridgeCommandResult> TakePaths(
        IEnumerable<string> paths,
        string? activeSaveFingerprint)
    {
        var results = new List<BridgeCommandResult>();
        // Without a v2 active fingerprint no file could match, so returning early leaves every
        // file in place for a later poll.
        if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint))
        {
            return results;
        }
        foreach (var path in paths)
        {
            if (!File.Exists(path))
            {
                continue;
            }
            bool valid;
            BridgeCommandResult? result;
            string? saveFingerprint;
            try
            {
                valid = TryRead(path, out result, out saveFingerprint);
            }
            catch (IOException)
            {
                // Unreadable for now (e.g. being replaced); tried again on the next poll.
                continue;
            }
            // Only a valid file for another save is skipped. An invalid file falls through and is
            // deleted, since no later poll could accept it.
            if (valid && !string.Equals(saveFingerprint, activeSaveFingerprint, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                File.Delete(path);
            }
            catch
            {
                // An undeleted result would be taken again; it is reported only once it is gone.
                continue;
            }
            // An invalid file that was deleted yields nothing.
            if (valid)
            {
                results.Add(result!);
            }
        }
        return results;
    }

    private static bool TryRead(string path, out BridgeCommandResult? result, out string? saveFingerprint)
    {
        result = null;
        saveFingerprint = null;
        var name = Path.GetFileName(path);
        if (!name.StartsWith(FilePrefix, StringComparison.Ordinal) || !name.EndsWith(FileSuffix, StringComparison.Ordinal))
        {
            return false;
        }
        // For "bridge-command-result-abc.json" this slice gives "abc". It must equal the requestId
        // in the body, so a file cannot report another request's result.
        var fileId = name[FilePrefix.Length..^FileSuffix.Length];
        try
        {
            // A file that vanishes after the Exists check makes this throw FileNotFoundException,
            // an IOException, which TakePaths treats as retry later.
            if (new FileInfo(path).Length > MaxResultBytes)
            {
                return false;
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var version) || !version.TryGetInt32(out var number) || number != 1 ||
                !root.TryGetProperty("requestId", out var requestId) || requestId.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("saveFingerprint", out var fingerprint) || fingerprint.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            var id = requestId.GetString();
            if (!IsSafeRequestId(id) || !string.Equals(id, fileId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(status.GetString()) ||
                !SaveGenerationIdentity.IsV2Fingerprint(fingerprint.GetString()))
            {
                return false;
            }
            saveFingerprint = fingerprint.GetString();
            // id cannot be null here, because IsSafeRequestId rejects null.
            result = new BridgeCommandResult(id!, status.GetString()!);
            return true;
        }
        catch (JsonException)
        {
            // Only JSON errors mean bad data. I/O errors escape to TakePaths so the file is
            // retried rather than deleted.
            return false;
        }
    }

    /// <summary>
    /// The same rule as BridgeCommandResultWriter: 1 to 64 letters, digits, '-' or '_'.
    /// </summary>
    private static bool IsSafeRequestId(string? requestId) =>
        !string.IsNullOrWhiteSpace(requestId) && requestId.Length <= 64 &&
        requestId.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_');
}
