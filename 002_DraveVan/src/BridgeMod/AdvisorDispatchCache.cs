using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

/// <summary>
/// Writes DraveVan/advisor-dispatches-cache.json as the tile reads it: version 2, exactly the keys
/// version, saveFingerprint, scopeGeneration, revision, capturedAt and dispatches, at most 64 KiB
/// and 20 dispatches, replaced atomically. One bad dispatch makes the tile reject the whole file,
/// so nothing is written that it would call Malformed.
/// </summary>
internal sealed class AdvisorDispatchCache
{
    private const int CacheVersion = 2;
    private const int MaxCacheBytes = 65_536;
    private const int MaxDispatches = 20;
    private const int MaxScopeLength = 128;
    private const int MaxIdLength = 64;
    private const int MaxHeadlineLength = 60;
    private const int MaxBodyLength = 512;
    private const int MaxTimestampLength = 128;
    private static readonly TimeSpan DispatchLifetime = TimeSpan.FromDays(7);
    // Same length as a v2 fingerprint, so CanWrite measures the size the written file will have.
    private static readonly string SizingFingerprint = SaveGenerationIdentity.FingerprintV2Prefix + new string('0', 64);
    private readonly string _path;

    public AdvisorDispatchCache() : this(DefaultPath) { }
    internal AdvisorDispatchCache(string path) { _path = path; }

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "advisor-dispatches-cache.json");

    /// <summary>
    /// Sized with a placeholder of v2 fingerprint length, so true means Write would accept this
    /// payload given a real v2 fingerprint.
    /// </summary>
    public static bool CanWrite(BridgeAdvisorDispatchPayload payload, string revision, DateTimeOffset now)
        => TryBuild(payload, revision, SizingFingerprint, out _);

    public bool Write(
        BridgeAdvisorDispatchPayload payload,
        string revision,
        DateTimeOffset now,
        string saveFingerprint)
        => SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint)
            && TryBuild(payload, revision, saveFingerprint, out var bytes)
            && CacheFile.TryWriteAtomic(_path, bytes);

    /// <summary>
    /// Removes the cache unless it belongs to another save, which is left in place.
    /// </summary>
    public bool ClearForScope(string saveFingerprint)
    {
        // An absent file already counts as cleared.
        if (!File.Exists(_path)) return true;
        var document = Load();
        // A file that cannot be read or parsed is deleted; only a parsed file naming a different
        // save is kept.
        if (document is not null
            && !string.Equals(document.SaveFingerprint, saveFingerprint, StringComparison.Ordinal))
            return true;
        return CacheFile.TryDelete(_path);
    }

    public void Clear() => CacheFile.TryDelete(_path);

    /// <summary>
    /// The checkpoint records whether the file existed and its bytes, so Restore can also remove a
    /// file that did not exist.
    /// </summary>
    public bool TryCapture(out AdvisorDispatchCacheCheckpoint checkpoint)
    {
        var captured = CacheFile.TryCapture(_path, out var exists, out var bytes);
        checkpoint = new AdvisorDispatchCacheCheckpoint(exists, bytes);
        return captured;
    }

    public bool Restore(AdvisorDispatchCacheCheckpoint checkpoint)
        => CacheFile.Restore(_path, checkpoint.Exists, checkpoint.Bytes);

    private static bool TryBuild(
        BridgeAdvisorDispatchPayload payload,
        string revision,
        string saveFingerprint,
        out byte[] bytes)
    {
        // Bytes stay empty on any validation failure.
        bytes = [];
        if (payload is null || !IsValid(payload.ScopeGeneration, revision, payload.CapturedAt, payload.Dispatches, out _))
            return false;
        bytes = JsonSerializer.SerializeToUtf8Bytes(new CacheDocument
        {
            Version = CacheVersion,
            SaveFingerprint = saveFingerprint,
            ScopeGeneration = payload.ScopeGeneration,
            Revision = revision,
            CapturedAt = payload.CapturedAt,
            Dispatches = payload.Dispatches,
        });
        // Size is checked after serializing, against the tile's 65,536-byte limit.
        return bytes.Length <= MaxCacheBytes;
    }

    /// <summary>
    /// The tile's rules: bounded non-blank strings, unique ids, and each dispatch created no later
    /// than capturedAt and at most seven days before it.
    /// </summary>
    private static bool IsValid(
        string? scopeGeneration,
        string? revision,
        string? capturedAtText,
        List<BridgeAdvisorDispatchRecord>? dispatches,
        out DateTimeOffset capturedAt)
    {
        capturedAt = default;
        // An empty dispatch list is valid; 21 or more entries reject the whole payload.
        if (!PairingScope.IsBounded(scopeGeneration, MaxScopeLength)
            || !PairingScope.IsBounded(revision, MaxScopeLength)
            || !TryTimestamp(capturedAtText, out capturedAt)
            || dispatches is null
            || dispatches.Count > MaxDispatches)
        {
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dispatch in dispatches)
        {
            // Ids are compared ordinally, so "A1" and "a1" are distinct. A dispatch created
            // exactly seven days before capturedAt passes; one second earlier fails, as does one
            // created after capturedAt.
            if (dispatch is null
                || !PairingScope.IsBounded(dispatch.Id, MaxIdLength)
                || !ids.Add(dispatch.Id)
                || !TryTimestamp(dispatch.CreatedAt, out var createdAt)
                || createdAt > capturedAt
                || capturedAt - createdAt > DispatchLifetime
                || !PairingScope.IsBounded(dispatch.Headline, MaxHeadlineLength)
                || !PairingScope.IsBounded(dispatch.Body, MaxBodyLength)
                || !PairingScope.IsBounded(dispatch.PersonaId, MaxIdLength)
                || !PairingScope.IsBounded(dispatch.VoiceVersion, MaxIdLength)
                || !PairingScope.IsBounded(dispatch.TriggerId, MaxIdLength))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parsed with the invariant culture; a timestamp without an offset is read as local time.
    /// </summary>
    private static bool TryTimestamp(string? value, out DateTimeOffset timestamp)
    {
        timestamp = default;
        return PairingScope.IsBounded(value, MaxTimestampLength)
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
    }

    private CacheDocument? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<CacheDocument>(File.ReadAllBytes(_path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Property order here fixes the key order in the written file.
    /// </summary>
    private sealed class CacheDocument
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("saveFingerprint")] public string SaveFingerprint { get; set; } = "";
        [JsonPropertyName("scopeGeneration")] public string ScopeGeneration { get; set; } = "";
        [JsonPropertyName("revision")] public string Revision { get; set; } = "";
        [JsonPropertyName("capturedAt")] public string CapturedAt { get; set; } = "";
        [JsonPropertyName("dispatches")] public List<BridgeAdvisorDispatchRecord> Dispatches { get; set; } = [];
    }
}
