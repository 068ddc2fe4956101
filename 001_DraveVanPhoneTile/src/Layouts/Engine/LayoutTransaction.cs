using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>Result of an apply, rollback or recovery pass: the state reached and its failure code.</summary>
public sealed record LayoutApplyExecutionResult(LayoutApplyState State, string FailureCode)
{
    public bool ExecutionStopped { get; init; }
    public bool ExecutionPaused { get; init; }
}

/// <summary>Serialized transaction authority: singleton, conditional journal, Host checks, external locks.</summary>
public interface ILayoutPrimitiveTransactionPort
{
    bool TryLock(LayoutPrimitiveJob job);
    void Unlock(LayoutPrimitiveJob job);
    bool Revalidate(LayoutPrimitiveJob job);
    bool IsHostForSave { get; }
    long CurrentLoadGeneration { get; }
    LayoutApplyJournal Flush(LayoutApplyJournal journal, string effect);

    /// <summary>Reads the currently committed durable history for a Job.</summary>
    LayoutApplyJournal? Load(string jobId);

    /// <summary>Debits exactly the Job's delta. It may throw at any fault point.</summary>
    void Debit(LayoutPrimitiveJob job);

    /// <summary>True only when a confirmed debit may be blindly reversed after an interruption.</summary>
    bool DebitWasApplied(LayoutPrimitiveJob job);

    /// <summary>Resolved, injective debit observation; it must not merely restate durable history.</summary>
    LayoutEffectObservation ObserveDebit(LayoutPrimitiveJob job);

    /// <summary>The exact provider balance, or null when this port cannot prove one.</summary>
    long? ReadExactBalanceCents();
    bool VerifyDebit(LayoutPrimitiveJob job);
    /// <summary>Places one already prepared structural operation. First placement is the only AllowCostFree owner.</summary>
    bool Place(LayoutPrimitiveOperation operation);
    bool VerifyReadback(LayoutPrimitiveJob job);
    bool RequestSave();

    /// <summary>Waits for or observes a Save completion predicate usable while the phone contract is closed.</summary>
    bool WaitForSaveComplete(TimeSpan timeout);

    /// <summary>Evidence read after the reload barrier; it is intentionally separate from completion evidence.</summary>
    bool VerifyPersisted(LayoutPrimitiveJob job);
    bool Remove(Guid placedGuid, string propertyCode);

    /// <summary>Resolved inverse observation. Every uncertain reason must remain an unavailable outcome, never absence.</summary>
    LayoutEffectObservation ObserveRemoval(Guid placedGuid, string propertyCode);
    bool Refund(LayoutPrimitiveJob job);

    /// <summary>Resolved refund observation; a restated transaction record is deliberately not refund evidence.</summary>
    LayoutEffectObservation ObserveRefund(LayoutPrimitiveJob job);

    /// <summary>Must finalize/read the confirmed refund through one stable honest accounting path.</summary>
    bool VerifyRefund(LayoutPrimitiveJob job);
    bool VerifyAbsent(LayoutPrimitiveJob job);
    void FlushReceipt(LayoutPrimitiveJob job);
    /// <summary>
    /// Revalidates the single executor right immediately before each effect boundary. Rejection stops this
    /// step and release of every owned lock; true means only that no known newer owner was observed.
    /// </summary>
    bool IsExecutionAdmitted(LayoutPrimitiveJob job) => true;

    /// <summary>
    /// Immediate executor admission result. A strict live port can distinguish proven old identity from
    /// transient provider failure; test doubles retain the compatible boolean contract by default.
    /// </summary>
    LayoutExecutionAdmission CheckExecutionAdmission(LayoutPrimitiveJob job)
        => IsExecutionAdmitted(job)
            ? LayoutExecutionAdmission.Admitted
            : LayoutExecutionAdmission.Rejected;

    /// <summary>Stable owner of the still-running executor. Same-object reload/mutation callbacks may reuse it.</summary>
    string CurrentSessionId => "portable-session";
}

