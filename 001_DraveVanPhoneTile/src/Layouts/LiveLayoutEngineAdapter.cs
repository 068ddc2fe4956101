/*
 * Connects the layout UI to the local layout store, the optional cloud sync manager and the live
 * game runtime. Library, Detail and Capture read and write saved layouts. Preflight, Apply and
 * Progress carry a layout onto a property in three steps: Preflight plans the layout, checks it
 * and holds a single pending confirmation. Apply consumes that confirmation, checks it again and
 * starts an apply driver. Progress and the notification methods then tick each driver and move it
 * from the live session table to the stopped-progress table once it stops. Rename and Delete
 * change local-only layouts in the store directly, but for cloud-backed layouts they go through
 * the sync manager first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile.Layouts;

internal sealed class LiveLayoutEngineAdapter : ILayoutEngineAdapter
{
    private readonly LocalLayoutStore _store;
    private readonly ILayoutGameRuntime _runtime;
    private readonly Func<string, LayoutCurrentPropertyCaptureResult> _capture;
    private readonly Func<ReviewedPrimitivePlacementScope, IReadOnlyList<LayoutRuntimeCatalogItem>> _catalog;
    private readonly Func<IReadOnlyList<OwnedProperty>> _ownedProperties;
    private readonly Func<LayoutPrimitiveJob, ILayoutApplyDriver> _driverFactory;
    private readonly Func<string> _syncStatus;
    private readonly LayoutSyncManager? _syncManager;
    private readonly Action<string>? _log;
    private readonly Action? _onSessionStopped;
    /// <summary>
    /// Holds at most one confirmation at a time; Preflight replaces or clears it, and Apply always
    /// clears it, so each confirmation can be used only once.
    /// </summary>
    private PendingConfirmation? _pending;
    /// <summary>
    /// Running apply sessions, keyed by job id; a session stays here until its driver reports that
    /// execution has stopped.
    /// </summary>
    private readonly Dictionary<string, ApplySession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// The final progress of stopped sessions, keyed by job id, so later Progress calls for that
    /// handle return the last state instead of APPLY_NOT_FOUND.
    /// </summary>
    private readonly Dictionary<string, LayoutApplyProgress> _stoppedProgress = new(StringComparer.Ordinal);

    public LiveLayoutEngineAdapter(LocalLayoutStore store, ILayoutGameRuntime runtime,
        Func<string, LayoutCurrentPropertyCaptureResult> capture,
        Func<ReviewedPrimitivePlacementScope, IReadOnlyList<LayoutRuntimeCatalogItem>> catalog,
        Func<IReadOnlyList<OwnedProperty>> ownedProperties, Func<LayoutPrimitiveJob, ILayoutApplyDriver> driverFactory,
        Func<string>? syncStatus = null, LayoutSyncManager? syncManager = null, Action<string>? log = null,
        Action? onSessionStopped = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _ownedProperties = ownedProperties ?? throw new ArgumentNullException(nameof(ownedProperties));
        _driverFactory = driverFactory ?? throw new ArgumentNullException(nameof(driverFactory));
        // Without a sync status provider the library reports "fresh", and Preflight's pairing and
        // reauth checks never match.
        _syncStatus = syncStatus ?? (() => "fresh");
        _syncManager = syncManager;
        _log = log;
        _onSessionStopped = onSessionStopped;
    }

    public LayoutLibrary Library()
    {
        var localRows = _store.List().Select(ToRow).ToArray();
        var communityDocuments = _syncManager?.CommunityLayouts;
        // A null sync manager, a null list and an empty list all give no community rows.
        var communityRows = communityDocuments is { Count: > 0 }
            ? communityDocuments.Select(ToCommunityRow).ToArray()
            : Array.Empty<LayoutRow>();
        return new LayoutLibrary(localRows, communityRows, _syncStatus());
    }

    public IReadOnlyList<OwnedProperty> OwnedProperties() => _ownedProperties();

    public OwnedProperty? InspectTarget(string propertyCode)
    {
        if (string.IsNullOrWhiteSpace(propertyCode)) return null;
        if (SupportFailure() is not null) return null;
        var owned = _ownedProperties().FirstOrDefault(property => string.Equals(property.Code, propertyCode, StringComparison.Ordinal));
        if (owned is null) return null;
        var current = _runtime.InspectProperty(propertyCode);
        return owned with
        {
            IsOwnedHost = _runtime.IsHost && current.Owned,
            IsClear = current.BuildableEnumerationComplete && current.BuildableCount == 0,
        };
    }

    public LayoutDetail Detail(string layoutId)
    {
        var local = _store.Get(layoutId);
        if (local is null)
        {
            // A community layout has no local scope, so only its object count and cost are known;
            // the category counts are zero and the revision is empty.
            var community = _syncManager?.CommunityLayouts.FirstOrDefault(summary =>
                string.Equals(summary.Id, layoutId, StringComparison.Ordinal));
            if (community is not null)
                return new LayoutDetail(0, 0, 0, 0, community.ObjectCount, community.EstCostCents, "");
            throw new ArgumentOutOfRangeException(nameof(layoutId));
        }
        // Summary-only or scope-less local layouts have no targets to count, so only the stored
        // totals are returned.
        if (local.Scope is null || local.SyncState == LayoutSyncState.SummaryOnly)
            return new LayoutDetail(0, 0, 0, 0, local.ObjectCount, local.EstCostCents, local.Revision);
        var targets = local.Scope.Targets;
        // The chem, storage and rack counts are case-insensitive substring matches on the game
        // item id, so one target can be counted in more than one category, and grid targets are
        // counted on their own.
        return new LayoutDetail(
            targets.Count(target => target.PlacementClass == LayoutPlacementClass.Grid),
            targets.Count(target => target.GameItemId.Contains("chem", StringComparison.OrdinalIgnoreCase)),
            targets.Count(target => target.GameItemId.Contains("storage", StringComparison.OrdinalIgnoreCase)),
            targets.Count(target => target.GameItemId.Contains("rack", StringComparison.OrdinalIgnoreCase)),
            local.ObjectCount,
            local.EstCostCents,
            local.Revision);
    }

    public LayoutCaptureResult Capture(string propertyCode)
    {
        // A null property code is passed to the capture function as an empty string, and any
        // failure there is returned as its reason with no row.
        var capture = _capture(propertyCode ?? "");
        if (!capture.Succeeded || capture.Property is null || string.IsNullOrWhiteSpace(capture.TargetPropertyCode))
            return new LayoutCaptureResult(null, capture.Reason, false);

        var adapted = LayoutCapturedScopeAdapter.Create(capture.Property, capture.TargetPropertyCode);
        if (!adapted.Succeeded || adapted.Scope is null)
            return new LayoutCaptureResult(null, adapted.Reason, false);

        // The cost is priced from the runtime's current catalog; a target whose item can't be
        // found adds 0.
        var cost = EstimateCost(adapted.Scope);
        // Each capture is saved as a new document with a fresh "capture-" id and an empty name, so
        // capturing the same property twice makes two layouts.
        var document = new LocalLayoutDocument(
            "capture-" + Guid.NewGuid().ToString("N"), "", capture.TargetPropertyCode,
            adapted.CapturedObjectCount, cost, "hhl-v1", DateTimeOffset.UtcNow, adapted.Scope, capture.Property);
        return new LayoutCaptureResult(ToRow(_store.Save(document)), null, false);
    }

    public LayoutPreflightResult Preflight(string layoutId, string targetPropertyCode)
    {
        // Clearing first means that a failed preflight leaves no stale confirmation for Apply to
        // use.
        _pending = null;
        var document = _store.Get(layoutId);
        if (document is null)
            return FailedPreflight(layoutId, targetPropertyCode, "LAYOUT_NOT_FOUND", "Choose another saved layout.");
        // A layout with no local scope can't be planned; the sync status only decides which
        // message is shown.
        if (document.Scope is null || document.SyncState == LayoutSyncState.SummaryOnly)
        {
            var syncStatus = _syncStatus();
            if (string.Equals(syncStatus, "Unpaired", StringComparison.OrdinalIgnoreCase)) {
                return FailedPreflight(layoutId, targetPropertyCode, "LAYOUT_PAIRING_REQUIRED",
                    "This layout is in your cloud library. Pair the DraveVan app to download it, or choose a layout saved on this PC.");
            }
            if (string.Equals(syncStatus, "ReauthRequired", StringComparison.OrdinalIgnoreCase)) {
                return FailedPreflight(layoutId, targetPropertyCode, "LAYOUT_CLOUD_UNAVAILABLE",
                    "Cloud layouts can't be downloaded into the game right now. Choose a layout saved on this PC.");
            }
            return FailedPreflight(layoutId, targetPropertyCode, "LAYOUT_SYNCING", "Loading this layout…");
        }
        if (string.IsNullOrWhiteSpace(targetPropertyCode))
            return FailedPreflight(layoutId, targetPropertyCode, "TARGET_REQUIRED", "Choose an owned target property.");
        // Runtime support is checked only after the layout and target are known to be valid, so
        // missing-layout and missing-target errors come first.
        var failure = SupportFailure();
        if (failure is not null) return FailedPreflight(layoutId, targetPropertyCode, failure, InstructionFor(failure));

        var jobId = "layout-" + Guid.NewGuid().ToString("N");
        // The stored scope keeps its own property code; only this copy is retargeted, so the plan
        // and content hash refer to the chosen target.
        var scope = document.Scope with { PropertyCode = targetPropertyCode };
        var plan = BuildPlan(jobId, scope);
        if (!plan.Succeeded)
            return FailedPreflight(layoutId, targetPropertyCode, plan.FailureCode ?? "PLAN_FAILED", "This layout cannot be applied in this game version.");
        // The first preflight uses sequence 1; the recheck in Apply reuses the sequence that this
        // snapshot records.
        var request = BuildRequest(scope, plan.Operations, 1);
        var result = LayoutPreflight.Run(_runtime, request);
        if (!result.Succeeded)
        {
            // Only on catalog incompatibility is each distinct item logged, comparing the layout's
            // placement class with the runtime's.
            if (result.FailureCode == "CATALOG_INCOMPATIBLE") LogCatalogResolution(plan.Operations);
            return FailedPreflight(layoutId, targetPropertyCode, result.FailureCode ?? "PREFLIGHT_FAILED", InstructionFor(result.FailureCode));
        }
        var snapshot = result.Snapshot!;
        var receipt = LayoutConfirmationReceipt.Create(snapshot);
        // The token is random; Apply matches on layout id and target only, and the token is just
        // returned to the caller.
        _pending = new PendingConfirmation(layoutId, targetPropertyCode, jobId, scope, plan, snapshot, receipt, Guid.NewGuid().ToString("N"));
        // The remaining balance is balance minus total, for example 50000 − 12000 = 38000 cents;
        // it can be negative if the preflight did not fail for lack of funds.
        return new LayoutPreflightResult(layoutId, targetPropertyCode, _pending.Token, snapshot.ObjectCount, snapshot.TotalCents, snapshot.BalanceCents, snapshot.BalanceCents - snapshot.TotalCents) { Snapshot = snapshot };
    }

    public LayoutApplyHandle Apply(string layoutId, string targetPropertyCode)
    {
        // Taking and clearing the confirmation before any check means that every rejection below
        // needs a new Preflight.
        var pending = _pending;
        _pending = null;
        if (pending is null || !string.Equals(pending.LayoutId, layoutId, StringComparison.Ordinal) ||
            !string.Equals(pending.TargetPropertyCode, targetPropertyCode, StringComparison.Ordinal))
            return RejectApply("CONFIRMATION_STALE", layoutId, targetPropertyCode);

        // Live facts are checked again, and the new snapshot must still match the receipt captured
        // at confirmation time.
        var recheck = PreflightForPending(pending);
        if (!recheck.Succeeded || recheck.Snapshot is null) return RejectApply(recheck.Error ?? "PREFLIGHT_FAILED", layoutId, targetPropertyCode);
        var receipt = pending.Receipt;
        // The per-item prices in cents come from the recheck snapshot; a price that can't be
        // converted becomes 0.
        var expectedCosts = recheck.Snapshot.Items.Select(item => ToCents(item.Price)).ToArray();
        // The debit is the negated total; checked makes an overflowing negation throw instead of
        // wrapping.
        var job = LayoutPrimitiveJob.CreateBound(pending.JobId, checked(-recheck.Snapshot.TotalCents), recheck.Snapshot.BalanceCents,
            recheck.Snapshot.RuntimeTuple, recheck.Snapshot.SaveFingerprint,
            recheck.Snapshot.PropertyCode, recheck.Snapshot.ContentSha256,
            recheck.Snapshot.CatalogRevision, recheck.Snapshot.LayoutRevision,
            receipt.BindingHash, pending.Plan.Operations,
            confirmedPriceCents: expectedCosts);
        var admission = LayoutApplyInvariants.ValidateConfirmed(_runtime, job, receipt.BindingHash);
        if (!admission.Admitted) return RejectApply(admission.FailureCode ?? "ADMISSION_FAILED", layoutId, targetPropertyCode);
        var driver = _driverFactory(job);
        var start = driver.Start(job);
        // The session is stored under the job id before retirement is checked, so
        // RetireStoppedSession can find and remove it.
        _sessions[job.JobId] = new ApplySession(job, driver, start,
            recheck.Snapshot.TotalCents, recheck.Snapshot.BalanceCents - recheck.Snapshot.TotalCents,
            layoutId, targetPropertyCode);
        // If Start already reports that execution has stopped, the session moves straight to the
        // stopped-progress table, and the returned handle still gives its final state.
        RetireStoppedSession(_sessions[job.JobId]);
        return new LayoutApplyHandle(job.JobId, layoutId, targetPropertyCode);
    }

    public LayoutApplyProgress Progress(LayoutApplyHandle? handle)
    {
        // Stopped progress is checked first, because a retired session is no longer in the live
        // table.
        if (handle is not null && _stoppedProgress.TryGetValue(handle.Id, out var stopped)) return stopped;
        if (handle is null || !_sessions.TryGetValue(handle.Id, out var session))
            return new LayoutApplyProgress(handle?.LayoutId ?? "", handle?.TargetPropertyCode ?? "", "recovery_required", 0, 0, 0, 0, "APPLY_NOT_FOUND");
        // Each Progress call advances the driver one tick, so polling is what moves an apply
        // forward.
        session.Result = session.Driver.Tick();
        RetireStoppedSession(session);
        return ToProgress(session);
    }

    public LayoutApplyProgress RetryRecovery(LayoutApplyHandle? handle)
    {
        if (handle is null)
            return new LayoutApplyProgress("", "", "recovery_required", 0, 0, 0, 0, "APPLY_NOT_FOUND");
        // An unknown id falls back to Progress, which returns either the stopped progress or
        // APPLY_NOT_FOUND.
        if (!_sessions.TryGetValue(handle.Id, out var session))
            return Progress(handle);
        session.Result = session.Driver.Tick();
        RetireStoppedSession(session);
        return ToProgress(session);
    }

    /// <summary>
    /// Cloud-backed layouts are renamed through the sync manager and the local
    /// store follows once the rename succeeds. Local-only layouts are renamed
    /// in the store directly.
    /// </summary>
    public void Rename(string layoutId, string name, Action<LayoutLibraryMutationCompletion>? onCompleted = null)
    {
        // A blank name throws before the layout is looked up, so no completion callback runs.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A layout name is required.", nameof(name));
        var document = _store.Get(layoutId);
        if (document is null) {
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.Rejected, "LAYOUT_NOT_FOUND", Deleted: false, AlreadyAbsent: false));
            return;
        }
        // A layout with no backend id lives only on this PC, so the store is renamed at once and
        // the callback runs synchronously.
        if (string.IsNullOrWhiteSpace(document.BackendLayoutId)) {
            _store.Rename(layoutId, name);
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.Ok, null, Deleted: false, AlreadyAbsent: false));
            return;
        }
        if (_syncManager is null) {
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED", Deleted: false, AlreadyAbsent: false));
            return;
        }
        // The local store is renamed only when the sync manager reports Ok, and the caller's
        // callback runs in every outcome.
        _syncManager.RequestRename(layoutId, name, completion => {
            if (completion.Outcome == LayoutSyncOutcome.Ok) _store.Rename(layoutId, name);
            onCompleted?.Invoke(ToMutationCompletion(completion));
        });
    }

    public void Delete(string layoutId, Action<LayoutLibraryMutationCompletion>? onCompleted = null)
    {
        var document = _store.Get(layoutId);
        // A missing layout is reported as already deleted, so deleting twice still completes with
        // Deleted true.
        if (document is null) {
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.NotFound, "LAYOUT_NOT_FOUND", Deleted: true, AlreadyAbsent: true));
            return;
        }
        if (string.IsNullOrWhiteSpace(document.BackendLayoutId)) {
            var deleted = _store.Delete(layoutId);
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, deleted ? LayoutSyncOutcome.Ok : LayoutSyncOutcome.NotFound,
                deleted ? null : "LAYOUT_NOT_FOUND", Deleted: deleted, AlreadyAbsent: !deleted));
            return;
        }
        if (_syncManager is null) {
            onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED", Deleted: false, AlreadyAbsent: false));
            return;
        }
        _syncManager.RequestDelete(layoutId, completion => {
            // The local copy is removed whenever the sync completion says it was deleted, whatever
            // its outcome code.
            if (completion.Deleted) _store.Delete(layoutId);
            onCompleted?.Invoke(ToMutationCompletion(completion));
        });
    }

    /// <summary>True while <paramref name="jobId"/> has an in-memory session.</summary>
    internal bool HasInMemorySession(string jobId) => _sessions.ContainsKey(jobId);

    public void RecheckSessionAdmission()
    {
        // The values are copied because RetireStoppedSession removes entries, and changing a
        // Dictionary during enumeration throws.
        foreach (var session in _sessions.Values.ToArray())
        {
            // A null admission result keeps the session's previous result, so only the retirement
            // check runs.
            var result = session.Driver.CheckAdmission();
            if (result is not null) session.Result = result;
            RetireStoppedSession(session);
        }
    }

    public void NotifySaveComplete()
    {
        foreach (var session in _sessions.Values.ToArray())
        {
            // Every live session is told that the save is done, and any that stop as a result are
            // retired.
            session.Result = session.Driver.NotifySaveComplete();
            RetireStoppedSession(session);
        }
    }

    /// <summary>
    /// Moves a session whose result reports that execution has stopped from the live table to the
    /// stopped table, then fires the stop callback once for that session.
    /// </summary>
    private void RetireStoppedSession(ApplySession session)
    {
        if (!session.Result.ExecutionStopped) return;
        _stoppedProgress[session.Job.JobId] = ToProgress(session);
        _sessions.Remove(session.Job.JobId);
        _onSessionStopped?.Invoke();
    }

    private void LogCatalogResolution(IReadOnlyList<LayoutPrimitiveOperation> operations)
    {
        if (_log is null) return;
        // Each game item id is logged once, using the first operation that refers to it.
        foreach (var operation in operations.GroupBy(operation => operation.GameItemId).Select(group => group.First()))
        {
            string actual;
            try
            {
                // A failing lookup is caught for each item, so one bad item does not stop the
                // other lines from being logged.
                var item = _runtime.FindItem(operation.GameItemId);
                actual = item is null ? "not found" : $"runtime {item.PlacementClass}";
            }
            catch (Exception exception)
            {
                actual = $"lookup failed: {exception.GetType().Name}";
            }
            // A line looks like "[Layouts] catalog check obj1/item: layout Grid, not found".
            _log($"[Layouts] catalog check {operation.LayoutObjectId}/{operation.GameItemId}: layout {operation.PlacementClass}, {actual}");
        }
    }

    /// <summary>
    /// Repeats the preflight with the stored scope, plan and sequence, then requires the receipt to
    /// match the new snapshot.
    /// </summary>
    private LayoutPreflightResult PreflightForPending(PendingConfirmation pending)
    {
        var request = BuildRequest(pending.Scope, pending.Plan.Operations, pending.Snapshot.PreflightSequence);
        var result = LayoutPreflight.Run(_runtime, request);
        if (!result.Succeeded)
            return FailedPreflight(pending.LayoutId, pending.TargetPropertyCode, result.FailureCode ?? "PREFLIGHT_FAILED", InstructionFor(result.FailureCode));
        if (!pending.Receipt.Matches(result.Snapshot))
            return FailedPreflight(pending.LayoutId, pending.TargetPropertyCode, "CONFIRMATION_STALE", InstructionFor("CONFIRMATION_STALE"));
        var snapshot = result.Snapshot!;
        return new LayoutPreflightResult(pending.LayoutId, pending.TargetPropertyCode, pending.Token, snapshot.ObjectCount, snapshot.TotalCents, snapshot.BalanceCents, snapshot.BalanceCents - snapshot.TotalCents) { Snapshot = snapshot };
    }

    /// <summary>
    /// The catalog function gets the scope, so it can supply only the items this layout needs
    /// before planning.
    /// </summary>
    private LayoutPlacementPlan BuildPlan(string jobId, ReviewedPrimitivePlacementScope scope)
        => LayoutPlacementPlanner.Plan(jobId, _catalog(scope), scope);

    private LayoutPreflightRequest BuildRequest(ReviewedPrimitivePlacementScope scope,
        IReadOnlyList<LayoutPrimitiveOperation> operations, long sequence)
    {
        // Copies each primitive operation into a planned operation, including its parent, host
        // tile and footprint links, so preflight checks the same placements the driver will make.
        var planned = operations.Select(operation => new LayoutPlannedOperation(
            operation.OperationGuid, operation.LayoutObjectId, operation.GameItemId, operation.PlacementClass,
            operation.GridOrSurfaceId, operation.NativeX, operation.NativeY, operation.NativeRotation)
        { RequiredConfiguration = operation.RequiredConfiguration,
            ParentOperationGuid = operation.ParentOperationGuid,
            HostTileOwnerGuid = operation.HostTileOwnerGuid,
            ProceduralFootprint = operation.ProceduralFootprint }).ToArray();
        // The runtime tuple and save fingerprint are read live on every call, so a game change
        // between Preflight and Apply shows up in the recheck.
        return new LayoutPreflightRequest(_runtime.RuntimeTuple, _runtime.SaveFingerprint, scope.PropertyCode,
            "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9",
            "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90",
            LayoutContentHash.Compute(scope), planned, sequence);
    }

    /// <summary>
    /// Sums the runtime price of each target in cents; missing items and prices that can't be
    /// converted add 0.
    /// </summary>
    private long EstimateCost(ReviewedPrimitivePlacementScope scope)
        => scope.Targets.Sum(target =>
        {
            var item = _runtime.FindItem(target.GameItemId);
            return item is null ? 0 : ToCents(item.Price);
        });

    private static LayoutRow ToRow(LocalLayoutDocument document)
    {
        // The property code falls back from the document to its scope and then to the property
        // type; the null-forgiving operator assumes one of them is set.
        var propertyCode = string.IsNullOrWhiteSpace(document.PropertyCode)
            ? document.Scope?.PropertyCode ?? document.PropertyType
            : document.PropertyCode;
        return new LayoutRow(
            document.Id,
            document.Name,
            LayoutSource.Local,
            document.PropertyType + " · " + document.ObjectCount.ToString(CultureInfo.InvariantCulture) + " objects",
            document.EstCostCents,
            document.Revision,
            LayoutPropertyCode.ResolveGameCode(propertyCode!),
            !string.IsNullOrWhiteSpace(document.BackendLayoutId));
    }

    /// <summary>
    /// A community row uses "Community layout" when its name is blank and is always marked as
    /// cloud-backed.
    /// </summary>
    private static LayoutRow ToCommunityRow(LayoutSummary summary) => new(
        summary.Id,
        string.IsNullOrWhiteSpace(summary.Name) ? "Community layout" : summary.Name,
        LayoutSource.Community,
        FormatCommunityProperty(summary.PropertyId) + " · " + summary.ObjectCount.ToString(CultureInfo.InvariantCulture) + " objects",
        summary.EstCostCents,
        summary.CurrentRevisionId,
        LayoutPropertyCode.ResolveGameCode(summary.PropertyId),
        IsCloudBacked: true);

    private static string FormatCommunityProperty(string? propertyId)
    {
        if (string.IsNullOrWhiteSpace(propertyId)) return "Community";
        // Turns a snake_case or dashed slug into readable words with a leading capital.
        var words = propertyId.Replace('_', ' ').Replace('-', ' ');
        // For example, "grow_house" becomes "Grow house"; only the first character is changed.
        return char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>
    /// A failed result has no token and zero amounts; only the error code and instruction carry
    /// information.
    /// </summary>
    private static LayoutPreflightResult FailedPreflight(string layoutId, string target, string error, string instruction)
        => new(layoutId, target, null, 0, 0, 0, 0, error, instruction);

    /// <summary>
    /// Returns null when the runtime is supported, otherwise a failure code; any exception while
    /// reading the runtime counts as RUNTIME_UNAVAILABLE.
    /// </summary>
    private string? SupportFailure()
    {
        try
        {
            var tuple = _runtime.RuntimeTuple;
            if (!LayoutRuntimeObservation.IsComplete(tuple)) return "RUNTIME_UNAVAILABLE";
            // The policy is checked with the same two identifiers that BuildRequest sends, so
            // support and preflight are judged against the same values.
            return LayoutRuntimeSupportPolicy.Reviewed.IsSupported(tuple.GameVersion, "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9", "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90")
                ? null : "UNSUPPORTED_RUNTIME";
        }
        catch { return "RUNTIME_UNAVAILABLE"; }
    }

    /// <summary>
    /// Maps failure codes to messages for the user; any code not listed, including null, gets the
    /// generic re-check message.
    /// </summary>
    private static string InstructionFor(string? failure) => failure switch
    {
        "UNSUPPORTED_RUNTIME" => "Layout apply is not supported on this game version yet. Check for a mod update.",
        "REVISION_MISMATCH" => "Layout data changed. Refresh the layout and check the property again.",
        "PROPERTY_NOT_CLEAR" => "Clear your property in build mode, then re-check.",
        "INSUFFICIENT_BANK_FUNDS" => "You need more money before applying this layout.",
        "PROPERTY_NOT_OWNED" or "HOST_REQUIRED" => "Only the property host can apply a layout.",
        "CELL_INVALID" => "An object can't be placed at its target cell. Re-check.",
        "ROTATION_INVALID" => "An object can't be placed at its target rotation. Re-check.",
        "GRID_INVALID" => "An object targets an invalid grid. Re-check.",
        "DEPENDENT_MOUNT_INVALID" => "A mounted item can't be attached. Re-check.",
        "CATALOG_INCOMPATIBLE" => "Some objects are no longer compatible. Re-check.",
        "DEBIT_SUM_MISMATCH" or "REVALIDATION_BINDING_DRIFT" => "Pricing drifted since confirmation. Re-check.",
        "PRIMITIVE_SCOPE_TOO_LARGE" => "Too many objects (max 256). Re-check.",
        "CONFIRMATION_STALE" => "Live facts changed. Re-check the property and try again.",
        _ => "This layout cannot be applied right now. Re-check the property and try again.",
    };

    /// <summary>
    /// A handle with an empty id marks a rejected apply; the code and instruction explain why.
    /// </summary>
    private LayoutApplyHandle RejectApply(string code, string layoutId, string targetPropertyCode)
    {
        var instruction = InstructionFor(code);
        _log?.Invoke($"[Layouts] Apply rejected: {code} (layout={layoutId}, target={targetPropertyCode})");
        return new LayoutApplyHandle("", layoutId, targetPropertyCode, code, instruction);
    }

    /// <summary>
    /// A price that LayoutPreflight can't convert counts as 0 cents instead of failing.
    /// </summary>
    private static long ToCents(float price) => LayoutPreflight.TryToCents(price, out var cents) ? cents : 0;

    /// <summary>
    /// Marks a layout as already absent only when the backend reported NotFound and the layout was
    /// still treated as deleted.
    /// </summary>
    private static LayoutLibraryMutationCompletion ToMutationCompletion(LayoutMutationCompletion completion) => new(
        completion.LocalId, completion.Outcome, completion.Code,
        Deleted: completion.Deleted,
        LocalOnly: completion.LocalRejected,
        AlreadyAbsent: completion.Outcome == LayoutSyncOutcome.NotFound && completion.Deleted);

    private static LayoutApplyProgress ToProgress(ApplySession session)
    {
        // A paused result shows as "waiting" whatever its state, and states not listed show as
        // "placing".
        var state = session.Result.ExecutionPaused ? "waiting" : session.Result.State switch
        {
            LayoutApplyState.Succeeded => "succeeded",
            LayoutApplyState.RolledBack => "rolled_back",
            LayoutApplyState.RecoveryRequired => "recovery_required",
            LayoutApplyState.Cancelled => "cancelled",
            LayoutApplyState.RollingBack => "rolling_back",
            LayoutApplyState.Saving => "saving",
            _ => "placing",
        };
        // These stop codes are reported as "not_started", since they are treated as stops before
        // any placement began.
        if (session.Result.ExecutionStopped && session.Result.FailureCode is
            "JOURNAL_ACTIVE" or "LOCK_UNAVAILABLE" or "REVALIDATION_FAILED")
            state = "not_started";
        // Placed is what the driver has placed and not yet removed; the total is the job's plan.
        return new LayoutApplyProgress(session.LayoutId, session.TargetPropertyCode, state, session.Driver.Placed,
            session.Job.Operations.Count, session.DebitCents, session.BalanceAfterCents, session.Result.FailureCode)
        { ExecutionStopped = session.Result.ExecutionStopped };
    }

    /// <summary>
    /// The single pending confirmation: the retargeted scope, its plan, the preflight snapshot and
    /// receipt, and the job id reserved for Apply.
    /// </summary>
    private sealed class PendingConfirmation
    {
        public PendingConfirmation(string layoutId, string targetPropertyCode, string jobId,
            ReviewedPrimitivePlacementScope scope, LayoutPlacementPlan plan, LayoutPreflightSnapshot snapshot,
            LayoutConfirmationReceipt receipt, string token)
        {
            LayoutId = layoutId;
            TargetPropertyCode = targetPropertyCode;
            JobId = jobId;
            Scope = scope;
            Plan = plan;
            Snapshot = snapshot;
            Receipt = receipt;
            Token = token;
        }
        public string LayoutId { get; }
        public string TargetPropertyCode { get; }
        public string JobId { get; }
        public ReviewedPrimitivePlacementScope Scope { get; }
        public LayoutPlacementPlan Plan { get; }
        public LayoutPreflightSnapshot Snapshot { get; }
        public LayoutConfirmationReceipt Receipt { get; }
        public string Token { get; }
    }

    /// <summary>
    /// A running or stopped apply; Result is the only mutable part, replaced by Start, Tick,
    /// admission rechecks and save notifications.
    /// </summary>
    private sealed class ApplySession
    {
        public ApplySession(LayoutPrimitiveJob job, ILayoutApplyDriver driver, LayoutApplyExecutionResult result,
            long debitCents, long balanceAfterCents, string layoutId, string targetPropertyCode)
        {
            Job = job;
            Driver = driver;
            Result = result;
            DebitCents = debitCents;
            BalanceAfterCents = balanceAfterCents;
            LayoutId = layoutId;
            TargetPropertyCode = targetPropertyCode;
        }
        public LayoutPrimitiveJob Job { get; }
        public ILayoutApplyDriver Driver { get; }
        public LayoutApplyExecutionResult Result { get; set; }
        public long DebitCents { get; }
        public long BalanceAfterCents { get; }
        public string LayoutId { get; }
        public string TargetPropertyCode { get; }
    }
}
