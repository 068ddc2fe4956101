/*
 * Turns the game's currently loaded save into bridge envelopes. DetectCurrentSave reads the
 * runtime save path and checks that it sits two levels below the saves root. It then proves the
 * slot's identity from its files and picks a game version, yielding either a validated
 * DetectedSave or a labelled fallback. BuildHeartbeat and BuildSnapshot wrap that DetectedSave:
 * the heartbeat carries presence data only, while the snapshot carries the parsed save after any
 * post-processing. Each outside read (clock, file signatures, runtime save, saves root, generation
 * proof, runtime version, feature list) is an injectable delegate with a live default, and proven
 * identities are cached between detections.
 */
using DraveVan.BridgeContracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DraveVan.BridgeMod;

internal sealed class GameAdapter : IBridgeGameAdapter
{
    private readonly MelonBridgeLogger _logger;
    private readonly SaveSnapshotParser _snapshotParser;
    private readonly Func<Dictionary<string, BridgeFeatureCapability>> _featureProvider;
    private readonly Func<RuntimeActiveSave?> _activeSaveReader;
    private readonly Func<string> _savesRootProvider;
    private readonly Func<string, ProvenSaveIdentity?> _generationReader;
    private readonly Func<string?> _runtimeGameVersionReader;
    private readonly Func<string, LocalFileSignature> _fileSignatureReader;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Last proven identity together with the Metadata.json and Game.json signatures it was proven
    /// against. Only a successful generation read replaces it; a failed read leaves the previous
    /// entry in place.
    /// </summary>
    private ActiveSaveCache? _activeSaveCache;
    /// <summary>
    /// Set on the first version resolution, so the version-of-record diagnostic is written once per
    /// adapter instance.
    /// </summary>
    private bool _loggedGameVersionDiagnostic;

    // The cap guards against reading a stray giant file while extracting the GameVersion tag.
    private const long MaxSaveVersionBytes = 1024 * 1024;

    // Post-capture augmentation hook over the parsed snapshot, applied on every capture.
    internal Func<ParsedSnapshot, ParsedSnapshot>? SnapshotPostProcessor { get; set; }