/// <summary>The only effect-order authority for receipt-gated layout execution.</summary>
public sealed class LayoutApplyCoordinator
{
    internal static readonly TimeSpan SaveCompleteTimeout = TimeSpan.FromSeconds(15);
    private readonly ILayoutPrimitiveTransactionPort _port;
    private readonly ILayoutFaultInjector _faults;
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);

    public LayoutApplyCoordinator(
        ILayoutPrimitiveTransactionPort port,
        ILayoutFaultInjector? faults = null)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _faults = faults ?? new FaultInjector();
    }

    public LayoutApplyExecutionResult Apply(LayoutPrimitiveJob job)
    {
        // A job finished earlier by this coordinator is reported as Succeeded again without
        // touching the port. This memory is per instance only.
        if (_completed.Contains(job.JobId))
            return new LayoutApplyExecutionResult(LayoutApplyState.Succeeded, FailureCode: null);
        try
        {
            // A denied lock reports the durable state of whoever holds the job, not a new failure
            // of this pass.
            if (!_port.TryLock(job))
                return LockDenied(_port, job);
        }
        catch (Exception)
        {
            // A throwing lock attempt cannot prove whether the lock was taken, so recovery is
            // required instead of a retry.
            return new LayoutApplyExecutionResult(
                LayoutApplyState.RecoveryRequired, "LOCK_UNAVAILABLE");
        }
        try
        {
            // Verifier precedes debit; Refund remains reachable from Journaled/Debited settlement even when the
            // composite verifier rejects. The first exception enters the failure-code driven recovery below.
            LayoutVerifier.Require(_port.Revalidate(job), "REVALIDATION_FAILED");
            // The Journaled record is flushed before Debit so that any crash after charging leaves
            // durable history that recovery can refund from.
            LayoutApplyJournal record = _port.Flush(
                LayoutPrimitiveJob.ToJournal(job, LayoutApplyState.Journaled, false, false), "journal.flush");
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterJournal);
            _port.Debit(job);
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterDebitAccepted);
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterDebit);
            LayoutVerifier.Require(_port.VerifyDebit(job), "DEBIT_VERIFY_FAILED");
            long? balance = _port.ReadExactBalanceCents();
            // With a starting balance of 10000 cents and a delta of -2500, only a read of exactly
            // 7500 passes; a null balance from a port that cannot prove one also fails here,
            // before the debit is journaled as Applied.
            LayoutVerifier.Require(
                balance == job.StartingBalanceCents + job.DebitDeltaCents, "DEBIT_BALANCE_UNKNOWN");
            record = Persist(record with
            {
                State = LayoutApplyState.Debited,
                DebitApplied = true,
                DebitOutcome = LayoutDebitOutcome.Applied,
                PostDebitBalanceCents = balance
            }, "debit.journal.flush");
            for (int i = 0; i < job.Operations.Count; i++)
            {
                LayoutPrimitiveOperation operation = job.Operations[i];
                LayoutVerifier.Require(_port.Place(operation), "PLACEMENT_FAILED");
                // First placement is the sole cost-free allowance owner; the journal must remember created guids.
                record = record with
                {
                    State = LayoutApplyState.Placing,
                    ObservedCreatedGuids = record.ObservedCreatedGuids.Concat(new[] { operation.OperationGuid }).ToArray()
                };
                record = Persist(record, operation.LayoutObjectId + ".journal.flush");
                // Index 0 is the parent placement and index 1 the surface; every later index
                // shares the dependent fault point.
                _faults.ThrowIfInjected(i == 0
                    ? LayoutFaultPoint.AfterParentPlacement
                    : i == 1
                        ? LayoutFaultPoint.AfterSurfacePlacement
                        : LayoutFaultPoint.AfterDependentPlacement);
            }
            LayoutVerifier.Require(_port.VerifyReadback(job), "READBACK_VERIFY_FAILED");
            // Persist the readback fact before the post-verification fault so a later recovery retains it.
            record = Persist(record with { State = LayoutApplyState.Verifying }, "verify.journal.flush");
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterVerification);
            LayoutVerifier.Require(_port.IsHostForSave, "HOST_REQUIRED");
            // The load generation is captured before the save request so a reload can later be
            // proven newer than this save.
            long preSaveGeneration = _port.CurrentLoadGeneration;
            LayoutVerifier.Require(_port.RequestSave(), "SAVE_REQUEST_FAILED");
            record = Persist(record with
            {
                State = LayoutApplyState.Saving,
                PreSaveLoadGeneration = preSaveGeneration
            }, "save.journal.flush");
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterSaveRequest);
            LayoutVerifier.Require(_port.WaitForSaveComplete(SaveCompleteTimeout), "SAVE_COMPLETE_TIMEOUT");
            // A successful pass ends in Saving, not Succeeded; success requires the reload
            // overload of CompleteAfterReload.
            return new LayoutApplyExecutionResult(LayoutApplyState.Saving, FailureCode: null);
        }
        catch (FaultInjector.ProcessStopException)
        {
            // A simulated process stop must escape untouched, with no recovery and no unlock, so
            // tests see the state a real crash would leave.
            throw;
        }
        catch (Exception error)
        {
            return RecoverFailure(job, error);
        }
        finally
        {
            // The Controller keeps the lock through admitted post-Save stages. A paused pass has no owner here.
            LayoutApplyState? state = TryLoad(job.JobId)?.State;
            if (state is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack or LayoutApplyState.Cancelled)
                _port.Unlock(job);
        }
    }

    /// <summary>
    /// Reload-barrier observation is the only bridge into persistence. Without one, the job stays in Saving.
    /// </summary>
    public LayoutApplyExecutionResult CompleteAfterReload(LayoutPrimitiveJob job)
        => new LayoutApplyExecutionResult(LayoutApplyState.Saving, "RELOAD_REQUIRED");

    /// <summary>
    /// Consumes exactly one reload observation. Once it is a complete Host observation and all pre-observation
    /// Saving evidence is matched, persisted verification is the required next boundary.
    /// </summary>
    public LayoutApplyExecutionResult CompleteAfterReload(
        LayoutPrimitiveJob job,
        LayoutLoadObservation load)
    {
        // A component-memory result must never succeed when the durable record is uncertain or has moved on.
        LayoutApplyJournal? record;
        try { record = _port.Load(job.JobId); }
        catch { return new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired, "LOAD_UNAVAILABLE"); }
        // Only a durable Saving record may advance; a record already Succeeded, rolled back or
        // missing is reported as it stands, with RecoveryRequired standing in for no record.
        if (record?.State != LayoutApplyState.Saving)
            return new LayoutApplyExecutionResult(record?.State ?? LayoutApplyState.RecoveryRequired, "RELOAD_REQUIRED");
        // A reload counts only if it is a complete Host load from a newer generation than the one
        // recorded before the save, for this same job, save and property. Any mismatch leaves the
        // job in Saving so a later reload can still be consumed.
        if (!load.IsHost || !load.IsComplete || load.Generation <= record.PreSaveLoadGeneration
            || !string.Equals(load.JobId, job.JobId, StringComparison.Ordinal)
            || !string.Equals(load.SaveFingerprint, job.SaveFingerprint, StringComparison.Ordinal)
            || !string.Equals(load.PropertyCode, job.PropertyCode, StringComparison.Ordinal))
            return new LayoutApplyExecutionResult(LayoutApplyState.Saving, "RELOAD_REQUIRED");
        try
        {
            // Persisted verification runs before the receipt and the Succeeded record, so neither
            // is written for an unconfirmed save.
            LayoutVerifier.Require(_port.VerifyPersisted(job), "PERSISTED_VERIFY_FAILED");
            // Receipt is finalized from disk and appended only after persisted verification and before Succeeded.
            _port.FlushReceipt(job);
            LayoutApplyJournal completed = Persist(record with { State = LayoutApplyState.Succeeded },
                "succeeded.journal.flush");
            // The job is remembered as completed only after the Succeeded record is flushed.
            _completed.Add(job.JobId);
            _port.Unlock(job);
            return new LayoutApplyExecutionResult(completed.State, FailureCode: null);
        }
        catch (Exception error)
        {
            LayoutApplyExecutionResult recovered = RecoverFailure(job, error);
            // After a failed persisted check, the lock is released here only for terminal
            // outcomes. A stopped outcome has already unlocked inside RecoverFailure.
            if (recovered.State is LayoutApplyState.RolledBack or LayoutApplyState.Cancelled)
                _port.Unlock(job);
            return recovered;
        }
    }

    /// <summary>All durability writes advance Sequence monotonically; every persisted fact uses the port.</summary>
    private LayoutApplyJournal Persist(LayoutApplyJournal journal, string effect)
        => _port.Flush(journal with { Sequence = checked(journal.Sequence + 1L) }, effect);

    private LayoutApplyJournal? TryLoad(string jobId)
    {
        try { return _port.Load(jobId); }
        catch { return null; }
    }

    private LayoutApplyExecutionResult RecoverFailure(LayoutPrimitiveJob job, Exception error)
    {
        LayoutApplyExecutionResult Stop(string code)
        {
            // Stopping releases every owned lock, and the result is marked as stopped so the
            // caller does not retry automatically.
            _port.Unlock(job);
            return new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired, code)
                { ExecutionStopped = true };
        }
        try
        {
            // Admission is rechecked before any rollback, so a newer executor is not undone by an
            // older one.
            LayoutExecutionAdmission admission = _port.CheckExecutionAdmission(job);
            if (admission == LayoutExecutionAdmission.Rejected)
                return Stop("EXECUTION_ADMISSION_REJECTED");
            // If admission is unavailable or the failed effect's outcome is unknown, rollback
            // could reverse effects that may not have happened, so execution stops instead.
            if (admission == LayoutExecutionAdmission.Unavailable
                || LayoutApplyFrameDriver.IsUnavailableEffect(error))
                return Stop("EXECUTION_OUTCOME_UNCONFIRMED");
            // Rollback works from the durable journal rather than the in-memory record, so it only
            // undoes effects that were persisted.
            return new LayoutRecoveryCoordinator(_port, _faults)
                .Rollback(job, _port.Load(job.JobId), error.Message);
        }
        catch (FaultInjector.ProcessStopException)
        {
            throw;
        }
        catch
        {
            // An exception thrown during recovery itself leaves the outcome unknown, so it is
            // treated the same way as unavailable admission.
            return Stop("EXECUTION_OUTCOME_UNCONFIRMED");
        }
    }

    internal static LayoutApplyExecutionResult LockDenied(
        ILayoutPrimitiveTransactionPort port, LayoutPrimitiveJob job)
    {
        try
        {
            return new LayoutApplyExecutionResult(
                port.Load(job.JobId)?.State ?? LayoutApplyState.RecoveryRequired, "JOURNAL_ACTIVE");
        }
        catch
        {
            // Even when the journal cannot be read, a denied lock is still reported as an active
            // journal that needs recovery.
            return new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired, "JOURNAL_ACTIVE");
        }
    }
}
