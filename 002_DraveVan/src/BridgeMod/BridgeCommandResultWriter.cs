/*
 * Writes a small JSON result for one bridge request to its own file, named by request id, in the
 * DraveVan data folder. Invalid ids, blank statuses and non-v2 fingerprints are dropped silently,
 * and write failures are logged rather than thrown.
 */
using System.Text.Json;
namespace DraveVan.BridgeMod;

internal sealed class BridgeCommandResultWriter
{
    private readonly MelonBridgeLogger _logger;
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan");

    public BridgeCommandResultWriter(MelonBridgeLogger logger)
    {
        _logger = logger;
        // A failure here is ignored because Write creates the directory again before each write.
        try
        {
            Directory.CreateDirectory(_directory);
        }
        catch
        {
        }
    }

    public void Write(string? requestId, string? status, string? saveFingerprint)
    {
        // Ids are limited to letters, digits, hyphen and underscore, so the id cannot put a path
        // separator or dot into the file name.
        if (!IsSafeRequestId(requestId)
            || string.IsNullOrWhiteSpace(status)
            || !SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
        {
            return;
        }

        var finalPath = Path.Combine(
            _directory,
            $"bridge-command-result-{requestId}.json");
        // The GUID suffix gives each attempt its own temporary file. The full text is written
        // there first and only then moved over any earlier result for the same id.
        var temporaryPath =
            $"{finalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(new
                {
                    version = 1,
                    requestId,
                    status,
                    saveFingerprint,
                }));
            File.Move(temporaryPath, finalPath, true);
        }
        catch (Exception exception)
        {
            // Removes the temporary file left by a failed write or move; errors during this
            // cleanup are ignored.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }

            _logger.WarningThrottled("Bridge command result write failed.", exception);
        }
    }

    private static bool IsSafeRequestId(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
        {
            return false;
        }

        foreach (var character in requestId)
        {
            if (!char.IsLetterOrDigit(character)
                && character != '-'
                && character != '_')
            {
                return false;
            }
        }

        return true;
    }
}