    /// <summary>
    /// Each null argument falls back to its live implementation, so callers normally pass only the
    /// logger and supply a delegate just to replace that one read. The parser receives the same
    /// feature provider the heartbeat capabilities use.
    /// </summary>
    public GameAdapter(
        MelonBridgeLogger logger,
        Func<Dictionary<string, BridgeFeatureCapability>>? featureProvider = null,
        Func<RuntimeActiveSave?>? activeSaveReader = null,
        Func<string>? savesRootProvider = null,
        Func<string, ProvenSaveIdentity?>? generationReader = null,
        Func<string?>? runtimeGameVersionReader = null,
        Func<string, LocalFileSignature>? fileSignatureReader = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _logger = logger;
        _featureProvider = featureProvider ?? (() => BridgeFeatureAdvertisement.Current());
        _snapshotParser = new SaveSnapshotParser(logger, _featureProvider);
        _activeSaveReader = activeSaveReader ?? RuntimeActiveSaveReader.TryRead;
        _savesRootProvider = savesRootProvider ?? DefaultSavesRoot;
        _generationReader = generationReader ?? ReadGeneration;
        _runtimeGameVersionReader = runtimeGameVersionReader ?? ReadRuntimeGameVersion;
        _fileSignatureReader = fileSignatureReader ?? ReadFileSignature;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Detects the CURRENTLY LOADED save slot from the active runtime save path.
    /// </summary>
    public DetectedSave DetectCurrentSave()
    {
        // Failures from the delegates or file checks end in a RuntimeUnavailable fallback instead
        // of propagating, so callers get a DetectedSave rather than an exception.
        try
        {
            var savesRoot = _savesRootProvider();
            var runtimeSave = _activeSaveReader();
            if (runtimeSave is null)
            {
                return DetectedSave.Fallback(
                    "active-save-unavailable",
                    "Waiting for an active loaded save.",
                    DetectedSaveState.RuntimeUnavailable);
            }

            // A false return and a null candidate both count as invalid: the active path must
            // exist and sit directly inside an account folder under the saves root.
            if (!TryResolveActiveSave(savesRoot, runtimeSave.SavePath, out var candidate)
                || candidate is null)
            {
                return DetectedSave.Fallback(
                    "active-save-invalid",
                    "Active save identity was invalid.",
                    DetectedSaveState.RuntimeUnavailable);
            }

            // A null proof means the save files are not yet provable, which is reported as
            // GenerationUnavailable, distinct from a bad path.
            if (!TryReadActiveSave(candidate.SlotDirectory, out var identity))
            {
                return DetectedSave.Fallback(
                    "generation-unavailable",
                    "Save generation details are not ready. Finish loading, then retry pairing.",
                    DetectedSaveState.GenerationUnavailable);
            }

            // Only this branch yields a Validated save, and the version lookup runs only after
            // identity is proven.
            return new DetectedSave(
                new BridgeSaveFingerprint
                {
                    SlotId = identity.SlotId,
                    SteamIdHash = identity.SteamIdHash,
                    Fingerprint = identity.Fingerprint
                },
                ResolveSaveGameVersion(candidate.SlotDirectory),
                "Save: " + identity.SlotId,
                candidate.SlotDirectory,
                DetectedSaveState.Validated);
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Save detection quiet-failed.", ex);
            return DetectedSave.Fallback(
                "save-detection-error",
                "Save detection unavailable.",
                DetectedSaveState.RuntimeUnavailable);
        }
    }

    public BridgeEnvelope BuildHeartbeat(DetectedSave save, long sequence)
    {
        // Uses the system clock directly rather than the injected _utcNow; capturedAt and sentAt
        // share this one round-trip ("O") timestamp.
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new BridgeEnvelope
        {
            EnvelopeType = "heartbeat",
            SchemaVersion = "1.0.0",
            ModVersion = BridgeConstants.ModVersion,
            GameVersion = save.GameVersion,
            MelonLoaderVersion = MelonLoaderVersion(),
            SaveFingerprint = save.Fingerprint,
            Sequence = sequence,
            SentAt = now,
            Capabilities = BuildProofCapabilities(save),
            Snapshot = new BridgeSnapshot
            {
                CapturedAt = now,
                Status = "partial",
                Slices = new List<string> { "presence" },
                Warnings = save.IsFallback
                    ? new List<string> { save.StatusLine }
                    : new List<string>()
            }
        };
    }

    public BridgeEnvelope BuildSnapshot(DetectedSave save, long sequence)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        // The post-processor may return a different object. ApplyLayoutManifestIdentity runs after
        // it so the stamping lands on the final parsed result.
        var parsed = _snapshotParser.Parse(save, now);
        // Read once into a local so the null check and the call use the same delegate, even if the
        // property is reassigned meanwhile.
        var processor = SnapshotPostProcessor;
        if (processor is not null)
        {
            parsed = processor(parsed);
        }

        SaveSnapshotParser.ApplyLayoutManifestIdentity(parsed, save.GameVersion);
        return new BridgeEnvelope
        {
            EnvelopeType = "snapshot",
            SchemaVersion = "1.0.0",
            ModVersion = BridgeConstants.ModVersion,
            GameVersion = save.GameVersion,
            MelonLoaderVersion = MelonLoaderVersion(),
            SaveFingerprint = save.Fingerprint,
            Sequence = sequence,
            SentAt = now,
            Capabilities = parsed.Capabilities,
            Snapshot = parsed.Snapshot
        };
    }

