/*
 * Answers a challenge published in a status file by writing a handshake file that echoes the
 * challenge with this tile's build and protocol version. Sync() reads and strictly validates the
 * status file, then passes the challenge to Sync(string), which writes the handshake atomically
 * unless identical bytes already exist. Any invalid input, oversized content or exception leads to
 * Withdraw, which deletes the handshake file and reports whether the status file exists. File
 * replacement and deletion can be swapped through the internal constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DraveVan.PhoneTile;

public sealed record TileChallengeSyncResult(
    TileChallengeSyncState State,
    string? Challenge,
    bool HandshakePresent);

public sealed class TileChallengeHandshakeWriter
{
    public const int ProtocolVersion = 1;
    public const int MaxChallengeLength = 128;
    public const int MaxTileBuildLength = 128;
    public const int MaxStatusBytes = 64 * 1024;
    public const int MaxHandshakeBytes = 4 * 1024;
    /// <summary>
    /// The exact set of property names a tileChallenge object must contain, no more and no fewer.
    /// </summary>
    private static readonly HashSet<string> ChallengeFields = new(StringComparer.Ordinal)
    {
        "version",
        "challenge",
        "protocolVersion"
    };

    private readonly string _statusPath;
    private readonly string _handshakePath;
    private readonly string _tileBuild;
    private readonly Action<string, string> _replaceFile;
    private readonly Action<string> _deleteFile;

    public TileChallengeHandshakeWriter(
        string statusPath,
        string handshakePath,
        string tileBuild)
        : this(statusPath, handshakePath, tileBuild, null, null)
    {
    }

    internal TileChallengeHandshakeWriter(
        string statusPath,
        string handshakePath,
        string tileBuild,
        Action<string, string>? replaceFile,
        Action<string>? deleteFile)
    {
        _statusPath = statusPath;
        _handshakePath = handshakePath;
        _tileBuild = tileBuild;
        _replaceFile = replaceFile ?? ((source, destination) =>
            File.Move(source, destination, true));
        _deleteFile = deleteFile ?? File.Delete;
    }

    public TileChallengeSyncResult Sync()
    {
        if (!IsBounded(_tileBuild, MaxTileBuildLength))
            return Withdraw();

        if (!File.Exists(_statusPath))
            return Withdraw();

        try
        {
            var fileInfo = new FileInfo(_statusPath);
            // Size is checked on the file metadata before reading and again on the bytes read,
            // because the file can change between the two checks.
            if (fileInfo.Length <= 0 || fileInfo.Length > MaxStatusBytes)
                return Withdraw();

            var statusBytes = File.ReadAllBytes(_statusPath);
            if (statusBytes.Length == 0 || statusBytes.Length > MaxStatusBytes)
                return Withdraw();

            using (var document = JsonDocument.Parse(statusBytes))
            {
                if (!TryReadChallenge(document.RootElement, out var challenge))
                    return Withdraw();
                // Any parse failure or exception raised inside the challenge reader, including a
                // number that does not fit an int, ends in Withdraw through the catch.
                return Sync(challenge);
            }
        }
        catch
        {
            return Withdraw();
        }
    }

    public TileChallengeSyncResult Sync(string acceptedChallenge)
    {
        if (!IsBounded(_tileBuild, MaxTileBuildLength) ||
            !IsBounded(acceptedChallenge, MaxChallengeLength))
        {
            return Withdraw();
        }

        var handshake = new HandshakeDocument
        {
            version = ProtocolVersion,
            challenge = acceptedChallenge,
            tileBuild = _tileBuild,
            protocolVersion = ProtocolVersion
        };
        try
        {
            var handshakeBytes = JsonSerializer.SerializeToUtf8Bytes(handshake);

            if (handshakeBytes.Length > MaxHandshakeBytes)
                return Withdraw();

            // Identical bytes mean the current handshake already answers this challenge, so
            // nothing is rewritten and the state is Unchanged.
            if (File.Exists(_handshakePath) &&
                File.ReadAllBytes(_handshakePath).SequenceEqual(handshakeBytes))
            {
                return new TileChallengeSyncResult(
                    TileChallengeSyncState.Unchanged,
                    acceptedChallenge,
                    true);
            }

            // On a failed write, the previous handshake file, if any, is left as it was, so
            // HandshakePresent reports whether one still exists.
            if (!TryWriteAtomic(handshakeBytes))
            {
                return new TileChallengeSyncResult(
                    TileChallengeSyncState.Withdrawn,
                    acceptedChallenge,
                    File.Exists(_handshakePath));
            }

            return new TileChallengeSyncResult(
                TileChallengeSyncState.Echoed,
                acceptedChallenge,
                true);
        }
        catch
        {
            return Withdraw();
        }
    }

    internal static bool TryReadChallenge(JsonElement root, out string challenge)
    {
        challenge = "";
        if (root.ValueKind != JsonValueKind.Object)
            return false;

        JsonElement tileChallenge = default;
        var count = 0;
        // Duplicate keys are each enumerated, so counting matches rejects a status with two
        // tileChallenge properties as well as one with none.
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(
                property.Name,
                "tileChallenge",
                StringComparison.Ordinal))
            {
                continue;
            }

            tileChallenge = property.Value;
            count++;
        }

        if (count != 1 ||
            tileChallenge.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var observed = new HashSet<string>(StringComparer.Ordinal);
        // Any unknown name or repeated field fails. Together with SetEquals below, this means the
        // object must hold exactly version, challenge and protocolVersion, once each.
        foreach (var property in tileChallenge.EnumerateObject())
        {
            if (!ChallengeFields.Contains(property.Name) ||
                !observed.Add(property.Name))
            {
                return false;
            }
        }

        if (!observed.SetEquals(ChallengeFields) ||
            !tileChallenge.TryGetProperty("version", out var versionValue) ||
            versionValue.ValueKind != JsonValueKind.Number ||
            versionValue.GetInt32() != ProtocolVersion ||
            !tileChallenge.TryGetProperty(
                "protocolVersion",
                out var protocolValue) ||
            protocolValue.ValueKind != JsonValueKind.Number ||
            protocolValue.GetInt32() != ProtocolVersion ||
            !tileChallenge.TryGetProperty(
                "challenge",
                out var challengeValue) ||
            challengeValue.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // The challenge must also be non-blank and at most 128 characters; an empty string or one
        // of 200 characters, for example, fails.
        challenge = challengeValue.GetString() ?? "";
        return IsBounded(challenge, MaxChallengeLength);
    }

    private bool TryWriteAtomic(byte[] bytes)
    {
        string? temporaryPath = null;
        try
        {
            var directory = Path.GetDirectoryName(_handshakePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            temporaryPath = $"{_handshakePath}.{Guid.NewGuid():N}.tmp";
            // CreateNew fails rather than reuse an existing temporary file, and Flush(true) asks
            // the OS to write the bytes to disk before the file is moved into place.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            _replaceFile(temporaryPath, _handshakePath);
            // Clearing the path keeps the finally block from deleting a file that has already been
            // moved; after any earlier failure, the finally block removes the leftover temporary
            // file.
            temporaryPath = null;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (!string.IsNullOrEmpty(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch { }
            }
        }
    }

    private TileChallengeSyncResult Withdraw()
    {
        try
        {
            if (File.Exists(_handshakePath))
                _deleteFile(_handshakePath);
        }
        catch
        {
        }

        // Existence is checked after the delete attempt, so HandshakePresent is true only if the
        // file still exists, such as when deletion threw.
        return new TileChallengeSyncResult(
            File.Exists(_statusPath)
                ? TileChallengeSyncState.Unavailable
                : TileChallengeSyncState.Absent,
            null,
            File.Exists(_handshakePath));
    }

    /// <summary>
    /// Null, empty and whitespace-only values are rejected, along with values longer than the
    /// limit.
    /// </summary>
    private static bool IsBounded(string? value, int maxLength) =>
        !string.IsNullOrWhiteSpace(value) && value!.Length <= maxLength;

    /// <summary>
    /// Property names are lowercase so default serialization produces lowercase JSON field names.
    /// </summary>
    private sealed class HandshakeDocument
    {
        public int version { get; set; }
        public int protocolVersion { get; set; }
        public string challenge { get; set; } = "";
        public string tileBuild { get; set; } = "";
    }
}
