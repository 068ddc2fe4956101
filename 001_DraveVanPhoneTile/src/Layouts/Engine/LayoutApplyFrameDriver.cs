/*
 * Runs one layout job as a state machine advanced once per game frame: it locks and revalidates
 * the job, journals it, sends a debit, and waits for the cash change to show on a later frame. It
 * then places operations one per tick, verifies readback, requests a save, and finishes when
 * NotifySaveComplete confirms the same session. A failure after the debit is journaled starts a
 * rollback, which removes created objects newest first, refunds and saves again. Each step flushes
 * the journal through the port with a higher Sequence before moving phase. Admission checks before
 * each step can pause the work or stop it for good, after which public calls return a stopped
 * RecoveryRequired result.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>Runs apply/debit/refund/rollback over enough game frames to observe delayed cash effects.</summary>
public sealed class LayoutApplyFrameDriver
{
    private readonly ILayoutPrimitiveTransactionPort _port;
    private readonly ILayoutFrameClock _clock;
    private readonly ILayoutFaultInjector _faults;
    /// <summary>
    /// Frames a debit or refund may take to settle, not counting frames spent paused; TimedOut
    /// compares against it.
    /// </summary>
    private readonly long _maxSettlementFrames;
    /// <summary>
    /// Longest run of frames admission may stay Unavailable before CheckBeforePhase stops execution
    /// as unconfirmed.
    /// </summary>
    private readonly long _maxAdmissionPauseFrames;
    private readonly Action<string>? _log;
    private LayoutPrimitiveJob? _job;
    /// <summary>
    /// Always the copy returned by the last port flush, so later 'with' updates build on what was
    /// persisted.
    /// </summary>
    private LayoutApplyJournal? _journal;
    /// <summary>
    /// Starts as Idle and never returns to Idle, so one driver instance accepts a single job.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Index of the next operation to place; it advances only after that placement is journaled and
    /// the fault check passes.
    /// </summary>
    private int _placementIndex;
    /// <summary>
    /// Frame on which the debit or refund was sent; settlement is read only on a later frame, and
    /// the timeout counts from here.
    /// </summary>
    private long _effectFrame;
    /// <summary>
    /// Filled with ??= by rollback and fail-closed paths, so the first code is kept; StopExecution
    /// overwrites it.
    /// </summary>
    private string? _failureCode;
    /// <summary>
    /// Set only by StopExecution and never cleared; every public entry point checks it first.
    /// </summary>
    private bool _executionStopped;
    private bool _executionPaused;
    /// <summary>
    /// Holds a save-complete notice that arrived while admission was paused, with the session id
    /// and load generation seen at that moment, so Tick can replay it later.
    /// </summary>
    private bool _saveCompletePending;
    private string? _saveCompleteSessionId;
    private long _saveCompleteLoadGeneration;
    /// <summary>
    /// First frame of the current pause; null while admission is available.
    /// </summary>
    private long? _pausedAtFrame;
    /// <summary>
    /// Paused frames gathered since the last effect was sent, subtracted in TimedOut.
    /// </summary>
    private long _pausedSettlementFrames;

    public LayoutApplyFrameDriver(
        ILayoutPrimitiveTransactionPort port,
        ILayoutFrameClock clock,
        long maxSettlementFrames = 30,
        ILayoutFaultInjector? faults = null,
        Action<string>? log = null,
        long maxAdmissionPauseFrames = 300)
    {
        // Both limits must be positive, or a zero limit would time out or stop on the first check.
        if (maxSettlementFrames <= 0) throw new ArgumentOutOfRangeException(nameof(maxSettlementFrames));
        if (maxAdmissionPauseFrames <= 0) throw new ArgumentOutOfRangeException(nameof(maxAdmissionPauseFrames));
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _maxSettlementFrames = maxSettlementFrames;
        _maxAdmissionPauseFrames = maxAdmissionPauseFrames;
        // Without an injector a default FaultInjector is used, so the fault points are always
        // called.
        _faults = faults ?? new FaultInjector();
        _log = log;
    }

    /// <summary>Objects this job has placed and not removed, as journaled.</summary>
    public int Placed => _journal is null ? 0 : _journal.ObservedCreatedGuids.Count - _journal.RemovedCreatedGuids.Count;

    /// <summary>Logs a fault before recovery.</summary>
    private void LogFault(string phase, Exception error)
        => _log?.Invoke($"[Layouts] apply driver fault at {phase}: {error.GetType().Name}: {error.Message}\n{error.StackTrace}");

    /// <summary>Observes transition admission without visible copy; no effect is sent.</summary>
    public LayoutApplyExecutionResult CheckAdmission()
    {
        if (_executionStopped) return StoppedResult();
        // With no started job, or a journal that is already completed history, no admission query
        // is made.
        if (_job == null || _journal == null || LayoutApplyJournalStore.IsCompletedHistory(_journal))
            return Result();
        // CheckBeforePhase may stop execution or report a pause, and it also updates the pause
        // bookkeeping; null means the current state is returned.
        return CheckBeforePhase() ?? Result();
    }

    public LayoutApplyExecutionResult Start(LayoutPrimitiveJob job)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        if (_executionStopped) return StoppedResult();
        // Any Start that gets past this check leaves the phase non-Idle, whether it succeeds,
        // fails closed or stops.
        if (_phase != Phase.Idle) return Result("DRIVER_ACTIVE");
        try
        {
            if (!_port.TryLock(job))
                return StopExecution(LayoutApplyCoordinator.LockDenied(_port, job).FailureCode!);
        }
        catch (Exception error)
        {
            LogFault("lock", error);
            return StopExecution("LOCK_UNAVAILABLE");
        }

        // Assigned only after the lock is held, so later unlock calls refer to a locked job.
        _job = job;
        try
        {
            if (!_port.Revalidate(job))
            {
                // The job is cleared after unlocking so StopExecution does not unlock it a second
                // time.
                _port.Unlock(job);
                _job = null;
                return StopExecution("REVALIDATION_FAILED");
            }
            // The job is journaled as Journaled before any debit is sent; this flush does not go
            // through Persist, so Sequence is taken as produced by ToJournal.
            _journal = _port.Flush(LayoutPrimitiveJob.ToJournal(job, LayoutApplyState.Journaled, false, false),
                "journal.flush");
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterJournal);
            _port.Debit(job);
            // Recorded after Debit returns, and the pause counter is reset, so the settlement
            // window starts fresh for this effect.
            _effectFrame = _clock.Frame;
            _pausedSettlementFrames = 0;
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterDebitAccepted);
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterDebit);
            _phase = Phase.AwaitDebitSettlement;
            return Result();
        }
        // A process-loss double must not rewrite its durable partial state.
        catch (FaultInjector.ProcessStopException) { throw; }
        catch (Exception error)
        {
            LogFault("start", error);
            // No rollback here: DebitApplied is not yet journaled, so FailClosed records
            // RecoveryRequired, or unlocks the job if the journal flush itself failed.
            return HandleFailure(error, rollback: false);
        }
    }

    public LayoutApplyExecutionResult Tick()
    {
        if (_executionStopped) return StoppedResult();
        // A Tick before Start reports RecoveryRequired but does not stop the driver.
        if (_job == null || _journal == null) return new(LayoutApplyState.RecoveryRequired, "DRIVER_NOT_STARTED");
        if (_phase == Phase.Terminal && LayoutApplyJournalStore.IsCompletedHistory(_journal)) return Result();
        try
        {
            var admission = CheckBeforePhase();
            if (admission != null) return admission;
            // A save-complete notice deferred by a pause is replayed before any phase step runs.
            if (_saveCompletePending) return NotifySaveComplete();
            // Each Tick runs at most one phase step; waiting phases such as AwaitSaveComplete do
            // nothing here.
            return _phase switch
            {
                Phase.AwaitDebitSettlement => ObserveDebit(),
                Phase.PlaceNext => PlaceNext(),
                Phase.VerifyReadback => VerifyReadback(),
                Phase.RequestSave => RequestSave(),
                Phase.RemoveNext => RemoveNext(),
                Phase.BeginRefund => BeginRefund(),
                Phase.AwaitRefundSettlement => ObserveRefund(),
                Phase.RequestRollbackSave => RequestRollbackSave(),
                _ => Result()
            };
        }
        catch (FaultInjector.ProcessStopException) { throw; }
        catch (Exception error)
        {
            LogFault("tick", error);
            // A failure during a tick asks for rollback; BeginRollback still fails closed when no
            // debit was journaled.
            return HandleFailure(error, rollback: true);
        }
    }

    public LayoutApplyExecutionResult NotifySaveComplete()
    {
        if (_executionStopped) return StoppedResult();
        if (_job == null || _journal == null) return new(LayoutApplyState.RecoveryRequired, "DRIVER_NOT_STARTED");
        if (_phase == Phase.Terminal && LayoutApplyJournalStore.IsCompletedHistory(_journal)) return Result();
        try
        {
            // The session and load generation are captured only on the first notice, so a replay
            // from Tick checks the values seen when the save actually completed.
            if (!_saveCompletePending && _phase is Phase.AwaitSaveComplete or Phase.AwaitRollbackSaveComplete)
            {
                _saveCompleteSessionId = _port.CurrentSessionId;
                _saveCompleteLoadGeneration = _port.CurrentLoadGeneration;
                _saveCompletePending = true;
            }

            var admission = CheckBeforePhase();
            // While paused the pending flag stays set, so Tick retries this method once admission
            // returns.
            if (admission != null) return admission;
            _saveCompletePending = false;
            if (_phase == Phase.AwaitSaveComplete)
            {
                // The session that requested the save, the session seen at the notice, and the
                // current session must all match; a reload in between changes the id, and the
                // thrown failure goes to the catch below.
                LayoutVerifier.Require(
                    _journal.SaveRequestSessionId == _saveCompleteSessionId
                        && _saveCompleteSessionId == _port.CurrentSessionId,
                    "SAVE_COMPLETE_SESSION_MISMATCH");
                // SaveCompleted is journaled before VerifyPersisted runs, and Succeeded is written
                // only after that check passes.
                _journal = Persist(_journal with
                {
                    SaveCompleted = true,
                    SaveCompletedSessionId = _saveCompleteSessionId!,
                    SaveCompletedLoadGeneration = _saveCompleteLoadGeneration
                }, "save.complete.journal.flush");
                LayoutVerifier.Require(_port.VerifyPersisted(_job), "PERSISTED_VERIFY_FAILED");
                _journal = Persist(_journal with { State = LayoutApplyState.Succeeded }, "succeeded.journal.flush");
                return FinishTerminal(LayoutApplyState.Succeeded, null);
            }

            if (_phase == Phase.AwaitRollbackSaveComplete)
            {
                LayoutVerifier.Require(
                    _journal.SaveRequestSessionId == _saveCompleteSessionId
                        && _saveCompleteSessionId == _port.CurrentSessionId,
                    "SAVE_COMPLETE_SESSION_MISMATCH");
                _journal = Persist(_journal with
                {
                    SaveCompleted = true,
                    SaveCompletedSessionId = _saveCompleteSessionId!,
                    SaveCompletedLoadGeneration = _saveCompleteLoadGeneration
                }, "rollback.save.complete.journal.flush");
                // The rollback save must leave none of the job's objects present before RolledBack
                // is journaled.
                LayoutVerifier.Require(_port.VerifyAbsent(_job), "ABSENCE_VERIFY_FAILED");
                _journal = Persist(_journal with { State = LayoutApplyState.RolledBack }, "rollback.journal.flush");
                return FinishTerminal(LayoutApplyState.RolledBack, _failureCode);
            }

            // A notice in any other phase changes nothing and is reported with this code.
            return Result("SAVE_COMPLETE_NOT_EXPECTED");
        }
        catch (Exception error)
        {
            LogFault("save-complete", error);
            // Rollback is started only if the forward save failed; a failure while completing the
            // rollback save fails closed instead.
            var stopped = HandleFailure(error, rollback: _phase == Phase.AwaitSaveComplete);
            // A result that was not stopped gets the sanitized exception message as its code, or
            // UNEXPECTED_FAILURE when sanitizing yields null.
            return stopped.ExecutionStopped
                ? stopped
                : stopped with { FailureCode = LayoutFailureCode.Sanitize(error.Message) ?? "UNEXPECTED_FAILURE" };
        }
    }

    private LayoutApplyExecutionResult HandleFailure(Exception error, bool rollback)
    {
        // The raw message is sanitized later by BeginRollback or FailClosed.
        var failureCode = error.Message;
        if (_job != null)
        {
            // If admission is rejected or cannot be read, execution stops without writing any
            // failure into the journal.
            var admission = ObserveAdmission();
            if (admission == LayoutExecutionAdmission.Rejected)
                return StopExecution("EXECUTION_ADMISSION_REJECTED");
            if (admission == LayoutExecutionAdmission.Unavailable)
                return StopExecution("EXECUTION_OUTCOME_UNCONFIRMED");
        }
        // I/O or permission errors anywhere in the exception chain leave the effect's outcome
        // unknown, so execution stops instead of recording a failure.
        if (IsUnavailableEffect(error)) return StopExecution("EXECUTION_OUTCOME_UNCONFIRMED");
        try
        {
            return rollback ? BeginRollback(failureCode) : FailClosed(failureCode);
        }
        // See FaultInjector: it is the only in-process stand-in for destroyed process state.
        catch (FaultInjector.ProcessStopException) { throw; }
        // Do not replace a successful effect with an invented failure state.
        catch (Exception checkpointError)
        {
            LogFault("recovery-checkpoint", checkpointError);
            // When writing the recovery checkpoint itself fails, the admission state is read again
            // to pick the stop code.
            return StopExecution(_job != null && ObserveAdmission() == LayoutExecutionAdmission.Rejected
                ? "EXECUTION_ADMISSION_REJECTED"
                : "RECOVERY_PERSIST_FAILED");
        }
    }

    /// <summary>Only transport/runtime absence is ambiguous; ordinary verifier failures retain their code.</summary>
    internal static bool IsUnavailableEffect(Exception error) =>
        error is System.IO.IOException or UnauthorizedAccessException
        || (error.InnerException != null && IsUnavailableEffect(error.InnerException))
        || (error is AggregateException aggregate && aggregate.InnerExceptions.Any(IsUnavailableEffect));

    /// <summary>
    /// Returns null when the phase may run, a stopped result when admission is rejected or the
    /// pause lasted too long, and a paused result otherwise.
    /// </summary>
    private LayoutApplyExecutionResult? CheckBeforePhase()
    {
        var admission = ObserveAdmission();
        if (admission == LayoutExecutionAdmission.Rejected)
            return StopExecution("EXECUTION_ADMISSION_REJECTED");
        // The pause limit is checked before the new status is applied. Example: paused at frame
        // 100 with a limit of 300, a check at frame 400 stops execution even if admission is
        // available again.
        if (_pausedAtFrame is { } pausedAt && _clock.Frame - pausedAt >= _maxAdmissionPauseFrames)
            return StopExecution("EXECUTION_OUTCOME_UNCONFIRMED");
        _executionPaused = admission == LayoutExecutionAdmission.Unavailable;
        if (_executionPaused)
        {
            // ??= keeps the frame on which the pause began across repeated unavailable checks.
            _pausedAtFrame ??= _clock.Frame;
        }
        else if (_pausedAtFrame is { } recoveredAt)
        {
            // The pause length is credited to settlement. Example: paused at 110 and recovered at
            // 150, so 40 frames are added and TimedOut ignores them.
            _pausedSettlementFrames += Math.Max(0, _clock.Frame - recoveredAt);
            _pausedAtFrame = null;
        }
        // A paused result keeps the journaled state; callers reach here only with a journal set.
        return _executionPaused
            ? new LayoutApplyExecutionResult(_journal!.State, "EXECUTION_ADMISSION_UNAVAILABLE")
                { ExecutionPaused = true }
            : null;
    }

    private LayoutExecutionAdmission ObserveAdmission()
    {
        // Any exception from the port counts as Unavailable.
        try { return _port.CheckExecutionAdmission(_job!); }
        // Missing runtime truth is treated as an unconfirmed outcome, never proof of safety.
        catch { return LayoutExecutionAdmission.Unavailable; }
    }

    /// <summary>
    /// Marks the driver stopped and terminal and releases the lock if a job is held; the given code
    /// replaces any earlier one.
    /// </summary>
    private LayoutApplyExecutionResult StopExecution(string code = "EXECUTION_ADMISSION_REJECTED")
    {
        _executionStopped = true;
        _failureCode = code;
        _phase = Phase.Terminal;
        if (_job != null) _port.Unlock(_job);
        return StoppedResult();
    }

    private LayoutApplyExecutionResult StoppedResult()
        => new(LayoutApplyState.RecoveryRequired, _failureCode) { ExecutionStopped = true };

    /// <summary>
    /// Waits for a later frame, then accepts the debit only when the port reports After and the
    /// balance equals start plus delta. Example: start 10000 and delta -2500 expect 7500. Otherwise
    /// it keeps waiting until the timeout.
    /// </summary>
    private LayoutApplyExecutionResult ObserveDebit()
    {
        if (!HasLaterFrame()) return Result();
        var observed = _port.ObserveDebit(_job!);
        // Unknown fails closed at once, without waiting for the timeout.
        if (observed == LayoutEffectObservation.Unknown) return FailClosed("DEBIT_OUTCOME_UNKNOWN");
        if (observed == LayoutEffectObservation.After)
        {
            var balance = _port.ReadExactBalanceCents();
            // A null balance never matches, so the wait continues; an overflow in 'checked' throws
            // into Tick's rollback path.
            if (balance == checked(_job!.StartingBalanceCents + _job.DebitDeltaCents))
            {
                LayoutVerifier.Require(_port.VerifyDebit(_job), "DEBIT_VERIFY_FAILED");
                // DebitApplied becomes true here, which is what allows a later rollback to refund.
                _journal = Persist(_journal! with
                {
                    State = LayoutApplyState.Debited,
                    DebitApplied = true,
                    DebitOutcome = LayoutDebitOutcome.Applied,
                    PostDebitBalanceCents = balance
                }, "debit.journal.flush");
                _phase = Phase.PlaceNext;
                return Result();
            }
        }
        return TimedOut() ? FailClosed("DEBIT_SETTLEMENT_TIMEOUT") : Result();
    }

    private LayoutApplyExecutionResult PlaceNext()
    {
        // Once every operation has been placed, readback runs on the next Tick.
        if (_placementIndex >= _job!.Operations.Count)
        {
            _phase = Phase.VerifyReadback;
            return Result();
        }
        var operation = _job.Operations[_placementIndex];
        LayoutVerifier.Require(_port.Place(operation), "PLACEMENT_FAILED");
        // The operation's guid is appended to ObservedCreatedGuids, which RemoveNext later walks
        // in reverse.
        _journal = Persist(_journal! with
        {
            State = LayoutApplyState.Placing,
            ObservedCreatedGuids = _journal.ObservedCreatedGuids.Concat(new[] { operation.OperationGuid }).ToArray()
        }, operation.LayoutObjectId + ".journal.flush");
        // Dependent placements use their own fault point; otherwise index 0 uses the item point
        // and later indexes the structure point.
        _faults.ThrowIfInjected(operation.PlacementClass == LayoutPlacementClass.Dependent
            ? LayoutFaultPoint.AfterDependentPlacement
            : _placementIndex == 0 ? LayoutFaultPoint.AfterItemPlacement : LayoutFaultPoint.AfterStructurePlacement);
        // The index is not advanced if the fault check throws, and the Tick catch then begins a
        // rollback.
        _placementIndex++;
        return Result();
    }

    private LayoutApplyExecutionResult VerifyReadback()
    {
        // Readback is verified before Verifying is journaled.
        LayoutVerifier.Require(_port.VerifyReadback(_job!), "READBACK_VERIFY_FAILED");
        _journal = Persist(_journal! with { State = LayoutApplyState.Verifying }, "verify.journal.flush");
        _faults.ThrowIfInjected(LayoutFaultPoint.AfterVerification);
        _phase = Phase.RequestSave;
        return Result();
    }

    private LayoutApplyExecutionResult RequestSave()
    {
        // Only the save host may request a save.
        LayoutVerifier.Require(_port.IsHostForSave, "HOST_REQUIRED");
        var preSaveGeneration = _port.CurrentLoadGeneration;
        // A fresh intent token and cleared completion fields are journaled before RequestSave, so
        // a completion from an earlier save cannot satisfy this one.
        _journal = Persist(_journal! with
        {
            State = LayoutApplyState.Saving,
            PreSaveLoadGeneration = preSaveGeneration,
            SaveCompleted = false,
            SaveRequestSessionId = _port.CurrentSessionId,
            SaveIntentToken = Guid.NewGuid().ToString("N"),
            SaveCompletedSessionId = "",
            SaveCompletedLoadGeneration = 0
        }, "save.journal.flush");
        LayoutVerifier.Require(_port.RequestSave(), "SAVE_REQUEST_FAILED");
        _faults.ThrowIfInjected(LayoutFaultPoint.AfterSaveRequest);
        // Success now waits on NotifySaveComplete; Tick does nothing in this phase.
        _phase = Phase.AwaitSaveComplete;
        return Result();
    }

    private LayoutApplyExecutionResult BeginRollback(string failureCode)
    {
        failureCode = LayoutFailureCode.Sanitize(failureCode) ?? "UNEXPECTED_FAILURE";
        _failureCode ??= failureCode;
        if (_job == null || _journal == null)
            return new(LayoutApplyState.RecoveryRequired, _failureCode);
        // Without a journaled debit nothing is refunded: a job still Journaled may have sent its
        // debit, so its outcome is unknown.
        if (!_journal.DebitApplied)
        {
            return _journal.State == LayoutApplyState.Journaled
                ? FailClosed("DEBIT_OUTCOME_UNKNOWN")
                : FailClosed(_failureCode);
        }
        // Inside a rollback a second failure only reports the code, and the current rollback step
        // continues on the next Tick.
        if (_phase is not (Phase.AwaitRefundSettlement or Phase.BeginRefund or Phase.RequestRollbackSave
            or Phase.AwaitRollbackSaveComplete or Phase.RemoveNext))
        {
            _journal = Persist(_journal with
            {
                State = LayoutApplyState.RollingBack,
                FailureCode = _failureCode
            }, "rollback.begin.journal.flush");
            _phase = Phase.RemoveNext;
        }
        return Result(_failureCode);
    }

    private LayoutApplyExecutionResult RemoveNext()
    {
        // Picks the newest created guid not yet journaled as removed; Guid.Empty means every one
        // is gone, so refunding follows.
        var guid = _journal!.ObservedCreatedGuids.Reverse()
            .FirstOrDefault(candidate => !_journal.RemovedCreatedGuids.Contains(candidate));
        if (guid == Guid.Empty)
        {
            _phase = Phase.BeginRefund;
            return Result(_failureCode);
        }
        // Single throws if the guid is not one of the job's operations, and the Tick catch handles
        // it.
        var operation = _job!.Operations.Single(candidate => candidate.OperationGuid == guid);
        var observed = _port.ObserveRemoval(guid, _job.PropertyCode);
        if (observed == LayoutEffectObservation.Unknown) return FailClosed("REMOVAL_OUTCOME_UNKNOWN");
        // Before means the object is still present, so it is removed now and observed again next
        // Tick; an After observation then journals it as removed. Each object therefore takes at
        // least two ticks.
        if (observed == LayoutEffectObservation.Before)
        {
            LayoutVerifier.Require(_port.Remove(guid, _job.PropertyCode), "ROLLBACK_REMOVE_FAILED");
            _faults.ThrowIfInjected(LayoutFaultPoint.AfterRollbackRemoval);
        }
        else
        {
            _journal = Persist(_journal with
            {
                RemovedCreatedGuids = _journal.RemovedCreatedGuids.Concat(new[] { operation.OperationGuid }).ToArray()
            }, operation.LayoutObjectId + ".rollback.journal.flush");
        }
        return Result(_failureCode);
    }

    private LayoutApplyExecutionResult BeginRefund()
    {
        // Resumes from the journal: an applied refund goes straight to the rollback save, and a
        // pending one goes back to waiting.
        var effective = LayoutRefundState.Effective(_journal!);
        if (effective == LayoutRefundOutcome.Applied)
        {
            _phase = Phase.RequestRollbackSave;
            return Result(_failureCode);
        }
        if (effective == LayoutRefundOutcome.IssuedPending)
        {
            _phase = Phase.AwaitRefundSettlement;
            return Result(_failureCode);
        }
        var preRefund = _port.ReadExactBalanceCents();
        if (preRefund == null) return FailClosed("REFUND_BALANCE_UNKNOWN");
        // A refund is issued only when the balance is readable and the port confirms it has not
        // yet been applied.
        if (_port.ObserveRefund(_job!) != LayoutEffectObservation.Before) return FailClosed("REFUND_OUTCOME_UNKNOWN");
        // IssuedPending is journaled before Refund is sent, so a resumed rollback waits rather
        // than refunding twice.
        _journal = Persist(_journal! with
        {
            PreRefundBalanceCents = preRefund,
            RefundOutcome = LayoutRefundOutcome.IssuedPending
        }, "refund.issued.journal.flush");
        // Restarts the settlement window and pause credit for the refund.
        _effectFrame = _clock.Frame;
        _pausedSettlementFrames = 0;
        LayoutVerifier.Require(_port.Refund(_job!), "REFUND_FAILED");
        _faults.ThrowIfInjected(LayoutFaultPoint.AfterRefundAccepted);
        _phase = Phase.AwaitRefundSettlement;
        return Result(_failureCode);
    }

    private LayoutApplyExecutionResult ObserveRefund()
    {
        if (!HasLaterFrame()) return Result(_failureCode);
        var observed = _port.ObserveRefund(_job!);
        if (observed == LayoutEffectObservation.Unknown) return FailClosed("REFUND_OUTCOME_UNKNOWN");
        if (observed == LayoutEffectObservation.After)
        {
            var balance = _port.ReadExactBalanceCents();
            // Expects the pre-refund balance minus the debit delta. Example: 7500 - (-2500) =
            // 10000.
            if (balance == checked(_journal!.PreRefundBalanceCents!.Value - _job!.DebitDeltaCents))
            {
                _journal = Persist(_journal with
                {
                    RefundApplied = true,
                    RefundOutcome = LayoutRefundOutcome.Applied,
                    PostRefundBalanceCents = balance
                }, "refund.journal.flush");
                _phase = Phase.RequestRollbackSave;
                return Result(_failureCode);
            }
        }
        return TimedOut() ? FailClosed("REFUND_SETTLEMENT_TIMEOUT") : Result(_failureCode);
    }

    private LayoutApplyExecutionResult RequestRollbackSave()
    {
        // The rollback save follows the same host check and intent fields as the forward save.
        LayoutVerifier.Require(_port.IsHostForSave, "HOST_REQUIRED");
        var preSaveGeneration = _port.CurrentLoadGeneration;
        _journal = Persist(_journal! with
        {
            State = LayoutApplyState.Saving,
            PreSaveLoadGeneration = preSaveGeneration,
            SaveCompleted = false,
            SaveRequestSessionId = _port.CurrentSessionId,
            SaveIntentToken = Guid.NewGuid().ToString("N"),
            SaveCompletedSessionId = "",
            SaveCompletedLoadGeneration = 0
        }, "rollback.save.journal.flush");
        LayoutVerifier.Require(_port.RequestSave(), "ROLLBACK_SAVE_REQUEST_FAILED");
        _phase = Phase.AwaitRollbackSaveComplete;
        return Result(_failureCode);
    }

    /// <summary>
    /// Sanitizes the code, keeps the first one, and journals RecoveryRequired with DebitOutcome
    /// taken from DebitApplied.
    /// </summary>
    private LayoutApplyExecutionResult FailClosed(string failureCode)
    {
        failureCode = LayoutFailureCode.Sanitize(failureCode) ?? "UNEXPECTED_FAILURE";
        _failureCode ??= failureCode;
        if (_job == null || _journal == null)
        {
            // Without a journal nothing can be recorded, so only the lock is released.
            if (_job != null)
            {
                _phase = Phase.Terminal;
                _port.Unlock(_job);
            }
            return new(LayoutApplyState.RecoveryRequired, _failureCode);
        }
        var debitApplied = _journal.DebitApplied;
        // Flushes with Sequence + 1 in the same way Persist does.
        _journal = _port.Flush(_journal with
        {
            State = LayoutApplyState.RecoveryRequired,
            DebitOutcome = debitApplied ? LayoutDebitOutcome.Applied : LayoutDebitOutcome.NotApplied,
            FailureCode = _failureCode,
            Sequence = checked(_journal.Sequence + 1)
        }, "recovery_required.journal.flush");
        _phase = Phase.Terminal;
        return Result(_failureCode);
    }

    private LayoutApplyExecutionResult FinishTerminal(LayoutApplyState terminalState, string? failureCode)
    {
        try
        {
            // The receipt is written, then journaled as completed; if either step throws, the
            // terminal state is returned with RECEIPT_WRITE_FAILED and the Unlock below is not
            // reached.
            _port.FlushReceipt(_job!);
            _journal = Persist(_journal! with { ReceiptCompleted = true }, "receipt.complete.journal.flush");
        }
        catch
        {
            _phase = Phase.Terminal;
            return new(terminalState, "RECEIPT_WRITE_FAILED");
        }
        _port.Unlock(_job!);
        _phase = Phase.Terminal;
        return new(terminalState, failureCode);
    }

    /// <summary>
    /// Settlement is never read on the frame the effect was sent.
    /// </summary>
    private bool HasLaterFrame()
        => _clock.Frame > _effectFrame;

    /// <summary>
    /// Example: effect at frame 100, limit 30 and 10 paused frames time out at frame 140.
    /// </summary>
    private bool TimedOut()
        => _clock.Frame - _effectFrame - _pausedSettlementFrames >= _maxSettlementFrames;

    /// <summary>
    /// Every persisted step raises Sequence by one, and the port's returned copy is kept.
    /// </summary>
    private LayoutApplyJournal Persist(LayoutApplyJournal journal, string effect)
        => _port.Flush(journal with { Sequence = checked(journal.Sequence + 1) }, effect);

    /// <summary>
    /// A code passed in wins over the stored one; with no journal the state is RecoveryRequired.
    /// </summary>
    private LayoutApplyExecutionResult Result(string? failureCode = null)
        => new(_journal?.State ?? LayoutApplyState.RecoveryRequired, failureCode ?? _failureCode);

    /// <summary>
    /// The step the next Tick runs; the Await phases wait for a later frame or for
    /// NotifySaveComplete.
    /// </summary>
    private enum Phase
    {
        Idle,
        AwaitDebitSettlement,
        PlaceNext,
        VerifyReadback,
        RequestSave,
        AwaitSaveComplete,
        RemoveNext,
        BeginRefund,
        AwaitRefundSettlement,
        RequestRollbackSave,
        AwaitRollbackSaveComplete,
        Terminal
    }
}