    /// <summary>
    /// Presence and profile turn degraded when detection fell back. The eight data slices share one
    /// notSupported instance because heartbeats carry no save data.
    /// </summary>
    private BridgeCapabilities BuildProofCapabilities(DetectedSave save)
    {
        var notSupported = new BridgeCapabilitySlice
        {
            Status = "unavailable",
            Source = "notSupported",
            Reason = "Heartbeat envelopes report presence only; full save data arrives in snapshots."
        };
        return new BridgeCapabilities
        {
            Slices = new Dictionary<string, BridgeCapabilitySlice>
            {
                ["presence"] = new()
                {
                    Status = save.IsFallback ? "degraded" : "present",
                    Source = "runtime",
                    Reason = save.IsFallback ? save.StatusLine : null
                },
                ["profile"] = new()
                {
                    Status = save.IsFallback ? "degraded" : "partial",
                    Source = "diskSave",
                    Reason = "Current proof detects a save slot and fingerprint only."
                },
                ["money"] = notSupported,
                ["rank"] = notSupported,
                ["time"] = notSupported,
                ["inventory"] = notSupported,
                ["properties"] = notSupported,
                ["products"] = notSupported,
                ["layout"] = notSupported,
                ["session"] = notSupported
            },
            Features = _featureProvider()
        };
    }

    // game.version of record is the save payload's GameVersion tag. The runtime reading is kept only
    // as a fallback and for a one-time diagnostic line.
    private string ResolveSaveGameVersion(string slotDirectory)
    {
        // Metadata.json is tried before Game.json, and the first non-blank tag wins. The runtime
        // reader is called only when neither file yields one, and its result can be null despite
        // the string return type.
        var gameVersion = TryReadSaveGameVersion(slotDirectory, out var saveTag) && !string.IsNullOrWhiteSpace(saveTag)
            ? saveTag!
            : _runtimeGameVersionReader();
        // The line shows both the save tag and the runtime value, so a mismatch between them is
        // visible after the first validated detection.
        if (!_loggedGameVersionDiagnostic)
        {
            _loggedGameVersionDiagnostic = true;
            _logger.Info($"Game version of record: '{gameVersion}' (save tag '{saveTag ?? "<none>"}', " +
                $"runtime Application.version '{SafeRuntimeGameVersion()}').");
        }

        return gameVersion;
    }

    /// <summary>
    /// Placeholders for a null result or a thrown error keep the diagnostic line from failing.
    /// </summary>
    private string SafeRuntimeGameVersion()
    {
        try
        {
            return _runtimeGameVersionReader() ?? "<null>";
        }
        catch
        {
            return "<error>";
        }
    }

