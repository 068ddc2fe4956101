using System;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Derives and independently publishes optional live overlay facts at main-thread ownership points.
/// The width-agnostic card still derives from the exact save's last calendar date; only these 5–10
/// optional facts are live/session-scoped, preventing a new unsaved state from publishing a post-date
/// snapshot with an older generation's already-unlocked theme identity.
/// </summary>
internal sealed class LiveOverlayWriter
{
    /// <summary>
    /// Fixed per-user location under the game's LocalLow data folder, where the companion reads the
    /// overlay.
    /// </summary>
    internal static string DefaultPath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "live-context-overlay.json");

    internal static readonly System.TimeSpan SampleInterval = System.TimeSpan.FromSeconds(5);
    /// <summary>
    /// Changes are held for 2.5 s before writing, so a burst of events inside one window produces
    /// one file write.
    /// </summary>
    internal static readonly System.TimeSpan CoalesceWindow = System.TimeSpan.FromSeconds(2.5);
    internal static readonly System.TimeSpan KeepaliveInterval = System.TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions FactsComparisonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly LiveFactObserver _observer;
    private readonly System.Func<string> _runtimeSession;
    private readonly System.Func<string> _playthroughGeneration;
    private readonly string _tileVersion;
    private readonly string _s1ApiVersion;
    private readonly string _path;
    private readonly System.Action<string, byte[]> _writeAtomic;

    /// <summary>
    /// Random per writer instance, letting the reader tell apart two writers that share a session.
    /// </summary>
    private readonly string _tileInstanceId = System.Guid.NewGuid().ToString("N");
    private System.DateTimeOffset _lastSample = System.DateTimeOffset.MinValue;
    private System.DateTimeOffset? _pendingSince;
    private DraveVan.BridgeMod.LiveOverlayFacts _pendingFacts;
    private long _pendingEpoch;
    private System.DateTimeOffset _lastWrite = System.DateTimeOffset.MinValue;
    private string _lastWrittenFactsJson;
    private bool _hasWritten;
    private long _sequence;
    /// <summary>
    /// Sequence numbers are scoped to a (load epoch, session) pair and restart at 1 whenever either
    /// one changes.
    /// </summary>
    private int _sequenceEpoch;
    private string _sequenceSession;
    private DraveVan.BridgeMod.LiveOverlayFacts _lastFacts = new(); // kept for keepalive rewrite
    // The scalar epoch is copied atomically with its two strings. SameGameScene can make a later
    // separately-read epoch appear unchanged even though traversal/guid and/or profile changed.
    private string _lastWrittenSession;
    private string _lastWrittenGeneration;
    private int _lastWrittenEpoch;

    internal LiveOverlayWriter(LiveFactObserver observer, System.Func<string> runtimeSession, System.Func<string> playthroughGeneration,
        string tileVersion, string s1ApiVersion, string path = null, System.Action<string, byte[]> writeAtomic = null)
    {
        _observer = observer;
        _runtimeSession = runtimeSession;
        _playthroughGeneration = playthroughGeneration;
        _tileVersion = tileVersion;
        _s1ApiVersion = s1ApiVersion;
        _path = path ?? DefaultPath;
        _writeAtomic = writeAtomic ?? WriteAtomic;
    }

    internal string TileInstanceId => _tileInstanceId;

    /// <summary>
    /// Call on a main-thread ownership point. Event dirtiness is observable; consumable-count drift across a load
    /// boundary is not an event, so sampling is fixed-cadence and comparison based.
    /// </summary>
    internal void Tick(System.DateTimeOffset now)
    {
        var dirty = _observer.TakeDirty();
        var identityChanged = HasWrittenIdentityChanged();
        if ((dirty || identityChanged) || now - _lastSample >= SampleInterval)
        {
            _lastSample = now;
            Sample(now, identityChanged);
        }

        if (_pendingSince.HasValue && _pendingEpoch != _observer.LoadEpoch)
        {
            _pendingSince = null;
            _pendingFacts = null;
        }

        if (_pendingSince.HasValue && now - _pendingSince.Value >= CoalesceWindow)
            TryWrite(now, _pendingFacts);
        else if (!_pendingSince.HasValue && !identityChanged && _hasWritten && now - _lastWrite >= KeepaliveInterval)
            TryWrite(now, KeepaliveFacts());
    }

    /// <summary>Keepalive rewrites the last known coherent live snapshot.</summary>
    private LiveOverlayFacts KeepaliveFacts() => _lastFacts;

    private void Sample(System.DateTimeOffset now, bool identityChanged = false)
    {
        // The returned epoch is kept with pending facts; pending facts from an older epoch are dropped.
        if (!_observer.TryObserve(out var epoch, out var facts))
            return;

        // Change detection compares JSON with nulls omitted, so a fact moving between null and
        // absent does not count as a change.
        var factsJson = JsonSerializer.Serialize(facts, FactsComparisonOptions);
        var changed = factsJson != _lastWrittenFactsJson;
        if (!identityChanged && !changed && !_pendingSince.HasValue)
            return;

        // If optional facts drift back to the last written state during the
        // coalesce window, there is nothing to publish; keepalive remains the
        // only periodic writer.
        if (!identityChanged && _pendingSince.HasValue && !changed)
        {
            _pendingSince = null;
            _pendingFacts = null;
            return;
        }

        _pendingFacts = facts;
        _pendingEpoch = epoch;
        // The coalesce window starts at the first change and is not extended by later changes, so
        // a steady stream of changes still writes every 2.5 s.
        if (!_pendingSince.HasValue)
            _pendingSince = now;
    }

    private bool HasWrittenIdentityChanged()
    {
        // Before the first write there is no identity to compare, so false is returned.
        if (!_hasWritten)
            return false;
        var session = _runtimeSession();
        var generation = _playthroughGeneration();
        if (string.IsNullOrWhiteSpace(session) || !SaveGenerationIdentity.IsV2Fingerprint(generation))
            return false;
        var epoch = _observer.LoadEpoch;
        // An epoch below 1 is treated as no load yet, and nothing is compared or written.
        if (epoch < 1)
            return false;
        return epoch != _lastWrittenEpoch || !string.Equals(session, _lastWrittenSession, System.StringComparison.Ordinal) ||
               !string.Equals(generation, _lastWrittenGeneration, System.StringComparison.Ordinal);
    }

    private void TryWrite(System.DateTimeOffset now, LiveOverlayFacts facts)
    {
        var session = _runtimeSession();
        var generation = _playthroughGeneration();
        if (string.IsNullOrWhiteSpace(session) || !SaveGenerationIdentity.IsV2Fingerprint(generation))
            return;
        var epoch = _observer.LoadEpoch;
        if (epoch < 1)
            return;
        if (_sequenceEpoch != epoch || !string.Equals(_sequenceSession, session, System.StringComparison.Ordinal))
        {
            _sequence = 0;
            _sequenceEpoch = epoch;
            _sequenceSession = session;
        }

        var document = new LiveOverlayDocument
        {
            PlaythroughGeneration = generation,
            RuntimeSession = session,
            TileInstanceId = _tileInstanceId,
            LoadEpoch = epoch,
            Sequence = _sequence + 1,
            ObservedAt = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            TileVersion = _tileVersion,
            S1ApiVersion = _s1ApiVersion,
            Facts = facts
        };
        // Fallback order: full facts, then rank, days and money only, then empty facts. If even
        // the empty document fails, nothing is written.
        if (!LiveOverlaySerializer.TrySerialize(document, out var bytes, out _))
        {
            // If optional diagnostics make the entire document too large, publishing the core
            // economic facts is clearly more useful than omitting the entire live overlay until reload.
            document.Facts = new LiveOverlayFacts
            {
                Rank = facts.Rank,
                ElapsedDays = facts.ElapsedDays,
                Money = facts.Money
            };
            if (!LiveOverlaySerializer.TrySerialize(document, out bytes, out _))
            {
                document.Facts = new LiveOverlayFacts();
                if (!LiveOverlaySerializer.TrySerialize(document, out bytes, out _))
                    return;
            }
        }

        try
        {
            _writeAtomic(_path, bytes);
        }
        catch
        {
            // The card must never fail because a context enrichment file is temporarily locked.
            return;
        }

        // State advances only after a successful write, so a failed write is retried with the same
        // sequence number on a later tick.
        _sequence++;
        _lastWrite = now;
        _hasWritten = true;
        _lastWrittenSession = session;
        _lastWrittenGeneration = generation;
        _lastWrittenEpoch = epoch;
        _lastFacts = document.Facts;
        // The comparison baseline is the facts actually written, which may be the reduced set, so
        // the next sample will see the trimmed fields as a change.
        _lastWrittenFactsJson = JsonSerializer.Serialize(document.Facts, FactsComparisonOptions);
        _pendingSince = null;
        _pendingFacts = null;
    }

    private static void WriteAtomic(string path, byte[] utf8)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            System.IO.Directory.CreateDirectory(directory);
        // A unique temp name per write, so concurrent writers never share a temp file. The move
        // with overwrite replaces the target in one step, and readers never see a partial file.
        var temp = $"{path}.{System.Guid.NewGuid():N}.tmp";
        try
        {
            System.IO.File.WriteAllBytes(temp, utf8);
            System.IO.File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                if (System.IO.File.Exists(temp))
                    System.IO.File.Delete(temp);
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }
    }
}
