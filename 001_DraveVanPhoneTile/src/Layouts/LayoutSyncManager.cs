/*
 * Synchronizes locally stored layouts with a backend. The public Request methods read the pairing
 * token on the calling thread and hand backend calls to a scheduler, which defaults to Task.Run.
 * Workers write to the store only inside closures queued in _completed, and DrainMainThread runs
 * those closures later on its caller's thread. Pulls page through the owned library, prune local
 * rows that the cloud no longer lists, and refresh a cached community list. Renames and deletes
 * run one at a time through a serial queue and bump a pull generation, so results from an older
 * pull are discarded. _gate guards the queues, the status, the community cache and the generation
 * counter.
 */
using System.Linq;

namespace DraveVan.PhoneTile.Layouts;

/// <summary>
/// Main-thread-oriented orchestrator: reads the paired identity from a
/// LOCAL read-only file snapshot, runs pull/push off-thread, and reconciles
/// results on the next Tick.
/// </summary>
internal sealed class LayoutSyncManager
{
    /// <summary>
    /// A pull that is not forced is dropped if it comes within ten minutes of the last one.
    /// </summary>
    private static readonly TimeSpan AutoPullThrottle = TimeSpan.FromMinutes(10);

    private readonly ILayoutBackend _backend;
    private readonly PhoneBridgeAuthReader _authReader;
    private readonly LocalLayoutStore _store;
    /// <summary>
    /// Takes each unit of worker work and returns its task; the task is checked only for an
    /// immediate fault.
    /// </summary>
    private readonly Func<Func<Task>, Task> _scheduler;
    private readonly Action<string> _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    /// <summary>
    /// Holds closures produced by workers; DrainMainThread applies them in FIFO order.
    /// </summary>
    private readonly Queue<Action> _completed = new();
    /// <summary>
    /// Holds rename and delete work, which RunMutationQueueAsync runs one item at a time.
    /// </summary>
    private readonly Queue<Func<Task>> _mutationQueue = new();
    /// <summary>
    /// Holds the last successful community listing; each new listing replaces it completely.
    /// </summary>
    private readonly List<LayoutSummary> _community = new();
    private string _status = "Idle";
    /// <summary>
    /// MinValue lets the first pull that is not forced pass the throttle.
    /// </summary>
    private DateTimeOffset _lastPullAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Bumped by every pull start and every queued mutation. A pull applies its results only if the
    /// counter still equals the value it started with.
    /// </summary>
    private int _pullGeneration;
    /// <summary>
    /// True while a pump is scheduled or running, so QueueMutation never starts a second one.
    /// </summary>
    private bool _mutationPumpScheduled;
    /// <summary>
    /// Caps paging through the owned library; a pull that reaches the cap is reported as
    /// incomplete.
    /// </summary>
    private const int MaxLibraryPages = 20;