    /// <summary>
    /// Returns true with the first non-blank string GameVersion property at the root object of
    /// either file. Missing, oversized, unreadable or malformed files are skipped, as are
    /// non-string values.
    /// </summary>
    private static bool TryReadSaveGameVersion(string? slotDirectory, out string? version)
    {
        version = null;
        if (string.IsNullOrEmpty(slotDirectory))
        {
            return false;
        }

        foreach (var fileName in new[] { "Metadata.json", "Game.json" })
        {
            try
            {
                var info = new FileInfo(Path.Combine(slotDirectory, fileName));
                // Files over 1,048,576 bytes are skipped before opening rather than read
                // partially.
                if (!info.Exists || info.Length > MaxSaveVersionBytes)
                {
                    continue;
                }

                using var stream = File.OpenRead(info.FullName);
                using var document = JsonDocument.Parse(stream);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("GameVersion", out var element)
                    && element.ValueKind == JsonValueKind.String)
                {
                    var value = element.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        version = value;
                        return true;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (JsonException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return false;
    }

    // Fallback only; it is not the primary source of game.version.
    private static string? ReadRuntimeGameVersion()
    {
        return UnityEngine.Application.version;
    }

    /// <summary>
    /// Built from the user profile path; the folder may not exist, which TryResolveActiveSave
    /// checks before trusting it.
    /// </summary>
    private static string DefaultSavesRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "Saves");
    }

    /// <summary>
    /// Keyed on the slot path plus the existence, length and last-write ticks of both save files,
    /// so any write to either file invalidates the entry before its five-minute window ends.
    /// </summary>
    private sealed record ActiveSaveCache(
        string SlotDirectory,
        LocalFileSignature MetadataSignature,
        LocalFileSignature GameSignature,
        ProvenSaveIdentity Identity,
        DateTimeOffset ValidatedAt);

    /// <summary>
    /// Reuses the cached identity when the slot matches case-insensitively, both file signatures
    /// are unchanged and the entry is under five minutes old by the injected clock. For example, an
    /// entry validated at t is reused at t+4m59s with untouched files, but is re-proven at t+5m.
    /// </summary>
    private bool TryReadActiveSave(string slotDirectory, out ProvenSaveIdentity identity)
    {
        // On false the out value stays null despite its non-nullable type, so callers must check
        // the return value.
        identity = null!;
        var metadataSignature = _fileSignatureReader(Path.Combine(slotDirectory, "Metadata.json"));
        var gameSignature = _fileSignatureReader(Path.Combine(slotDirectory, "Game.json"));
        var now = _utcNow();
        var cached = _activeSaveCache;
        if (cached is not null
            && StringComparer.OrdinalIgnoreCase.Equals(cached.SlotDirectory, slotDirectory)
            && cached.MetadataSignature == metadataSignature
            && cached.GameSignature == gameSignature
            && now - cached.ValidatedAt < TimeSpan.FromMinutes(5))
        {
            identity = cached.Identity;
            return true;
        }

        var generation = _generationReader(slotDirectory);
        if (generation is null)
        {
            return false;
        }

        _activeSaveCache = new ActiveSaveCache(
            slotDirectory,
            metadataSignature,
            gameSignature,
            generation,
            now);
        identity = generation;
        return true;
    }

    private static ProvenSaveIdentity? ReadGeneration(string slotDirectory) =>
        SaveGenerationIdentity.TryCreate(slotDirectory, out var generation, out _) ? generation : null;

    /// <summary>
    /// A missing file and any error while reading its info both map to Missing, so an unreadable
    /// file is recorded the same way as an absent one.
    /// </summary>
    private static LocalFileSignature ReadFileSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks)
                : LocalFileSignature.Missing;
        }
        catch
        {
            return LocalFileSignature.Missing;
        }
    }

    private sealed record SaveCandidate(string SteamDirectory, string SlotDirectory);

    /// <summary>
    /// Example: root R and active path R/A/S/ resolve to account directory R/A and slot R/A/S,
    /// while R/S or R/A/B/S are rejected because the slot's grandparent must equal the root. The
    /// slot folder name must also parse as a save slot.
    /// </summary>
    private static bool TryResolveActiveSave(
        string savesRoot,
        string activeSavePath,
        out SaveCandidate? candidate)
    {
        candidate = null;
        if (string.IsNullOrWhiteSpace(savesRoot) || string.IsNullOrWhiteSpace(activeSavePath))
        {
            return false;
        }

        // Trimming is needed because GetDirectoryName of a path ending in a separator returns that
        // same path, which would break the grandparent comparison.
        var normalizedRoot = Path.GetFullPath(savesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedSlot = Path.GetFullPath(activeSavePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(normalizedRoot) || !Directory.Exists(normalizedSlot))
        {
            return false;
        }

        var steamDirectory = Path.GetDirectoryName(normalizedSlot);
        if (string.IsNullOrWhiteSpace(steamDirectory)
            || !string.Equals(
                Path.GetDirectoryName(steamDirectory),
                normalizedRoot,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (RuntimeActiveSaveReader.ExtractSaveSlot(Path.GetFileName(normalizedSlot)) is null)
        {
            return false;
        }

        candidate = new SaveCandidate(steamDirectory, normalizedSlot);
        return true;
    }

    private static string MelonLoaderVersion()
    {
        try
        {
            // Reports major.minor.build of the loaded MelonLoader assembly. If the version is
            // absent, or has too few components and ToString(3) throws, the targeted constant is
            // used.
            return typeof(MelonLoader.MelonMod).Assembly.GetName().Version?.ToString(3) ?? BridgeConstants.TargetMelonLoaderVersion;
        }
        catch
        {
            return BridgeConstants.TargetMelonLoaderVersion;
        }
    }
}
