/*
 * Maps the active save directory to a save-generation fingerprint and caches it. A cached
 * fingerprint is returned while the directory and the size and write-time signatures of
 * Metadata.json and Game.json are unchanged and the refresh gate does not ask for a refresh.
 * Otherwise the generation is read again. Only a V2 fingerprint is accepted and stored. The file
 * probes and the generation reader can be injected and default to FileInfo and
 * SaveGenerationIdentity.
 */
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed class PhoneActiveSaveScopeReader
{
    private readonly Func<(bool Available, string? Directory, string Source)> _readActiveDirectory;
    private readonly Func<string, LocalFileSignature> _metadataSignature;
    private readonly Func<string, LocalFileSignature> _gameSignature;
    private readonly Func<string, string?> _readGeneration;
    private readonly LocalFileRefreshGate _refreshGate;
    private string? _lastDirectory;
    private string? _lastFingerprint;
    private LocalFileSignature _lastMetadata;
    private LocalFileSignature _lastGame;

    internal PhoneActiveSaveScopeReader(
        Func<(bool Available, string? Directory, string Source)> readActiveDirectory,
        Func<string, LocalFileSignature>? metadataSignature = null,
        Func<string, LocalFileSignature>? gameSignature = null,
        Func<string, string?>? readGeneration = null,
        TimeSpan? forcedRecovery = null)
    {
        _readActiveDirectory = readActiveDirectory;
        _metadataSignature = metadataSignature ?? ReadSignature;
        _gameSignature = gameSignature ?? ReadSignature;
        _readGeneration = readGeneration ?? ReadGeneration;
        // With no value supplied, the gate is built with a five-minute span.
        _refreshGate = new LocalFileRefreshGate(forcedRecovery ?? TimeSpan.FromMinutes(5));
    }

    internal string? Read(DateTimeOffset now, out string scopeSource)
    {
        (bool Available, string? Directory, string Source) active = _readActiveDirectory();
        // A null Source is reported as "unavailable" so callers always get a label.
        scopeSource = active.Source ?? "unavailable";
        if (!active.Available || string.IsNullOrWhiteSpace(active.Directory))
        {
            // Dropping the fingerprint is enough to force a full read on the next available call,
            // because the cache check requires a non-null _lastFingerprint.
            _lastDirectory = null; _lastFingerprint = null; _refreshGate.Reset(); return null;
        }
        LocalFileSignature metadata = _metadataSignature(Path.Combine(active.Directory, "Metadata.json"));
        LocalFileSignature game = _gameSignature(Path.Combine(active.Directory, "Game.json"));
        // A cache hit needs all of these: the same directory by ordinal compare, both signatures
        // equal, a stored fingerprint, and no refresh from the gate.
        if (string.Equals(_lastDirectory, active.Directory, StringComparison.Ordinal)
            && metadata == _lastMetadata && game == _lastGame && _lastFingerprint != null
            && !_refreshGate.ShouldRefresh(metadata, now, false, out _))
            return _lastFingerprint;
        string? fingerprint = _readGeneration(active.Directory);
        // A missing or non-V2 fingerprint returns null and leaves the previous cache fields
        // untouched.
        if (!SaveGenerationIdentity.IsV2Fingerprint(fingerprint)) { _refreshGate.RejectTransient(); return null; }
        _lastDirectory = active.Directory; _lastFingerprint = fingerprint;
        // The gate is told only about the metadata signature and the time.
        _lastMetadata = metadata; _lastGame = game; _refreshGate.Accept(metadata, now);
        return fingerprint;
    }

    private static string? ReadGeneration(string directory) =>
        SaveGenerationIdentity.TryCreate(directory, out ProvenSaveIdentity identity, out _) ? identity.Fingerprint : null;

    /// <summary>
    /// A missing file or any exception while probing both give LocalFileSignature.Missing, so
    /// unreadable files compare as missing.
    /// </summary>
    private static LocalFileSignature ReadSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks)
                : LocalFileSignature.Missing;
        }
        catch { return LocalFileSignature.Missing; }
    }
}
