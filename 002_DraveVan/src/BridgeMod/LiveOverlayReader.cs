/*
 * Reads a size-capped overlay file when the refresh gate says it is due, parses it, and admits the
 * document only if the generation, session, observation-time and replay checks pass. Admit keeps
 * replay state for each session: the current tile instance, its load epoch, the last sequence, and
 * a short list of recently accepted instance:epoch pairs. TryGetCurrent then serves the last
 * admitted document while it is recent and still matches the expected generation and session.
 */
using System.Diagnostics.CodeAnalysis;

namespace DraveVan.BridgeMod;

/// <summary>Reads a bounded local overlay file when due and admits it against generation, session, age and replay checks.</summary>
internal sealed class LiveOverlayReader
{
    /// <summary>
    /// With now = T, observedAt is admitted only from T − 90 s to T + 10 s; retention is timed from
    /// the acceptance time instead.
    /// </summary>
    internal static readonly TimeSpan AdmissionMaxAge = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan AdmissionMaxFutureSkew = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan RetentionMaxAge = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Up to 8 instance:epoch pairs are remembered, and the oldest is dropped first.
    /// </summary>
    internal const int ReplayLruCapacity = 8;
    private const long MaxOverlayBytes = LiveOverlayDocument.MaxSerializedBytes;
    private readonly string _path;
    private readonly Func<string> _expectedGeneration;
    private readonly Func<string> _expectedSession;
    private readonly Func<string, LocalFileSignature> _signatureReader;
    private readonly Func<string, byte[]> _readBytes;
    private readonly LocalFileRefreshGate _gate;
    private readonly LinkedList<string> _acceptedPairs = [];
    private string? _stateSession;
    private string? _currentInstance;
    private int _currentEpoch;
    private long _lastSequence;
    private LiveOverlayDocument? _current;
    private DateTimeOffset _acceptedAt;

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan",
        "live-context-overlay.json");

    internal LiveOverlayReader(
        Func<string> expectedGeneration,
        Func<string> expectedSession,
        string? path = null,
        Func<string, LocalFileSignature>? signatureReader = null,
        Func<string, byte[]>? readBytes = null,
        TimeSpan? forcedRecovery = null)
    {
        _path = path ?? DefaultPath;
        _expectedGeneration = expectedGeneration;
        _expectedSession = expectedSession;
        _signatureReader = signatureReader ?? ReadSignature;
        _readBytes = readBytes ?? File.ReadAllBytes;
        // The forced re-read interval defaults to 15 s; the gate throws for zero or negative
        // values.
        _gate = new LocalFileRefreshGate(forcedRecovery ?? TimeSpan.FromSeconds(15));
    }

    internal LiveOverlayReadResult ReadIfDue(DateTimeOffset now, bool dirty)
    {
        var signature = _signatureReader(_path);
        // The gate decides from the signature alone, so no bytes are read for an unchanged,
        // recently accepted file.
        if (!_gate.ShouldRefresh(signature, now, dirty, out _))
        {
            return new LiveOverlayReadResult(LiveOverlayReadStatus.None, false, null, null);
        }

        // Signature, read and parse rejections leave the gate untouched, so a changed signature
        // keeps triggering reads on later calls.
        if (!signature.Exists || signature.Length <= 0 || signature.Length > MaxOverlayBytes)
        {
            return Reject("signature");
        }

        byte[] bytes;
        try { bytes = _readBytes(_path); }
        catch { return Reject("unreadable"); }

        if (!LiveOverlaySerializer.TryParse(bytes, out var document, out var reason))
        {
            return Reject(reason!);
        }

        var result = Admit(document!, now);
        if (result.Status == LiveOverlayReadStatus.Accepted)
        {
            _gate.Accept(signature, now);
        }
        else
        {
            // Any admission rejection sets the gate's retry flag, so each later call re-reads the
            // file until a document is admitted.
            _gate.RejectTransient();
        }
        return result;
    }

    internal bool TryGetCurrent(DateTimeOffset now, [NotNullWhen(true)] out LiveOverlayDocument? document)
    {
        document = null;
        // A stored document stops being served once either expected value changes, even without a
        // new read.
        if (_current is null ||
            now - _acceptedAt > RetentionMaxAge ||
            _current.PlaythroughGeneration != _expectedGeneration() ||
            _current.RuntimeSession != _expectedSession())
        {
            return false;
        }
        document = _current;
        return true;
    }

    /// <summary>
    /// Clears the document and all replay state, but not the refresh gate.
    /// </summary>
    internal void Invalidate()
    {
        _current = null;
        _stateSession = null;
        _currentInstance = null;
        _currentEpoch = 0;
        _lastSequence = 0;
        _acceptedPairs.Clear();
    }

    private LiveOverlayReadResult Admit(LiveOverlayDocument document, DateTimeOffset now)
    {
        if (document.PlaythroughGeneration != _expectedGeneration())
        {
            return Reject("generationMismatch");
        }
        if (document.RuntimeSession != _expectedSession())
        {
            return Reject("sessionMismatch");
        }
        if (!DateTimeOffset.TryParse(document.ObservedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var observedAt))
        {
            return Reject("observedAt");
        }
        if (observedAt < now - AdmissionMaxAge)
        {
            return Reject("admissionStale");
        }
        if (observedAt > now + AdmissionMaxFutureSkew)
        {
            return Reject("admissionFuture");
        }
        // A rank, when present, must normalize to a label, or the document is rejected.
        if (document.Facts.Rank is not null &&
            RankLabelNormalizer.Normalize(document.Facts.Rank.RankName, document.Facts.Rank.Tier) is null)
        {
            return Reject("rankName");
        }

        // A new runtime session wipes the replay history so that values from the old session
        // cannot block it; this runs even if a later check rejects the document.
        if (!string.Equals(_stateSession, document.RuntimeSession, StringComparison.Ordinal))
        {
            _stateSession = document.RuntimeSession;
            _currentInstance = null;
            _currentEpoch = 0;
            _lastSequence = 0;
            _acceptedPairs.Clear();
        }

        bool isRotation;
        // For the same instance, a lower epoch is a replay, the same epoch needs a strictly higher
        // sequence, and a higher epoch is a rotation with any sequence. For example, at epoch 3
        // with sequence 10, (3,10) is rejected, (3,11) is accepted, and (4,1) is accepted as a
        // rotation.
        if (string.Equals(document.TileInstanceId, _currentInstance, StringComparison.Ordinal))
        {
            if (document.LoadEpoch < _currentEpoch)
            {
                return Reject("epochReplay");
            }
            if (document.LoadEpoch == _currentEpoch)
            {
                if (document.Sequence <= _lastSequence)
                {
                    return Reject("sequenceReplay");
                }
                isRotation = false;
            }
            else
            {
                isRotation = true;
            }
        }
        else
        {
            // Another instance is refused while any pair for it is remembered, so returning to an
            // earlier instance fails until its pairs are evicted.
            if (WasAccepted(document.TileInstanceId, document.LoadEpoch) ||
                IsKnownNonCurrentInstance(document.TileInstanceId))
            {
                return Reject("instanceReplay");
            }
            isRotation = true;
        }

        _currentInstance = document.TileInstanceId;
        _currentEpoch = document.LoadEpoch;
        _lastSequence = document.Sequence;
        Remember(document.TileInstanceId, document.LoadEpoch);
        _current = document;
        _acceptedAt = now;
        return new LiveOverlayReadResult(LiveOverlayReadStatus.Accepted, isRotation, document, null);
    }

    private static LiveOverlayReadResult Reject(string reason) =>
        new(LiveOverlayReadStatus.Rejected, false, null, reason);

    private bool WasAccepted(string instance, int epoch) =>
        _acceptedPairs.Contains(Pair(instance, epoch));

    private bool IsKnownNonCurrentInstance(string instance)
    {
        foreach (var pair in _acceptedPairs)
        {
            // This is a prefix match on the form that Pair builds, and it ignores the epoch.
            if (pair.StartsWith(instance + ":", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private void Remember(string instance, int epoch)
    {
        var pair = Pair(instance, epoch);
        // Removing first moves a repeated pair to the newest end rather than duplicating it.
        _acceptedPairs.Remove(pair);
        _acceptedPairs.AddLast(pair);
        while (_acceptedPairs.Count > ReplayLruCapacity)
        {
            _acceptedPairs.RemoveFirst();
        }
    }

    private static string Pair(string instance, int epoch) => $"{instance}:{epoch}";

    /// <summary>
    /// Any file-system exception yields Missing, which ReadIfDue rejects as "signature" once the
    /// gate allows a read.
    /// </summary>
    private static LocalFileSignature ReadSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks)
                : LocalFileSignature.Missing;
        }
        catch { return LocalFileSignature.Missing; }
    }
}
