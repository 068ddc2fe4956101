/*
 * Turns a live mix source snapshot into deterministic JSON and writes it to one file per save
 * fingerprint. Callers signal changes with NotifyDirty and then call Tick. Tick reads the source,
 * reconstructs the mix graph, skips the write when the bytes match those last written to that
 * path, and otherwise writes through a temp file and a move. Failures keep the dirty flag and set
 * an exponential backoff, during which Tick returns the last failure result without trying again.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Writes the reconstructed discovered-mix graph as JSON to a save-scoped file,
/// skipping unchanged content and retrying failed writes with a bounded backoff.
/// </summary>
internal sealed class LiveMixesWriter
{
    /// <summary>
    /// Limit on paths whose last-written bytes are remembered; older paths are evicted in
    /// first-cached order.
    /// </summary>
    internal const int MaxCachedScopes = 16;
    private readonly ILiveMixSource _source;
    private readonly string _root;
    private readonly Action<string, byte[]> _writeAtomic;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _retryBaseDelay;
    private readonly TimeSpan _retryMaxDelay;
    /// <summary>
    /// Set by NotifyDirty and cleared only after a write succeeds or the content is found
    /// unchanged.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Fingerprint the current backoff belongs to; a different fingerprint passed to Tick resets
    /// it.
    /// </summary>
    private string _retryScope;
    private DateTimeOffset _nextAttemptAt = DateTimeOffset.MinValue;
    private int _failureCount;
    private LiveMixesWriteResult _lastFailureResult = LiveMixesWriteResult.NotDirty;
    private readonly Dictionary<string, byte[]> _lastBytesByPath =
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Insertion order of cached paths, used for eviction; rewriting an already cached path does
    /// not move it to the back.
    /// </summary>
    private readonly Queue<string> _cachedPaths = new Queue<string>();

    internal int CachedScopeCount => _lastBytesByPath.Count;

    public LiveMixesWriter(
        ILiveMixSource source,
        string root = null,
        Action<string, byte[]> writeAtomic = null,
        Func<DateTimeOffset> now = null,
        TimeSpan? retryBaseDelay = null,
        TimeSpan? retryMaxDelay = null)
    {
        _source = source;
        _root = root ?? DefaultRoot;
        _writeAtomic = writeAtomic ?? WriteAtomic;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _retryBaseDelay = retryBaseDelay ?? TimeSpan.FromSeconds(2);
        _retryMaxDelay = retryMaxDelay ?? TimeSpan.FromMinutes(1);
        // Rejects a non-positive base delay or a maximum below the base, which the clamping in
        // RecordFailure relies on.
        if (_retryBaseDelay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(retryBaseDelay));
        if (_retryMaxDelay < _retryBaseDelay)
            throw new ArgumentOutOfRangeException(nameof(retryMaxDelay));
    }

    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");

    public static string BuildScopedPath(string root, string saveFingerprint)
    {
        // The fingerprint becomes the file name, so only values accepted by IsV2Fingerprint reach
        // the path.
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
            throw new ArgumentException("Save fingerprint is not a safe discovered-mix scope.", nameof(saveFingerprint));
        return Path.Combine(root, "my-mixes-live", saveFingerprint + ".json");
    }

    internal void NotifyDirty()
    {
        _dirty = true;
        // A new change is attempted on the next Tick instead of waiting out an earlier failure's
        // backoff.
        ResetRetryState();
    }

    internal LiveMixesWriteResult Tick(string saveFingerprint)
    {
        if (!_dirty)
            return LiveMixesWriteResult.NotDirty;
        var now = _now();
        if (!string.Equals(_retryScope, saveFingerprint, StringComparison.Ordinal))
        {
            _retryScope = saveFingerprint;
            // A newly selected scope is a different write intent; a failure for
            // the previous fingerprint must not delay its first attempt.
            ResetRetryState();
        }
        if (now < _nextAttemptAt)
            return _lastFailureResult;
        // These failures set the backoff too, so an invalid scope or an unavailable source is not
        // retried on every tick.
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
            return RecordFailure(LiveMixesWriteResult.InvalidScope, now);
        if (!_source.TryRead(out var snapshot))
            return RecordFailure(LiveMixesWriteResult.SourceUnavailable, now);
        var path = BuildScopedPath(_root, saveFingerprint);
        var utf8 = Encoding.UTF8.GetBytes(BuildJson(
            MixRecipeGraph.Reconstruct(snapshot.Rows, snapshot.ProductsById)));
        // Comparing against the bytes last written to this path avoids rewriting identical
        // content; this depends on BuildJson giving identical bytes for an identical graph.
        if (_lastBytesByPath.TryGetValue(path, out var previous) &&
            previous.AsSpan().SequenceEqual(utf8))
        {
            _dirty = false;
            ResetRetryState();
            return LiveMixesWriteResult.Unchanged;
        }
        try
        {
            _writeAtomic(path, utf8);
        }
        catch
        {
            // Retain the dirty signal for a bounded retry.
            return RecordFailure(LiveMixesWriteResult.FailedWrite, now);
        }
        // Only a newly cached path can trigger eviction: a 17th distinct path dequeues the oldest
        // of the 16 before being added.
        if (!_lastBytesByPath.ContainsKey(path))
        {
            while (_cachedPaths.Count >= MaxCachedScopes)
            {
                var oldest = _cachedPaths.Dequeue();
                _lastBytesByPath.Remove(oldest);
            }
            _cachedPaths.Enqueue(path);
        }
        _lastBytesByPath[path] = utf8;
        _dirty = false;
        ResetRetryState();
        return LiveMixesWriteResult.Written;
    }

    private LiveMixesWriteResult RecordFailure(
        LiveMixesWriteResult result,
        DateTimeOffset now)
    {
        // The count is capped at 30, and the delay doubles per consecutive failure from the base,
        // clamped to the maximum; with the defaults of 2 s and 1 min, failures 1 to 6 wait 2, 4,
        // 8, 16, 32 and then 60 s instead of 64.
        _failureCount = Math.Min(_failureCount + 1, 30);
        var multiplier = Math.Pow(2, Math.Min(_failureCount - 1, 30));
        var delay = TimeSpan.FromTicks((long)Math.Min(
            _retryMaxDelay.Ticks,
            _retryBaseDelay.Ticks * multiplier));
        _nextAttemptAt = now + delay;
        _lastFailureResult = result;
        return result;
    }

    private void ResetRetryState()
    {
        _failureCount = 0;
        _nextAttemptAt = DateTimeOffset.MinValue;
        _lastFailureResult = LiveMixesWriteResult.NotDirty;
    }

    // Hand-rolled, stable key order -> deterministic bytes can do byte-wise compare
    private static string BuildJson(IReadOnlyList<MixRecipeGraphMix> mixes)
    {
        // Emits each mix with its ingredients and steps as nested objects, adding a comma before
        // every element but the first.
        var sb = new StringBuilder(1024);
        sb.Append("{\"mixes\":[");
        for (int i = 0; i < mixes.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var mix = mixes[i];
            sb.Append('{');
            Field(sb, "name", mix.Name);
            sb.Append(',');
            Field(sb, "productId", mix.ProductId);
            sb.Append(',');
            Field(sb, "gameName", mix.GameName);
            sb.Append(',');
            Field(sb, "base", mix.Base);
            sb.Append(",\"ingredients\":[");
            for (int m = 0; m < mix.Ingredients.Count; m++)
            {
                if (m > 0) sb.Append(',');
                Str(sb, mix.Ingredients[m]);
            }
            sb.Append("],\"steps\":[");
            for (int s = 0; s < mix.Steps.Count; s++)
            {
                if (s > 0) sb.Append(',');
                var step = mix.Steps[s];
                sb.Append('{');
                Field(sb, "ingredientId", step.IngredientId);
                sb.Append(',');
                Field(sb, "outputProductId", step.OutputProductId);
                sb.Append(',');
                // Booleans are written as bare JSON literals, not through Str.
                sb.Append("\"effectsAvailable\":").Append(step.EffectsAvailable ? "true" : "false");
                sb.Append(",\"outputEffects\":[");
                for (int e = 0; e < step.OutputEffects.Count; e++)
                {
                    if (e > 0) sb.Append(',');
                    Str(sb, step.OutputEffects[e]);
                }
                sb.Append("]}");
            }
            sb.Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static void WriteAtomic(string path, byte[] utf8)
    {
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);
        // A unique temporary name beside the target lets the content be written in full before the
        // overwriting move replaces the target.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, utf8);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists; it remains only if writing
            // or moving failed, and is then deleted with errors ignored.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { /* best-effort temp cleanup */ }
        }
    }

    private static void Field(StringBuilder sb, string key, string value)
    {
        Str(sb, key);
        sb.Append(':');
        Str(sb, value);
    }

    private static void Str(StringBuilder sb, string value)
    {
        // Null becomes the JSON literal null; other strings are serialized by System.Text.Json as
        // quoted, escaped JSON strings.
        if (value == null) { sb.Append("null"); return; }
        sb.Append(JsonSerializer.Serialize(value));
    }
}
