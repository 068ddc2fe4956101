/*
 * Keeps one handler subscribed to a manager's mix and product callbacks through caller-supplied
 * add and remove delegates, and tracks every callback it could not remove yet. Arm makes a manager
 * active, detaching the previous one first. Detach clears the active fields before removing
 * callbacks, so any that fail to come off are recorded in a list of pending entries instead of
 * being lost. Every later Detach retries those entries, and Arm reuses a manager's pending entry
 * so callbacks still attached are not added twice. Once Dispose has finished without an exception,
 * further Arm calls do nothing.
 */
namespace DraveVan.PhoneTile;

/// <summary>
/// Imports Live Mix Applier's "currently unsafe, but lifecycle ownership is safe" retry policy: retain already-detached
/// lease evidence, retry before fresh acquisition, quarantine the singleton only after detach failure, and reset
/// quarantine only after successful load/save lifecycle invalidation.
/// </summary>
internal sealed class LiveMixSubscriptionCoordinator<TManager> : System.IDisposable where TManager : class
{
    /// <summary>
    /// Records which of the two callbacks are still attached to one manager; a flag is cleared only
    /// after the matching remove delegate returns without throwing.
    /// </summary>
    private sealed class PendingDetach
    {
        public PendingDetach(TManager manager, bool mixAttached, bool productAttached)
        {
            // The weak reference keeps a retained entry from holding its manager alive; a
            // collected manager is later treated as fully detached.
            Manager = new System.WeakReference<TManager>(manager);
            MixAttached = mixAttached;
            ProductAttached = productAttached;
        }

        public System.WeakReference<TManager> Manager { get; }
        public bool MixAttached { get; set; }
        public bool ProductAttached { get; set; }
        public bool HasAttachedCallbacks => MixAttached || ProductAttached;
    }

    private readonly System.Action<TManager, System.Action> _combineMix;
    private readonly System.Action<TManager, System.Action> _removeMix;
    private readonly System.Action<TManager, System.Action> _combineProduct;
    private readonly System.Action<TManager, System.Action> _removeProduct;
    /// <summary>
    /// The same delegate instance is passed to every add and remove call, so each remove targets
    /// exactly the handler that was added.
    /// </summary>
    private readonly System.Action _ownedHandler;
    private readonly System.Collections.Generic.List<PendingDetach> _pendingDetachManagers = new();
    private TManager _manager;
    private bool _mixAttached;
    private bool _productAttached;
    private bool _disposed;

    public LiveMixSubscriptionCoordinator(
        System.Action<TManager, System.Action> combineMix,
        System.Action<TManager, System.Action> removeMix,
        System.Action<TManager, System.Action> combineProduct,
        System.Action<TManager, System.Action> removeProduct,
        System.Action dirty)
    {
        _combineMix = combineMix ?? throw new System.ArgumentNullException(nameof(combineMix));
        _removeMix = removeMix ?? throw new System.ArgumentNullException(nameof(removeMix));
        _combineProduct = combineProduct ?? throw new System.ArgumentNullException(nameof(combineProduct));
        _removeProduct = removeProduct ?? throw new System.ArgumentNullException(nameof(removeProduct));
        _ownedHandler = dirty ?? throw new System.ArgumentNullException(nameof(dirty));
    }

    public void Arm(TManager manager)
    {
        if (_disposed)
            return;
        if (manager == null)
            throw new System.ArgumentNullException(nameof(manager));
        // Re-arming the active manager only re-adds whichever callback is not flagged as attached,
        // with no detach in between.
        if (ReferenceEquals(_manager, manager))
        {
            EnsureActiveCallbacks(manager);
            return;
        }
        try
        {
            Detach();
        }
        catch
        {
            // Keep this replacement manager fail-closed if the previous detachment is being retained.
        }
        var pending = FindPendingManager(manager);
        if (pending != null)
        {
            // The retry's result is ignored: a callback whose removal fails stays flagged, so the
            // ArmPending call below does not add it a second time.
            RetryPendingDetach(pending);
            ArmPending(manager, pending);
            return;
        }
        ArmFresh(manager);
    }

    internal void Detach()
    {
        var manager = _manager;
        var mixAttached = _mixAttached;
        var productAttached = _productAttached;
        // The fields are cleared before any removal is tried, so a throw below still leaves no
        // active manager and the leftover state lives only in the pending list.
        _manager = null;
        _mixAttached = false;
        _productAttached = false;
        System.Exception firstFailure = null;
        if (manager != null)
        {
            PendingDetach pending = new(manager, mixAttached, productAttached);
            firstFailure = RetryPendingDetach(pending);
            if (pending.HasAttachedCallbacks)
                AddPendingManager(pending);
        }
        // Runs even when the active manager's removal failed, and the first failure from the
        // active manager takes precedence over failures from older entries.
        var pendingFailure = RetryPendingDetaches();
        firstFailure ??= pendingFailure;
        if (firstFailure != null)
            throw firstFailure;
    }