    public LayoutSyncManager(
        ILayoutBackend backend,
        PhoneBridgeAuthReader authReader,
        LocalLayoutStore store,
        Func<Func<Task>, Task>? scheduler = null,
        Action<string>? log = null,
        Func<DateTimeOffset>? now = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _authReader = authReader ?? throw new ArgumentNullException(nameof(authReader));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // An injected scheduler replaces the default thread-pool dispatch.
        _scheduler = scheduler ?? (work => Task.Run(work));
        _log = log ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Status for the reducer. Reader worker state only; never gameplay main-thread state.</summary>
    public string Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Emits a pull (throttled unless forced). Also drains the outbox: any
    /// unsynced local layout is scheduled for push, so reconnect sync needs no
    /// third verb.
    /// </summary>
    public void RequestPull(bool force = false)
    {
        _log("HH-234 sync: pull requested");
        var now = _now();
        // Example: after a pull at 12:00, a request at 12:05 without force is dropped, while one
        // at 12:10 or later goes ahead.
        if (!force && now - _lastPullAt < AutoPullThrottle)
        {
            _log("HH-234 sync: pull throttled (recent)");
            return;
        }

        // When unpaired, only the community list is fetched. The timestamp still advances, so
        // repeated unpaired requests are throttled as well.
        if (!TryReadToken(out var token))
        {
            _lastPullAt = now;
            Schedule(() => PullCommunityAsync(""));
            return;
        }
        _lastPullAt = now;

        SetStatus("Syncing");
        // Outbox pushes are scheduled as independent tasks next to the pull, not through the
        // mutation queue.
        DrainOutbox(token);
        // The generation is taken here, on the requesting thread, so a rename or delete requested
        // afterwards invalidates this pull even before it finishes.
        Schedule(() => PullAsync(token, BeginPullGeneration()));
    }

    public void RequestPush(string localId)
    {
        // Without a token the push is skipped, and TryReadToken has already set the status to
        // Unpaired.
        if (!TryReadToken(out var token))
        {
            return;
        }
        SetStatus("Syncing");
        Schedule(() => PushAsync(token, localId));
    }

    public IReadOnlyList<LayoutSummary> CommunityLayouts
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while workers replace the cache.
                return _community.ToArray();
            }
        }
    }

    public void RequestRename(
        string localId,
        Action<LayoutMutationCompletion>? onCompleted = null)
    {
        // A null name makes RenameAsync resend the stored name.
        RequestRename(localId, null, onCompleted);
    }

    public void RequestRename(
        string localId,
        string? name,
        Action<LayoutMutationCompletion>? onCompleted = null)
    {
        // The rejection goes through the completion queue, so onCompleted is never called
        // synchronously here; it runs from DrainMainThread.
        if (!TryReadToken(out var token))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, _store.Get(localId)?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "UNPAIRED", false, true), onCompleted);
            return;
        }

        var document = _store.Get(localId);
        // A layout with no backend id has no remote copy to rename, so the request is rejected and
        // the status becomes Offline.
        if (document is null || string.IsNullOrWhiteSpace(document.BackendLayoutId))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, document?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "LOCAL_ONLY", false, true), onCompleted, "Offline");
            return;
        }

        SetStatus("Syncing");
        // Invalidates any pull in flight, so its older summary set is not applied after this
        // change.
        InvalidatePullGeneration();
        QueueMutation(() => RenameAsync(token, localId, name, onCompleted));
    }

    public void RequestDelete(
        string localId,
        Action<LayoutMutationCompletion>? onCompleted = null)
    {
        if (!TryReadToken(out var token))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, _store.Get(localId)?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "UNPAIRED", false, true), onCompleted);
            return;
        }

        var document = _store.Get(localId);
        if (document is null || string.IsNullOrWhiteSpace(document.BackendLayoutId))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, document?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "LOCAL_ONLY", false, true), onCompleted, "Offline");
            return;
        }

        SetStatus("Syncing");
        // The same invalidation as for rename: otherwise an older pull could upsert the row again
        // after this delete removes it.
        InvalidatePullGeneration();
        QueueMutation(() => DeleteAsync(token, localId, onCompleted));
    }

    private void DrainOutbox(string token)
    {
        int scheduled = 0;
        // Only unsynced documents that have a materialized scope qualify, and each one is pushed
        // as a separate scheduled task.
        foreach (var document in _store.List())
        {
            if (document.SyncState != LayoutSyncState.Unsynced || document.Scope is null)
            {
                // Summaries legitimately carry no scope until materialized.
                continue;
            }
            scheduled++;
            var localId = document.Id;
            Schedule(() => PushAsync(token, localId));
        }
        _log($"HH-234 sync: outbox drain scheduled {scheduled} unsynced push(es)");
    }

    private static LayoutPushRequest BuildPushRequest(LocalLayoutDocument document)
    {
        // The payload is the canonical serialization of the scope, so Scope must be non-null;
        // DrainOutbox and PushAsync both check this before calling.
        var hhl = Engine.HhlV1Canonical.Serialize(Engine.HhlV1Canonical.Create(document.Scope!));
        // When the document's property code is blank, the scope's property code is used instead;
        // the target count always comes from the scope.
        return new LayoutPushRequest(
            document.Name,
            string.IsNullOrWhiteSpace(document.PropertyCode) ? document.Scope!.PropertyCode : document.PropertyCode,
            document.PropertyType,
            document.EstCostCents,
            document.Scope!.Targets.Count,
            hhl);
    }

    /// <summary>
    /// Ensures a layout referenced by a session has a materialized local copy. A
    /// session can carry an OWNED/cloud layout that never synced to this device,
    /// so its scope is absent. Materializing fetches the revision payload.
    /// No-op when the scope is already present.
    /// </summary>
    public void EnsureMaterialized(string layoutId)
    {
        // Returns without scheduling anything for an unpaired session, an unknown layout, an
        // already materialized scope, or a missing revision id.
        if (!TryReadToken(out var token))
        {
            return;
        }
        var document = _store.Get(layoutId);
        if (document is null || document.Scope is not null || string.IsNullOrWhiteSpace(document.RevisionId))
        {
            return;
        }
        SetStatus("Syncing");
        Schedule(() => MaterializeAsync(token, layoutId, document.RevisionId));
    }

    /// <summary>Called from Scheduler.Tick; applies finished worker results safely.</summary>
    public bool DrainMainThread()
    {
        List<Action> completed;
        // The queue is emptied under the lock and the actions run outside it, so workers calling
        // Enqueue are not blocked while the actions execute.
        lock (_gate)
        {
            if (_completed.Count == 0)
            {
                return false;
            }

            completed = new List<Action>(_completed.Count);
            while (_completed.Count > 0)
            {
                completed.Add(_completed.Dequeue());
            }
        }

        foreach (var action in completed)
        {
            // A failing action only sets the status to Offline; the remaining actions in the batch
            // still run.
            try
            {
                action();
            }
            catch
            {
                SetStatus("Offline");
            }
        }
        return true;
    }

    private async Task PullAsync(string token, int generation)
    {
        var summaries = new List<LayoutSummary>();
        var outcome = LayoutSyncOutcome.Ok;
        var complete = false;
        string? cursor = null;
        // Pages until the backend returns no cursor or repeats the previous one. Example: cursors
        // A, B and then B again stop after three pages with complete set. A page that is not Ok
        // stops the loop early and keeps that outcome.
        for (var page = 0; page < MaxLibraryPages; page++)
        {
            var list = await _backend.ListLayoutsAsync(token, cursor, CancellationToken.None).ConfigureAwait(false);
            if (list.Outcome != LayoutSyncOutcome.Ok)
            {
                outcome = list.Outcome;
                break;
            }
            summaries.AddRange(list.Summaries);
            if (string.IsNullOrWhiteSpace(list.NextCursor) || list.NextCursor == cursor)
            {
                complete = true;
                break;
            }
            cursor = list.NextCursor;
        }
        // The community list is fetched even when the owned listing failed, and it is applied
        // regardless of that outcome.
        var community = await _backend.ListCommunityAsync(token, null, CancellationToken.None).ConfigureAwait(false);
        Enqueue(() =>
        {
            // If a rename, delete or newer pull started after this pull, both its summaries and
            // its community result are discarded.
            if (!IsCurrentPullGeneration(generation))
            {
                return;
            }
            // Summaries from a partial listing are still upserted, but pruning happens only after
            // a complete listing, so a failed page never deletes local rows.
            foreach (var summary in summaries)
            {
                _store.UpsertSummary(summary);
            }
            if (complete)
            {
                // The cloud summary set is the authority, so a layout
                // deleted on another device disappears from this one too.
                var removed = _store.PruneMissingSummaries(summaries.Select(summary => summary.Id).ToArray());
                _log($"HH-234 sync: pulled {summaries.Count} layout(s); removed {removed} deleted from the cloud");
                _status = "Fresh";
            }
            else
            {
                _log($"HH-234 sync: pull incomplete after {summaries.Count} layout(s) ({outcome})");
                // An incomplete loop with an Ok outcome means the page cap was reached; it is
                // treated as retryable, which maps to Offline.
                _status = StatusFor(outcome == LayoutSyncOutcome.Ok ? LayoutSyncOutcome.Retryable : outcome);
            }
            ApplyCommunityResult(community);
        });
    }

    private async Task PullCommunityAsync(string token)
    {
        var community = await _backend.ListCommunityAsync(token, null, CancellationToken.None).ConfigureAwait(false);
        Enqueue(() => ApplyCommunityResult(community));
    }

    private void ApplyCommunityResult(LayoutListResult community)
    {
        // A failed community fetch leaves the previous cache in place.
        if (community.Outcome != LayoutSyncOutcome.Ok)
        {
            return;
        }
        int count;
        lock (_gate)
        {
            _community.Clear();
            _community.AddRange(community.Summaries);
            count = _community.Count;
        }
        _log($"HH-299 community: {count} layout(s) cached");
    }

    private async Task PushAsync(string token, string localId)
    {
        var document = _store.Get(localId);
        // A document that was removed, or never materialized, by the time the worker runs cannot
        // be pushed.
        if (document?.Scope is null)
        {
            Enqueue(() => { _status = "Offline"; });
            return;
        }

        var result = await _backend.PushLayoutAsync(
            token, BuildPushRequest(document), CancellationToken.None).ConfigureAwait(false);
        Enqueue(() =>
        {
            _log($"HH-234 sync: push {localId} -> {result.Outcome} (layoutId={result.LayoutId ?? "-"})");
        // The store records the backend ids and content hash only when the result carries both a
        // layout id and a revision id.
        if (result.Outcome == LayoutSyncOutcome.Ok && result.LayoutId is not null && result.RevisionId is not null)
            {
                _store.MarkSynced(localId, result.LayoutId, result.RevisionId, result.ContentHash);
                _status = "Fresh";
            }
            else
            {
                _status = StatusFor(result.Outcome);
            }
        });
    }

    private async Task RenameAsync(
        string token,
        string localId,
        string? name,
        Action<LayoutMutationCompletion>? onCompleted)
    {
        // The check repeats here because queued mutations run later, and an earlier delete may
        // already have removed the row.
        var document = _store.Get(localId);
        if (document is null || string.IsNullOrWhiteSpace(document.BackendLayoutId))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, document?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "LOCAL_ONLY", false, true), onCompleted, "Offline");
            return;
        }
        var backendLayoutId = document.BackendLayoutId;
        // A blank name means the current stored name is sent again.
        var renamedName = string.IsNullOrWhiteSpace(name) ? document.Name : name;
        var result = await _backend.RenameLayoutAsync(
            token, backendLayoutId, renamedName, CancellationToken.None).ConfigureAwait(false);
        // On NotFound, the pull runs first, so its prune is queued ahead of the completion; the
        // status is left for that pull to set.
        if (result.Outcome == LayoutSyncOutcome.NotFound)
        {
            await PullAsync(token, BeginPullGeneration()).ConfigureAwait(false);
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, backendLayoutId, result.Outcome, result.Code, false, false), onCompleted);
            return;
        }
        // On other outcomes the completion is queued before any follow-up pull, so the caller sees
        // the result before the refreshed summaries arrive.
        EnqueueMutationCompletion(
            new LayoutMutationCompletion(localId, backendLayoutId, result.Outcome, result.Code, false, false),
            onCompleted,
            result.Outcome == LayoutSyncOutcome.Ok ? "Fresh" : StatusFor(result.Outcome));
        if (result.Outcome == LayoutSyncOutcome.Ok)
        {
            // A successful rename is followed by a pull, so the local summary reflects the cloud
            // state.
            await PullAsync(token, BeginPullGeneration()).ConfigureAwait(false);
        }
    }

    private async Task DeleteAsync(
        string token,
        string localId,
        Action<LayoutMutationCompletion>? onCompleted)
    {
        var document = _store.Get(localId);
        if (document is null || string.IsNullOrWhiteSpace(document.BackendLayoutId))
        {
            EnqueueMutationCompletion(new LayoutMutationCompletion(
                localId, document?.BackendLayoutId, LayoutSyncOutcome.Rejected,
                "LOCAL_ONLY", false, true), onCompleted, "Offline");
            return;
        }
        var backendLayoutId = document.BackendLayoutId;
        var result = await _backend.DeleteLayoutAsync(
            token, backendLayoutId, CancellationToken.None).ConfigureAwait(false);
        // Drop the local row as soon as the backend confirms the
        // delete (or no longer knows the layout), before the follow-up pull.
        var removeLocal = (result.Outcome == LayoutSyncOutcome.Ok && result.Deleted)
                          || result.Outcome == LayoutSyncOutcome.NotFound;
        // The completion is queued ahead of the local delete, so onCompleted runs while the row is
        // still in the store.
        EnqueueMutationCompletion(
            new LayoutMutationCompletion(localId, backendLayoutId, result.Outcome, result.Code, removeLocal, false),
            onCompleted,
            removeLocal ? "Fresh" : StatusFor(result.Outcome));
        if (removeLocal)
        {
            Enqueue(() => _store.Delete(localId));
        }
        // A pull follows a confirmed delete, a NotFound, or an Ok reply with Deleted false; any
        // other outcome skips it.
        if (removeLocal || result.Outcome == LayoutSyncOutcome.Ok)
        {
            await PullAsync(token, BeginPullGeneration()).ConfigureAwait(false);
        }
    }

    private async Task MaterializeAsync(string token, string localId, string revisionId)
    {
        // The fetch runs on the worker, and every store change happens in the queued closure.
        var result = await _backend.FetchRevisionAsync(token, revisionId, CancellationToken.None).ConfigureAwait(false);
        Enqueue(() =>
        {
            _log($"HH-234 sync: fetch {localId} -> {result.Outcome}");
            if (result.Outcome == LayoutSyncOutcome.Ok && result.HhlPayloadJson is not null)
            {
                // Scope materialization is keyed by the BACKEND identity so the
                // same cloud layout updates the existing cache row.
                var backendId = _store.Get(localId)?.BackendLayoutId ?? localId;
                _store.Materialize(backendId, result.HhlPayloadJson);
                _status = "Fresh";
            }
            else if (result.Outcome == LayoutSyncOutcome.NotFound)
            {
                // The revision is gone, so the summary row is garbage: purge it
                // instead of leaving a forever-offline ghost.
                _store.DeleteSummary(localId);
                _status = "Fresh";
            }
            else
            {
                _status = StatusFor(result.Outcome);
            }
        });
    }

    private bool TryReadToken(out string token)
    {
        var auth = _authReader.Read();
        // Pairing requires both the paired flag and a token that is not blank.
        if (auth.Paired && !string.IsNullOrWhiteSpace(auth.Token))
        {
            token = auth.Token!;
            return true;
        }
        token = "";
        // The log records only whether a token is present, never its value.
        _log($"HH-234 sync: unpaired (paired={auth.Paired}, hasToken={!string.IsNullOrWhiteSpace(auth.Token)})");
        // Every failed token read sets the status to Unpaired, including reads made by rename and
        // delete requests.
        SetStatus("Unpaired");
        return false;
    }

    private void Schedule(Func<Task> work)
    {
        try
        {
            // The task is checked once, right after scheduling; its later completion is not
            // awaited here.
            var task = _scheduler(work);
            // Scheduling a failed task is a real failure path; make it visible.
            if (task.IsFaulted)
            {
                Enqueue(() => { _status = "Offline"; });
            }
        }
        catch
        {
            // A scheduler that throws synchronously also reports Offline through the main-thread
            // queue.
            Enqueue(() => { _status = "Offline"; });
        }
    }

    private void Enqueue(Action action)
    {
        lock (_gate)
        {
            _completed.Enqueue(action);
        }
    }

    private void QueueMutation(Func<Task> work)
    {
        // The item is enqueued and the pump flag tested under one lock, so concurrent callers
        // start only one pump.
        var startPump = false;
        lock (_gate)
        {
            _mutationQueue.Enqueue(work);
            if (!_mutationPumpScheduled)
            {
                _mutationPumpScheduled = true;
                startPump = true;
            }
        }
        if (startPump)
        {
            Schedule(RunMutationQueueAsync);
        }
    }

    private async Task RunMutationQueueAsync()
    {
        while (true)
        {
            Func<Task> work;
            lock (_gate)
            {
                // Clearing the flag in the same lock as the empty check means a mutation queued
                // after this point starts a new pump.
                if (_mutationQueue.Count == 0)
                {
                    _mutationPumpScheduled = false;
                    break;
                }
                work = _mutationQueue.Dequeue();
            }

            try
            {
                // Awaiting each item serializes renames and deletes, including the pulls they
                // trigger.
                await work().ConfigureAwait(false);
            }
            catch
            {
                // A mutation that throws reports Offline, and the pump moves on to the next item.
                Enqueue(() => { _status = "Offline"; });
            }
        }
    }

    private void EnqueueMutationCompletion(
        LayoutMutationCompletion completion,
        Action<LayoutMutationCompletion>? onCompleted,
        string? status = null)
    {
        Enqueue(() =>
        {
            if (status is not null)
            {
                // A null status leaves the current status unchanged, as in the rename NotFound
                // path.
                _status = status;
            }
            onCompleted?.Invoke(completion);
        });
    }

    private void SetStatus(string status)
    {
        lock (_gate)
        {
            _status = status;
        }
    }

    /// <summary>
    /// Returns the new value; the pull keeps it and compares it later in IsCurrentPullGeneration.
    /// </summary>
    private int BeginPullGeneration()
    {
        lock (_gate)
        {
            return ++_pullGeneration;
        }
    }

    private void InvalidatePullGeneration()
    {
        lock (_gate)
        {
            // Increments the counter without starting a pull, so any pull in flight no longer
            // matches.
            _pullGeneration++;
        }
    }

    private bool IsCurrentPullGeneration(int generation)
    {
        lock (_gate)
        {
            return generation == _pullGeneration;
        }
    }

    /// <summary>
    /// Rejected, NotFound and every other unlisted outcome map to Offline.
    /// </summary>
    private static string StatusFor(LayoutSyncOutcome outcome) => outcome switch
    {
        LayoutSyncOutcome.ReauthRequired => "ReauthRequired",
        LayoutSyncOutcome.Retryable => "Offline",
        LayoutSyncOutcome.Ok => "Fresh",
        _ => "Offline",
    };
}
