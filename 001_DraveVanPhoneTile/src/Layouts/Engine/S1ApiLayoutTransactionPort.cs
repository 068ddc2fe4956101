/*
 * Drives one layout job's effects against the game runtime and the apply-journal store: locking,
 * execution admission, journal writes, debit, placement, verification, removal, refund and a
 * terminal receipt. Most operations first re-prove scope, meaning host status, runtime tuple and
 * save fingerprint match the job, then that the stored journal binds both the given job and the
 * active job and passes recovery admission. The active job is set by TryLock or BindRecovery and
 * cleared by Unlock. Balance snapshots taken before debit and refund feed the later Observe calls.
 * Recovery-only ports refuse Revalidate, Debit and Place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed class S1ApiLayoutTransactionPort : ILayoutPrimitiveTransactionPort
{
    private readonly S1ApiLayoutGameRuntime _runtime;
    private readonly LayoutApplyJournalStore _journals;
    private readonly Func<long> _currentLoadGeneration;
    private readonly Func<long> _saveCompleteGeneration;
    /// <summary>
    /// Full path of receipts/primitive-transaction.json under gateRoot, or null when gateRoot is
    /// blank; FlushReceipt throws while this is null.
    /// </summary>
    private readonly string? _receiptPath;
    private readonly Func<string?> _currentSessionId;
    /// <summary>
    /// Set for recovery and receipt ports: Revalidate and Place then return false, Debit throws,
    /// and BindRecovery demands it.
    /// </summary>
    private readonly bool _recoveryOnly;
    /// <summary>
    /// The job that scope checks compare journals against; set by TryLock or BindRecovery, cleared
    /// by Unlock only for the same job id.
    /// </summary>
    private LayoutPrimitiveJob? _activeJob;
    /// <summary>
    /// Balance read just before the debit was created; null when no reviewable debit amount exists
    /// or the balance could not be read.
    /// </summary>
    private long? _debitBalanceBeforeCents;
    /// <summary>
    /// Balance captured once, before the first refund or refund observation, and kept across
    /// retries so every later observation compares with the same starting point.
    /// </summary>
    private long? _refundBalanceBeforeCents;
    /// <summary>
    /// Runtime diagnostics frozen when TryLock succeeded; stamped onto the journal only when Flush
    /// creates it.
    /// </summary>
    private LayoutRuntimeDiagnostics? _jobDiagnostics;
    /// <summary>
    /// Job ids locked through this instance, compared ordinally; the property-wide lock is held
    /// separately in LayoutPropertyLockRegistry.
    /// </summary>
    private readonly HashSet<string> _locks = new(StringComparer.Ordinal);

    public S1ApiLayoutTransactionPort(
        S1ApiLayoutGameRuntime runtime,
        LayoutApplyJournalStore journals,
        Func<long>? currentLoadGeneration = null,
        Func<long>? saveCompleteGeneration = null,
        string? gateRoot = null,
        Func<string?>? currentSessionId = null,
        bool recoveryOnly = false)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _journals = journals ?? throw new ArgumentNullException(nameof(journals));
        _currentLoadGeneration = currentLoadGeneration ?? (() => 0);
        _saveCompleteGeneration = saveCompleteGeneration ?? (() => 0);
        // GetFullPath resolves a relative gateRoot against the working directory once, so the
        // receipt location is fixed at construction.
        _receiptPath = string.IsNullOrWhiteSpace(gateRoot)
            ? null
            : Path.Combine(Path.GetFullPath(gateRoot), "receipts", "primitive-transaction.json");
        _recoveryOnly = recoveryOnly;
        // Without a session source every read of CurrentSessionId yields the same fixed id.
        _currentSessionId = currentSessionId ?? (() => "portable-session");
    }

    /// <summary>
    /// Takes a job through three gates: the frozen runtime tuple must equal the job's, the job id
    /// must not already be locked here, and the registry must grant the property lock. A failed
    /// registry grab removes the local id again so a retry can pass the second gate. Only on
    /// success are the active job and diagnostics replaced and both balance snapshots cleared, so
    /// one job's debit or refund baseline never carries into the next.
    /// </summary>
    public bool TryLock(LayoutPrimitiveJob job)
    {
        LayoutRuntimeDiagnostics diagnostics = _runtime.FreezeRuntimeDiagnostics();
        if (diagnostics.RuntimeTuple != job.RuntimeTuple) { return false; }
        if (!_locks.Add(job.JobId)) { return false; }
        if (!LayoutPropertyLockRegistry.TryAcquire(job.PropertyCode, job.JobId))
        {
            _locks.Remove(job.JobId);
            return false;
        }
        _activeJob = job;
        _jobDiagnostics = diagnostics;
        _debitBalanceBeforeCents = null;
        _refundBalanceBeforeCents = null;
        return true;
    }

    /// <summary>
    /// Calls both releases whether or not TryLock succeeded for this job, but clears the active job
    /// only when the ids match, so unlocking another job leaves the current one active.
    /// </summary>
    public void Unlock(LayoutPrimitiveJob job)
    {
        _locks.Remove(job.JobId);
        LayoutPropertyLockRegistry.Release(job.PropertyCode, job.JobId);
        if (_activeJob is not null && string.Equals(_activeJob.JobId, job.JobId, StringComparison.Ordinal))
        {
            _activeJob = null;
        }
    }

    /// <summary>
    /// Recovery-only ports never report a job as revalidated; otherwise the confirmed-binding check
    /// decides.
    /// </summary>
    public bool Revalidate(LayoutPrimitiveJob job)
    {
        if (_recoveryOnly) { return false; }
        return LayoutApplyInvariants.ValidateConfirmed(
            _runtime, job, job.ConfirmationBinding).Admitted;
    }

    // Execution rechecks scope (host / tuple / save) inside the main
    // thread job: a compiled iteration or simulated phone execution can take
    // longer than the admission TTL while the vanilla game keeps running.
    // Only availability state may weaken this predicate; TTL and risk freshness
    // are deliberately outside it.
    public bool IsExecutionAdmitted(LayoutPrimitiveJob job)
    {
        return CheckExecutionAdmission(job) == LayoutExecutionAdmission.Admitted;
    }

    /// <summary>
    /// Maps to three outcomes: Admitted when live scope matches and the stored journal still binds
    /// the job; Unavailable when evidence is missing or a read failed but nothing contradicts the
    /// job; Rejected when a probe or binding check contradicts it. Example: IsHost throws while
    /// tuple and save match, and the structural journal binds both jobs, giving Unavailable rather
    /// than a cancellation.
    /// </summary>
    public LayoutExecutionAdmission CheckExecutionAdmission(LayoutPrimitiveJob job)
    {
        try
        {
            // Checking full recovery scope first would turn a temporary
            // host/tuple/save observation or journal-read fault into a terminal
            // cancellation. Rejection is accepted only after the immutable job
            // scope has been invalidated.
            if (_activeJob is null)
            {
                return LayoutExecutionAdmission.Rejected;
            }
            LayoutExecutionAdmission scope = ObserveExecutionScope(job);
            if (scope == LayoutExecutionAdmission.Rejected) { return scope; }
            if (scope == LayoutExecutionAdmission.Unavailable)
            {
                // With scope unobservable, the structural journal still has to bind both the
                // passed job and the active job; a mismatch there is treated as proof and rejects.
                LayoutApplyJournal? journal = _journals.ReadStructural(job.JobId);
                return LayoutRecoveryCoordinator.IsBoundTo(job, journal)
                    && LayoutRecoveryCoordinator.IsBoundTo(_activeJob, journal)
                    ? LayoutExecutionAdmission.Unavailable
                    : LayoutExecutionAdmission.Rejected;
            }
            // Scope matched, so the full job check runs; an InvalidDataException from it is
            // classified below, and any other exception falls to Unavailable.
            RequireJobScope(job);
            return LayoutExecutionAdmission.Admitted;
        }
        catch (InvalidDataException error)
        {
            // Scope is observed again after the failure so a definite host, tuple or save
            // contradiction still wins over any read-fault classification.
            LayoutExecutionAdmission scope = ObserveExecutionScope(job);
            if (scope == LayoutExecutionAdmission.Rejected) { return scope; }
            // Read faults among the wrapped causes mean the journal could not be read, not that it
            // disagreed with the job.
            if (HasUnavailableRead(error))
            {
                return LayoutExecutionAdmission.Unavailable;
            }
            // These two admission reasons count as temporary only while scope itself is
            // unobservable; with scope observed as matching they reject.
            if (scope == LayoutExecutionAdmission.Unavailable
                && LayoutAdmissionErrors.Reason(error)
                    is LayoutAdmissionFailure.MissingAuthority
                    or LayoutAdmissionFailure.OutsideTrustedNamespace)
            {
                return LayoutExecutionAdmission.Unavailable;
            }
            return LayoutExecutionAdmission.Rejected;
        }
        catch
        {
            // A transient runtime or read fault is not proof that this job
            // should be rejected.
            return LayoutExecutionAdmission.Unavailable;
        }
    }

    /// <summary>
    /// Probes host, runtime tuple and save fingerprint independently: a probe that throws, an
    /// incomplete tuple or a blank fingerprint only sets the unavailable flag, while a definite
    /// mismatch returns Rejected at once. A later probe can therefore still reject after an earlier
    /// one faulted; for example, IsHost throwing plus a different save fingerprint yields Rejected.
    /// </summary>
    private LayoutExecutionAdmission ObserveExecutionScope(LayoutPrimitiveJob job)
    {
        var unavailable = false;
        try
        {
            if (!_runtime.IsHost)
            {
                return LayoutExecutionAdmission.Rejected;
            }
        }
        catch
        {
            unavailable = true;
        }

        try
        {
            LayoutApplyRuntimeTuple current = _runtime.RuntimeTuple;
            // An incomplete tuple skips both the support-policy test and the equality test.
            if (!LayoutRuntimeObservation.IsComplete(current))
            {
                unavailable = true;
            }
            else
            {
                if (!LayoutRuntimeSupportPolicy.Reviewed.IsSupported(
                        current.GameVersion,
                        job.CatalogRevision,
                        job.LayoutRevision))
                {
                    return LayoutExecutionAdmission.Rejected;
                }
                if (current != job.RuntimeTuple)
                {
                    return LayoutExecutionAdmission.Rejected;
                }
            }
        }
        catch
        {
            unavailable = true;
        }

        try
        {
            string? save = _runtime.SaveFingerprint;
            if (string.IsNullOrWhiteSpace(save))
            {
                unavailable = true;
            }
            else if (!string.Equals(save, job.SaveFingerprint, StringComparison.Ordinal))
            {
                return LayoutExecutionAdmission.Rejected;
            }
        }
        catch
        {
            unavailable = true;
        }

        return unavailable
            ? LayoutExecutionAdmission.Unavailable
            : LayoutExecutionAdmission.Admitted;
    }

    /// <summary>
    /// Decides whether an InvalidDataException came from failing to read rather than from bad
    /// content, looking only at leaf causes. Any UnauthorizedAccessException, or IOException other
    /// than a file or directory miss, counts at once. Misses count only when every leaf is one:
    /// [FileNotFoundException, DirectoryNotFoundException] gives true, [FileNotFoundException,
    /// FormatException] gives false, and a bare InvalidDataException with no inner cause gives
    /// false.
    /// </summary>
    private static bool HasUnavailableRead(Exception error)
    {
        Exception[] leaves = ErrorLeaves(error).ToArray();
        bool ambiguousRead = leaves.Any(leaf => leaf is
            UnauthorizedAccessException
            or IOException and not (FileNotFoundException or DirectoryNotFoundException));
        if (ambiguousRead) { return true; }
        bool hasBoundedMiss = leaves.Any(leaf => leaf is
            FileNotFoundException or DirectoryNotFoundException);
        if (!hasBoundedMiss) { return false; }

        return leaves.All(leaf => leaf is
            IOException or UnauthorizedAccessException);
    }

    /// <summary>
    /// Flattens AggregateException into all its inner exceptions and follows any other exception's
    /// InnerException chain to the deepest one, dropping wrapper types; an InvalidDataException
    /// wrapping an IOException yields just the IOException.
    /// </summary>
    private static IEnumerable<Exception> ErrorLeaves(Exception error)
    {
        if (error is AggregateException aggregate)
        {
            return aggregate.InnerExceptions.SelectMany(ErrorLeaves);
        }
        if (error.InnerException is not null)
        {
            return ErrorLeaves(error.InnerException);
        }
        return new[] { error };
    }

    public bool IsHostForSave => _runtime.IsHost;
    public long CurrentLoadGeneration => _currentLoadGeneration();
    public string? CurrentSessionId => _currentSessionId();
    public long SaveCompleteGeneration => _saveCompleteGeneration();

    /// <summary>
    /// The journal's own runtime scope is checked before the binding, so drift surfaces as a scope
    /// error rather than a binding error.
    /// </summary>
    public LayoutApplyJournal Flush(LayoutApplyJournal journal, string effect)
    {
        RequireRuntimeScope(journal.RuntimeTuple, journal.SaveFingerprint,
            journal.CatalogRevision, journal.LayoutRevision);
        // A caller may never replace an existing recovery boundary with an
        // arbitrary or stale structural copy. Test-only internal entry points
        // must still prove their job before writing the initial boundary.
        if (_activeJob is null || !LayoutRecoveryCoordinator.IsBoundTo(_activeJob, journal))
        {
            throw new InvalidDataException("JOB_BINDING_REJECTED");
        }
        // The first write for a job goes through Create and stamps the diagnostics frozen by
        // TryLock, which stay null when TryLock never succeeded on this port; later writes go
        // through Save unchanged.
        return File.Exists(_journals.JournalPath(journal.JobId))
            ? _journals.Save(journal)
            : _journals.Create(journal with { RuntimeDiagnostics = _jobDiagnostics });
    }

    /// <summary>
    /// Returns a stored journal only if it matches current runtime scope and passes recovery
    /// admission; either failure throws instead of returning null.
    /// </summary>
    public LayoutApplyJournal Load(string jobId)
    {
        LayoutApplyJournal journal = _journals.Load(jobId);
        RequireRuntimeScope(journal.RuntimeTuple, journal.SaveFingerprint,
            journal.CatalogRevision, journal.LayoutRevision);
        if (!_journals.TryAdmitRecovery(journal, out _))
        {
            throw new InvalidDataException("RECOVERY_ADMISSION_REJECTED");
        }
        return journal;
    }

    /// <summary>
    /// Support policy is checked before drift, so an unsupported game version, catalog or layout
    /// revision throws UNSUPPORTED_RUNTIME even when host, tuple and save also differ.
    /// </summary>
    private void RequireRuntimeScope(
        LayoutApplyRuntimeTuple tuple,
        string? save,
        string catalogRevision,
        string layoutRevision)
    {
        if (!LayoutRuntimeSupportPolicy.Reviewed.IsSupported(
                tuple.GameVersion, catalogRevision, layoutRevision))
        {
            throw new InvalidDataException("UNSUPPORTED_RUNTIME");
        }
        // Drift is raised through LayoutAdmissionErrors with RuntimeScopeDrift so
        // CheckExecutionAdmission can read the reason back; the save comparison is ordinal string
        // equality.
        if (!_runtime.IsHost || _runtime.RuntimeTuple != tuple || _runtime.SaveFingerprint != save)
        {
            throw LayoutAdmissionErrors.Create(LayoutAdmissionFailure.RuntimeScopeDrift, "RUNTIME_SCOPE_DRIFT");
        }
    }

    private void RequireActiveScope()
    {
        if (_activeJob is null) { throw new InvalidDataException("ACTIVE_JOB_REQUIRED"); }
        RequireJobScope(_activeJob);
    }

    /// <summary>
    /// Full job proof: live runtime scope, then the stored journal must bind this job, bind the
    /// active job when one is set, and pass recovery admission; those journal failures all throw
    /// JOB_BINDING_REJECTED.
    /// </summary>
    private void RequireJobScope(LayoutPrimitiveJob job)
    {
        RequireRuntimeScope(job.RuntimeTuple, job.SaveFingerprint, job.CatalogRevision, job.LayoutRevision);
        LayoutApplyJournal loaded = _journals.Load(job.JobId);
        if (!LayoutRecoveryCoordinator.IsBoundTo(job, loaded) ||
            (_activeJob is not null && !LayoutRecoveryCoordinator.IsBoundTo(_activeJob, loaded)) ||
            !_journals.TryAdmitRecovery(loaded, out _))
        { throw new InvalidDataException("JOB_BINDING_REJECTED"); }
    }

    /// <summary>
    /// Removal calls may touch only guids listed in the active job's operations, and only on that
    /// job's property.
    /// </summary>
    private void RequireOperationScope(Guid operationGuid, string propertyCode)
    {
        RequireActiveScope();
        if (_activeJob!.PropertyCode != propertyCode ||
            !_activeJob.Operations.Any(o => o.OperationGuid == operationGuid))
        { throw new InvalidDataException("OPERATION_BINDING_REJECTED"); }
    }

    /// <summary>
    /// Scope is proved before the recovery-only check, so a recovery port with a broken binding
    /// reports the binding error first.
    /// </summary>
    public void Debit(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        if (_recoveryOnly)
        {
            throw new InvalidOperationException("RECOVERY_PORT_DEBIT_FORBIDDEN");
        }
        // Without a reviewable debit amount the snapshot is cleared and nothing is charged;
        // ObserveDebit then reports Unknown for this job.
        if (!GateBReviewedPrimitive.TryGetDebitAmountCents(
                job.DebitDeltaCents,
                out long amountCents))
        {
            _debitBalanceBeforeCents = null;
            return;
        }

        // The balance is read before the debit is created so ObserveDebit can compare before and
        // after; a failed read leaves null for the classifier.
        _debitBalanceBeforeCents = ReadExactBalanceCents();
        _runtime.CreateLayoutDebit(job.JobId, amountCents);
    }

    /// <summary>
    /// Makes a job active on a recovery-only port without touching _locks or the property lock
    /// registry. It needs live scope, a stored journal that passes admission and binds the job, and
    /// a fresh Journaled projection of the job with no debit or refund applied that passes
    /// TryValidateLoad; a port built without recoveryOnly throws here.
    /// </summary>
    internal void BindRecovery(LayoutPrimitiveJob job)
    {
        RequireRuntimeScope(
            job.RuntimeTuple, job.SaveFingerprint,
            job.CatalogRevision, job.LayoutRevision);
        LayoutApplyJournal loaded = _journals.Load(job.JobId);
        if (!_journals.TryAdmitRecovery(loaded, out _) ||
            !LayoutRecoveryCoordinator.IsBoundTo(job, loaded))
        {
            throw new InvalidDataException("RECOVERY_ADMISSION_REJECTED");
        }
        if (!_recoveryOnly ||
            !LayoutRecoveryInvariants.TryValidateLoad(
                LayoutPrimitiveJob.ToJournal(
                    job,
                    LayoutApplyState.Journaled,
                    debitApplied: false,
                    refundApplied: false,
                    null,
                    null),
                out _))
        {
            throw new InvalidOperationException("RECOVERY_PORT_SCOPE_INVALID");
        }
        _activeJob = job;
    }

    public bool DebitWasApplied(LayoutPrimitiveJob job) => false;

    /// <summary>
    /// Compares the pre-debit snapshot, the job's delta and a fresh balance read; jobs with no
    /// reviewable amount report Unknown without reading the balance.
    /// </summary>
    public LayoutEffectObservation ObserveDebit(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        if (!GateBReviewedPrimitive.TryGetDebitAmountCents(
                job.DebitDeltaCents,
                out _))
        {
            return LayoutEffectObservation.Unknown;
        }

        return GateBReviewedPrimitive.ClassifyBalanceObservation(
            _debitBalanceBeforeCents,
            job.DebitDeltaCents,
            ReadExactBalanceCents());
    }

    /// <summary>
    /// Scope failures propagate because RequireActiveScope sits outside the try; only a faulting
    /// balance read or a value that cannot be converted exactly to cents becomes null.
    /// </summary>
    public long? ReadExactBalanceCents()
    {
        RequireActiveScope();
        try
        {
            return LayoutPreflight.TryToCents(
                _runtime.OnlineBalance,
                out long balanceCents)
                    ? balanceCents
                    : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Expects the balance to equal StartingBalanceCents plus DebitDeltaCents; for example 10000
    /// and -2500 check for exactly 7500.
    /// </summary>
    public bool VerifyDebit(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        return _runtime.HasOnlineBalanceCents(job.StartingBalanceCents +
            job.DebitDeltaCents);
    }

    /// <summary>
    /// Recovery ports and ports with no active job refuse without throwing; after that the
    /// operation must be in the active job's list, and placement classes other than Grid and
    /// Dependent yield false.
    /// </summary>
    public bool Place(LayoutPrimitiveOperation operation)
    {
        if (_recoveryOnly) { return false; }
        if (_activeJob is null) { return false; }
        RequireActiveScope();
        if (!_activeJob.Operations.Contains(operation))
        {
            throw new InvalidDataException("OPERATION_BINDING_REJECTED");
        }
        Guid? placed = operation.PlacementClass switch
        {
            LayoutPlacementClass.Grid => _runtime.PlaceGridItem(operation, _activeJob.PropertyCode),
            LayoutPlacementClass.Dependent => _runtime.PlaceProceduralGridItem(operation, _activeJob.PropertyCode),
            _ => null
        };
        // Success means the runtime returned the same guid the operation planned; null or any
        // other guid counts as failure.
        return placed == operation.OperationGuid;
    }

    /// <summary>
    /// Readback and persistence verification run the same presence check against the property's
    /// placed guids.
    /// </summary>
    public bool VerifyReadback(LayoutPrimitiveJob job) => AllPlannedPresent(job);

    public bool VerifyPersisted(LayoutPrimitiveJob job) => AllPlannedPresent(job);

    /// <summary>
    /// An unreadable guid list counts as not absent; a job with no operations is absent by
    /// definition of All.
    /// </summary>
    public bool VerifyAbsent(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        if (!_runtime.TryReadPlacedGuids(job.PropertyCode, out var guids)) { return false; }
        var placed = new HashSet<Guid>(guids);
        return job.Operations.All(operation => !placed.Contains(operation.OperationGuid));
    }

    /// <summary>
    /// True only means the save was requested; its completion is not observed here.
    /// </summary>
    public bool RequestSave()
    {
        RequireActiveScope();
        _runtime.RequestSave();
        return true;
    }

    public bool WaitForSaveComplete(TimeSpan timeout)
    {
        // The runtime can request a save, but there is no reviewed blocking
        // barrier for a fully materialized save. Never fabricate success.
        return false;
    }

    public bool Remove(Guid placedGuid, string propertyCode)
    {
        RequireOperationScope(placedGuid, propertyCode);
        if (_recoveryOnly && _activeJob is null) { return false; }
        return _runtime.RemovePlacedGuid(placedGuid, propertyCode);
    }

    /// <summary>
    /// An unreadable placement list gives Unknown; a guid still placed reads as Before the removal,
    /// a missing one as After.
    /// </summary>
    public LayoutEffectObservation ObserveRemoval(Guid placedGuid, string propertyCode)
    {
        RequireOperationScope(placedGuid, propertyCode);
        if (!_runtime.TryReadPlacedGuids(propertyCode, out var placedGuids))
        {
            return LayoutEffectObservation.Unknown;
        }

        var placed = new HashSet<Guid>(placedGuids);
        return placed.Contains(placedGuid)
            ? LayoutEffectObservation.Before
            : LayoutEffectObservation.After;
    }

    /// <summary>
    /// Unlike Debit, refunds are open to recovery-only ports; a job without a reviewable amount
    /// returns false and creates no refund.
    /// </summary>
    public bool Refund(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        if (!GateBReviewedPrimitive.TryGetDebitAmountCents(
                job.DebitDeltaCents,
                out long amountCents))
        {
            return false;
        }

        // Only the first refund attempt records the pre-refund balance, so a retry still compares
        // against the original starting point.
        _refundBalanceBeforeCents ??= ReadExactBalanceCents();
        _runtime.CreateLayoutRefund(job.JobId, amountCents);
        return true;
    }

    public LayoutEffectObservation ObserveRefund(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        // If no refund has run yet the snapshot is taken now, right before the current read, so
        // both values come from back-to-back reads.
        _refundBalanceBeforeCents ??= ReadExactBalanceCents();
        return GateBReviewedPrimitive.ClassifyRefundBalanceObservation(
            _refundBalanceBeforeCents,
            job.DebitDeltaCents,
            ReadExactBalanceCents());
    }

    /// <summary>
    /// True only when the balance equals StartingBalanceCents exactly, the value VerifyDebit adds
    /// the delta to.
    /// </summary>
    public bool VerifyRefund(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        return _runtime.HasOnlineBalanceCents(job.StartingBalanceCents);
    }

    /// <summary>
    /// Checks runtime scope directly instead of calling RequireJobScope, which skips recovery
    /// admission; the receipt is written only for a terminal journal matching the job field by
    /// field.
    /// </summary>
    public void FlushReceipt(LayoutPrimitiveJob job)
    {
        RequireRuntimeScope(job.RuntimeTuple, job.SaveFingerprint, job.CatalogRevision, job.LayoutRevision);
        LayoutApplyJournal loaded = _journals.Load(job.JobId);
        if (_receiptPath is null ||
            !ReceiptMatchesJob(job, loaded))
        {
            throw new InvalidDataException("A terminal job-bound primitive receipt is required.");
        }
        PrimitiveTransactionReceipt.WriteAtomic(_receiptPath, job, loaded);
    }

    private bool AllPlannedPresent(LayoutPrimitiveJob job)
    {
        RequireJobScope(job);
        if (!_runtime.TryReadPlacedGuids(job.PropertyCode, out var guids)) { return false; }
        var placed = new HashSet<Guid>(guids);
        return job.Operations.All(operation => placed.Contains(operation.OperationGuid));
    }

    /// <summary>
    /// Accepts only Succeeded or RolledBack journals whose identity, scope, revision, price and
    /// balance fields equal the job's.
    /// </summary>
    private static bool ReceiptMatchesJob(
        LayoutPrimitiveJob job,
        LayoutApplyJournal journal)
    {
        if ((journal.State != LayoutApplyState.Succeeded &&
             journal.State != LayoutApplyState.RolledBack) ||
            journal.JobId != job.JobId ||
            journal.RuntimeTuple != job.RuntimeTuple ||
            journal.SaveFingerprint != job.SaveFingerprint ||
            journal.PropertyCode != job.PropertyCode ||
            journal.ContentSha256 != job.ContentSha256 ||
            journal.CatalogRevision != job.CatalogRevision ||
            journal.LayoutRevision != job.LayoutRevision ||
            journal.ConfirmationBinding != job.ConfirmationBinding ||
            journal.DebitDeltaCents != job.DebitDeltaCents ||
            journal.StartingBalanceCents != job.StartingBalanceCents ||
            !journal.ConfirmedPriceCents.SequenceEqual(job.ConfirmedPriceCents))
        {
            return false;
        }

        // Terminal states must be consistent: Succeeded without a refund, and RolledBack with a
        // refund and as many removed guids as observed created ones.
        if ((journal.State == LayoutApplyState.Succeeded && journal.RefundApplied) ||
            (journal.State == LayoutApplyState.RolledBack &&
             (!journal.RefundApplied ||
              journal.RemovedCreatedGuids.Count != journal.ObservedCreatedGuids.Count)))
        {
            return false;
        }
        // Operations are compared with a plan rebuilt from the job, and PlannedGuids must list the
        // operation guids in the job's order.
        var plan = LayoutPrimitiveJob.ToJournal(job, LayoutApplyState.Journaled, false, false, null, null);
        return LayoutJournalOperationIdentity.SequenceEqual(journal.Operations, plan.Operations) &&
               journal.PlannedGuids.SequenceEqual(job.Operations.Select(o => o.OperationGuid));
    }
}
