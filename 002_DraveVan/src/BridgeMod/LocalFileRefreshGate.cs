/*
 * Decides when a watched local file should be re-read and tracks which refresh surfaces are
 * pending. LocalFileSignature is the value compared between polls. The gate remembers the last
 * accepted signature and its time, and the hub merges pending surface flags and raises its event
 * only for newly added ones.
 */
namespace DraveVan.BridgeMod;

/// <summary>Existence, length and last-write time of a local file, compared by value.</summary>
internal readonly record struct LocalFileSignature(bool Exists, long Length, long LastWriteUtcTicks)
{
    internal static LocalFileSignature Missing => new(false, 0, 0);
}

/// <summary>Collects pending refresh surfaces and notifies listeners only of newly pending ones.</summary>
internal sealed class LocalRefreshInvalidationHub : ILocalRefreshInvalidationSource
{
    public event Action<LocalRefreshSurface>? Invalidated;

    public LocalRefreshSurface Pending
    {
        get;
        private set;
    }

    public void Invalidate(LocalRefreshSurface surfaces)
    {
        if (surfaces == LocalRefreshSurface.None)
        {
            return;
        }

        // For example, with A pending, Invalidate(A|B) raises the event with B alone and leaves
        // A|B pending; repeating the call raises nothing.
        var newlyPending = surfaces & ~Pending;
        Pending |= surfaces;
        if (newlyPending != LocalRefreshSurface.None)
        {
            Invalidated?.Invoke(newlyPending);
        }
    }

    /// <summary>
    /// Returns true if any of the given flags is pending and clears all of them; Reset clears flags
    /// without reporting.
    /// </summary>
    public bool Take(LocalRefreshSurface surface)
    {
        if ((Pending & surface) == LocalRefreshSurface.None)
        {
            return false;
        }
        Pending &= ~surface;
        return true;
    }

    public void Reset(LocalRefreshSurface surfaces) => Pending &= ~surfaces;
}

/// <summary>Value-only watcher predicate: first observation, dirty, changed equality, and slow safety recovery.</summary>
internal sealed class LocalFileRefreshGate
{
    private readonly TimeSpan _forcedRecoveryInterval;
    private LocalFileSignature _lastAccepted;
    private DateTimeOffset _lastAcceptedAt;
    private bool _hasAccepted;
    private bool _retryTransient;

    public LocalFileRefreshGate(TimeSpan forcedRecoveryInterval)
    {
        if (forcedRecoveryInterval <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(forcedRecoveryInterval)); }
        _forcedRecoveryInterval = forcedRecoveryInterval;
    }

    public bool ShouldRefresh(LocalFileSignature signature, DateTimeOffset now, bool dirty, out LocalRefreshReason reason)
    {
        // The checks run in priority order, so the first-ever call always refreshes, and a pending
        // dirty or retry flag wins over the signature and time checks.
        if (!_hasAccepted)
        {
            reason = LocalRefreshReason.Initial;
            return true;
        }
        if (dirty || _retryTransient)
        {
            reason = LocalRefreshReason.Dirty;
            return true;
        }
        if (!signature.Equals(_lastAccepted))
        {
            reason = LocalRefreshReason.SignatureChanged;
            return true;
        }
        // With the 15 s default, if a file was accepted at T and its signature is unchanged, a
        // call at T + 14 s returns false and one at T + 15 s returns true.
        if (now - _lastAcceptedAt >= _forcedRecoveryInterval)
        {
            reason = LocalRefreshReason.ForcedRecovery;
            return true;
        }
        reason = LocalRefreshReason.Unchanged;
        return false;
    }

    public void Accept(LocalFileSignature signature, DateTimeOffset now)
    {
        _lastAccepted = signature;
        _lastAcceptedAt = now;
        _hasAccepted = true;
        _retryTransient = false;
    }

    public void RejectTransient() => _retryTransient = true;

    public void Reset()
    {
        _lastAccepted = default;
        _lastAcceptedAt = default;
        _hasAccepted = false;
        _retryTransient = false;
    }
}