    internal void Reset() => Detach();

    public void Dispose()
    {
        if (_disposed)
            return;
        // If Detach throws, _disposed stays false, so a later Dispose call tries the detach again.
        Detach();
        _disposed = true;
    }

    private void ArmFresh(TManager manager)
    {
        var pending = new PendingDetach(manager, false, false);
        try
        {
            EnsureCallbacks(manager, pending);
        }
        catch
        {
            // Records a callback that was added before the failing one, for example mix attached
            // and product throwing, so it can be removed later.
            if (pending.HasAttachedCallbacks)
                AddPendingManager(pending);
            throw;
        }
        _manager = manager;
        _mixAttached = pending.MixAttached;
        _productAttached = pending.ProductAttached;
    }

    private void ArmPending(TManager manager, PendingDetach pending)
    {
        EnsureCallbacks(manager, pending);
        // The entry leaves the list only after both callbacks are attached; on failure it stays
        // there with its updated flags.
        _pendingDetachManagers.Remove(pending);
        _manager = manager;
        _mixAttached = pending.MixAttached;
        _productAttached = pending.ProductAttached;
    }

    private void EnsureActiveCallbacks(TManager manager)
    {
        var pending = new PendingDetach(manager, _mixAttached, _productAttached);
        try
        {
            EnsureCallbacks(manager, pending);
        }
        finally
        {
            // Written back in finally so a partial success, for example mix added and product
            // throwing, is still recorded.
            _mixAttached = pending.MixAttached;
            _productAttached = pending.ProductAttached;
        }
    }

    private void EnsureCallbacks(TManager manager, PendingDetach state)
    {
        if (!state.MixAttached)
        {
            _combineMix(manager, _ownedHandler);
            state.MixAttached = true;
        }
        if (!state.ProductAttached)
        {
            _combineProduct(manager, _ownedHandler);
            state.ProductAttached = true;
        }
    }

    private System.Exception RetryPendingDetaches()
    {
        System.Exception firstFailure = null;
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (var i = _pendingDetachManagers.Count - 1; i >= 0; i--)
        {
            var pending = _pendingDetachManagers[i];
            var failure = RetryPendingDetach(pending);
            if (failure != null)
            {
                firstFailure ??= failure;
                continue;
            }
            // An entry is dropped only when both flags are clear; an entry with a failing removal
            // is kept for the next Detach.
            if (!pending.HasAttachedCallbacks)
                _pendingDetachManagers.RemoveAt(i);
        }
        return firstFailure;
    }

    private System.Exception RetryPendingDetach(PendingDetach pending)
    {
        if (!pending.Manager.TryGetTarget(out var manager))
        {
            pending.MixAttached = false;
            pending.ProductAttached = false;
            return null;
        }

        System.Exception firstFailure = null;
        // Both removals are attempted even if the first throws; when both fail, the mix exception
        // is the one returned.
        if (pending.MixAttached)
        {
            try
            {
            _removeMix(manager, _ownedHandler);
                pending.MixAttached = false;
            }
            catch (System.Exception exception)
            {
                firstFailure = exception;
            }
        }
        if (pending.ProductAttached)
        {
            try
            {
            _removeProduct(manager, _ownedHandler);
                pending.ProductAttached = false;
            }
            catch (System.Exception exception)
            {
                firstFailure ??= exception;
            }
        }
        return firstFailure;
    }

    private void AddPendingManager(PendingDetach pending)
    {
        var existing = FindPendingManager(pending);
        if (existing == null)
        {
            _pendingDetachManagers.Add(pending);
            return;
        }
        // Merges with the record already kept for the same manager, so one manager never has two
        // entries and a flag set in either record stays set.
        existing.MixAttached |= pending.MixAttached;
        existing.ProductAttached |= pending.ProductAttached;
    }

    /// <summary>
    /// Prunes entries whose manager was collected while it scans; it stops at the first match, so
    /// entries before that index are left unchecked.
    /// </summary>
    private PendingDetach FindPendingManager(TManager manager)
    {
        for (var i = _pendingDetachManagers.Count - 1; i >= 0; i--)
        {
            var pending = _pendingDetachManagers[i];
            if (!pending.Manager.TryGetTarget(out var pendingManager))
            {
                _pendingDetachManagers.RemoveAt(i);
                continue;
            }
            if (ReferenceEquals(pendingManager, manager))
                return pending;
        }
        return null;
    }

    private PendingDetach FindPendingManager(PendingDetach pending)
    {
        // A collected manager has no match and returns null, so AddPendingManager appends its
        // entry, and a later scan removes it.
        if (!pending.Manager.TryGetTarget(out var manager))
            return null;
        return FindPendingManager(manager);
    }
}
