/*
 * Drives crash recovery for one layout apply job from its persisted journal through the port.
 * Recover loads the journal and returns a journal not bound to the job untouched if terminal,
 * otherwise quarantined. Bound journals then go through receipt completion, debit reconciliation
 * against the exact balance, or a rollback of created objects and the refund. A rollback ends in
 * Saving after requesting a save. NotifySaveComplete then records the completion for the
 * requesting session, and a later Recover with a matching host load observation verifies absence
 * and writes RolledBack. Each journal write in Persist raises Sequence and is flushed before the
 * next step runs.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;
public sealed class LayoutRecoveryCoordinator
{
    private readonly ILayoutPrimitiveTransactionPort _port; private readonly ILayoutFaultInjector _faults;
    /// <summary>
    /// Without a supplied injector a default FaultInjector is used, so _faults is never null when
    /// Rollback calls ThrowIfInjected.
    /// </summary>
    public LayoutRecoveryCoordinator(ILayoutPrimitiveTransactionPort port, ILayoutFaultInjector? faults = null){_port=port ?? throw new ArgumentNullException(nameof(port)); _faults=faults ?? new FaultInjector();}
    public LayoutApplyExecutionResult Recover(LayoutPrimitiveJob job) => Recover(job,null);
    /// <summary>
    /// The load observation is only read on the rollback-save path; without it a completed save
    /// yields RELOAD_REQUIRED and the journal stays in Saving.
    /// </summary>
    public LayoutApplyExecutionResult Recover(LayoutPrimitiveJob job,LayoutLoadObservation? load)
    {
        LayoutApplyJournal? journal;
        // An unreadable journal is reported as RecoveryRequired without any write, since there is
        // no journal to quarantine.
        try{journal=_port.Load(job.JobId);}catch(InvalidDataException){ return new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired,"RECOVERY_ADMISSION_REJECTED");}
        // A terminal journal for another scope is left untouched, while a non-terminal one is
        // quarantined, which flushes it as RecoveryRequired with a bumped Sequence.
        if(journal!=null&&!IsBoundTo(job,journal)) return journal.State is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack or LayoutApplyState.Cancelled ? new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired,"JOURNAL_SCOPE_UNBOUND") : Quarantine(journal,"JOURNAL_SCOPE_UNBOUND");
        // Succeeded and RolledBack only need the receipt and unlock finished; no layout or balance
        // work is repeated.
        if(journal?.State is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack) return CompleteTerminalReceipt(job,journal);
        if(journal?.State==LayoutApplyState.Cancelled)return new LayoutApplyExecutionResult(journal.State,journal.FailureCode);
        // A Saving journal already holding the full rollback checkpoint resumes at the save step
        // instead of rolling back again, so the refund is not repeated.
        if(journal?.State==LayoutApplyState.Saving && IsRollbackSaveCheckpoint(journal))
        {
            if(!journal.SaveCompleted)
            {
                // If the requesting session is gone, its save can never be confirmed. The journal
                // returns to RollingBack and Rollback re-runs. It skips removed guids and the
                // applied refund, then issues a new save request with a fresh intent token.
                if(!string.Equals(journal.SaveRequestSessionId,_port.CurrentSessionId,StringComparison.Ordinal))
                {
                    journal=Persist(journal with{State=LayoutApplyState.RollingBack},"rollback.save.restart.journal.flush");
                    return Rollback(job,journal,journal.FailureCode??"RECOVERY_CLEANUP");
                }
                // Same session without a completion notice yet: keep waiting for
                // NotifySaveComplete.
                return new LayoutApplyExecutionResult(LayoutApplyState.Saving,"SAVE_COMPLETE_REQUIRED");
            }
            return CompleteRollbackAfterReload(job,journal,load);
        }
        if(journal!=null)
        {var observed=ReconcileUnknownDebit(job,ref journal);if(observed!=null)return observed;}
        // With a null journal Rollback reports Cancelled, because nothing was journaled to undo.
        return Rollback(job,journal,"RECOVERY_CLEANUP");
    }
    /// <summary>
    /// The checkpoint requires an applied debit, an effectively applied refund, as many removed
    /// guids as observed created guids, and a recorded failure code, which matches what Rollback
    /// has persisted when it writes Saving.
    /// </summary>
    private static bool IsRollbackSaveCheckpoint(LayoutApplyJournal journal)=>journal.DebitApplied&&LayoutRefundState.Effective(journal)==LayoutRefundOutcome.Applied&&journal.RemovedCreatedGuids.Count==journal.ObservedCreatedGuids.Count&&!string.IsNullOrWhiteSpace(journal.FailureCode);
    public LayoutApplyExecutionResult NotifySaveComplete(LayoutPrimitiveJob job,string sessionId)
    {
        var journal=_port.Load(job.JobId);
        // This only records the notice and never reloads or verifies absence; a missing, unbound,
        // non-Saving or non-checkpoint journal keeps its state.
        if(journal==null||!IsBoundTo(job,journal)||journal.State!=LayoutApplyState.Saving||!IsRollbackSaveCheckpoint(journal))return new LayoutApplyExecutionResult(journal?.State??LayoutApplyState.RecoveryRequired,"SAVE_COMPLETE_NOT_EXPECTED");
        // A repeated notice reports recorded again without another flush.
        if(journal.SaveCompleted)return new LayoutApplyExecutionResult(journal.State,"SAVE_COMPLETE_RECORDED");
        // Only the session that requested the save may complete it, and only if an intent token
        // was written with the request.
        if(string.IsNullOrWhiteSpace(sessionId)||!string.Equals(sessionId,journal.SaveRequestSessionId,StringComparison.Ordinal)||string.IsNullOrWhiteSpace(journal.SaveIntentToken))return new LayoutApplyExecutionResult(journal.State,"SAVE_COMPLETE_SESSION_MISMATCH");
        // The load generation at completion is stored so the later reload must come after it.
        return new LayoutApplyExecutionResult(Persist(journal with{SaveCompleted=true,SaveCompletedSessionId=sessionId,SaveCompletedLoadGeneration=_port.CurrentLoadGeneration},"rollback.save.complete.journal.flush").State,"SAVE_COMPLETE_RECORDED");
    }
    private LayoutApplyExecutionResult CompleteRollbackAfterReload(LayoutPrimitiveJob job,LayoutApplyJournal journal,LayoutLoadObservation? load)
    {
        // Rejects a completion recorded under a session other than the requester.
        if(!journal.SaveCompleted||string.IsNullOrWhiteSpace(journal.SaveIntentToken)||journal.SaveCompletedSessionId!=journal.SaveRequestSessionId)return new LayoutApplyExecutionResult(LayoutApplyState.Saving,"SAVE_COMPLETE_REQUIRED");
        // A reload in the requesting session must be newer than both stored generations, e.g.
        // PreSaveLoadGeneration 4 and SaveCompletedLoadGeneration 5 require generation 6 or more.
        // A reload in a different current session only needs a positive generation.
        var generationOk=load is not null&&!string.IsNullOrWhiteSpace(load.SessionId)&&string.Equals(load.SessionId,_port.CurrentSessionId,StringComparison.Ordinal)&&(string.Equals(load.SessionId,journal.SaveRequestSessionId,StringComparison.Ordinal)?load.Generation>Math.Max(journal.PreSaveLoadGeneration,journal.SaveCompletedLoadGeneration):load.Generation>0);
        // Only a complete host load of the same job, save fingerprint and property code can finish
        // the rollback; anything else keeps waiting in Saving.
        if(load is null||!load.IsHost||!load.IsComplete||!generationOk||!string.Equals(load.JobId,job.JobId,StringComparison.Ordinal)||!string.Equals(load.SaveFingerprint,job.SaveFingerprint,StringComparison.Ordinal)||!string.Equals(load.PropertyCode,job.PropertyCode,StringComparison.Ordinal))return new LayoutApplyExecutionResult(LayoutApplyState.Saving,"RELOAD_REQUIRED");
        try
        {
            // Rechecks the checkpoint using RefundApplied itself rather than the effective refund
            // state.
            LayoutVerifier.Require(journal.DebitApplied&&journal.RefundApplied&&journal.RemovedCreatedGuids.Count==journal.ObservedCreatedGuids.Count,"ROLLBACK_CHECKPOINT_INVALID");
            LayoutVerifier.Require(_port.VerifyAbsent(job),"ABSENCE_VERIFY_FAILED");
            // Absence is fully verified before terminal state. A later flush
            // failure retains the exact rollback checkpoint because no refund
            // can repeat. Receipt completion is likewise independent, so a
            // transient receipt failure cannot strand an exact terminal state.
            var rolledBack=Persist(journal with{State=LayoutApplyState.RolledBack},"rollback.journal.flush");
            try
            {
                // The receipt is flushed before ReceiptCompleted is journaled, so after a crash
                // between them CompleteTerminalReceipt flushes the receipt again rather than
                // skipping it.
                _port.FlushReceipt(job);
                var receiptCompleted=Persist(rolledBack with{ReceiptCompleted=true},"receipt.complete.journal.flush");
                // The journal is already terminalized and checkpointed. A failed
                // unlock is retryable local cleanup and must not retry refunds,
                // saves, or terminal journal writes.
                _port.Unlock(job);
                return new LayoutApplyExecutionResult(receiptCompleted.State,receiptCompleted.FailureCode);
            }
            catch {return new LayoutApplyExecutionResult(rolledBack.State,"RECEIPT_WRITE_FAILED");}
        }
        catch(Exception ex){return Quarantine(journal,ex.Message);}
    }
    private LayoutApplyExecutionResult CompleteTerminalReceipt(LayoutPrimitiveJob job,LayoutApplyJournal journal)
    {
        // With the receipt recorded only the unlock remains; its failure is reported with the
        // receipt failure code so the job is retried.
        if(journal.ReceiptCompleted)
        {
            try{_port.Unlock(job);}
            catch{return new LayoutApplyExecutionResult(journal.State,"RECEIPT_WRITE_FAILED");}
            return new LayoutApplyExecutionResult(journal.State,journal.FailureCode);
        }
        try
        {
            _port.FlushReceipt(job);
            var receiptCompleted=Persist(journal with{ReceiptCompleted=true},"receipt.complete.journal.flush");
            _port.Unlock(job);
            return new LayoutApplyExecutionResult(receiptCompleted.State,receiptCompleted.FailureCode);
        }
        catch{return new LayoutApplyExecutionResult(journal.State,"RECEIPT_WRITE_FAILED");}
    }
    /// <summary>
    /// Keeps the first recorded failure code, while the result carries the new one; the debit is
    /// marked NotObserved unless it was confirmed applied.
    /// </summary>
    private LayoutApplyExecutionResult Quarantine(LayoutApplyJournal journal,string code)
    {
        // If sanitizing yields null, UNEXPECTED_FAILURE is used.
        code=LayoutFailureCode.Sanitize(code)??"UNEXPECTED_FAILURE";
        var persisted=_port.Flush(journal with{State=LayoutApplyState.RecoveryRequired,DebitOutcome=journal.DebitApplied?LayoutDebitOutcome.Applied:LayoutDebitOutcome.NotObserved,FailureCode=journal.FailureCode??code,Sequence=checked(journal.Sequence+1)},"recovery_required.journal.flush");
        return new LayoutApplyExecutionResult(persisted.State,code);
    }
    /// <summary>
    /// Binding compares each identity, revision, balance and price field, requires one planned guid
    /// per operation with every operation carrying a game item id and a planned guid, and compares
    /// the operations with those the job itself would journal.
    /// </summary>
    internal static bool IsBoundTo(LayoutPrimitiveJob job,LayoutApplyJournal journal)=>journal.JobId==job.JobId&&journal.RuntimeTuple==job.RuntimeTuple&&string.Equals(journal.SaveFingerprint,job.SaveFingerprint,StringComparison.Ordinal)&&string.Equals(journal.PropertyCode,job.PropertyCode,StringComparison.Ordinal)&&string.Equals(journal.ContentSha256,job.ContentSha256,StringComparison.Ordinal)&&string.Equals(journal.CatalogRevision,job.CatalogRevision,StringComparison.Ordinal)&&string.Equals(journal.LayoutRevision,job.LayoutRevision,StringComparison.Ordinal)&&string.Equals(journal.ConfirmationBinding,job.ConfirmationBinding,StringComparison.Ordinal)&&journal.StartingBalanceCents==job.StartingBalanceCents&&journal.DebitDeltaCents==job.DebitDeltaCents&&journal.ConfirmedPriceCents.SequenceEqual(job.ConfirmedPriceCents)&&journal.Operations.Count==journal.PlannedGuids.Count&&journal.Operations.All(operation=>!string.IsNullOrWhiteSpace(operation.GameItemId)&&journal.PlannedGuids.Contains(operation.OperationGuid))&&LayoutJournalOperationIdentity.SequenceEqual(journal.Operations,LayoutPrimitiveJob.ToJournal(job,LayoutApplyState.Journaled,false,false).Operations);
    public LayoutApplyExecutionResult Rollback(LayoutPrimitiveJob job,LayoutApplyJournal? journal,string failureCode)
    {
        failureCode=LayoutFailureCode.Sanitize(failureCode)??"UNEXPECTED_FAILURE";
        if(journal==null)return new LayoutApplyExecutionResult(LayoutApplyState.Cancelled,failureCode);
        // Terminal journals are reported as stored; rollback is never re-entered.
        if(journal.State is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack or LayoutApplyState.Cancelled)return new LayoutApplyExecutionResult(journal.State,journal.FailureCode);
        var observed=ReconcileUnknownDebit(job,ref journal);if(observed!=null)return observed;
        // Only the host may roll back, since the rollback ends with a save request.
        if(!_port.IsHostForSave)return Quarantine(journal,"HOST_REQUIRED");
        try
        {
            // RollingBack is durable before any removal, so a crash in the loop resumes as a
            // rollback.
            journal=Persist(journal with{State=LayoutApplyState.RollingBack},"rollback.begin.journal.flush");
            // Created objects are undone newest first, skipping guids already journaled as
            // removed; each removal is journaled separately so a restart resumes at the next one.
            foreach(var guid in journal.ObservedCreatedGuids.Reverse().Where(guid=>!journal.RemovedCreatedGuids.Contains(guid)))
            {
                var operation=job.Operations.Single(candidate=>candidate.OperationGuid==guid);
                // Before leads to an actual removal; another known observation is only journaled;
                // Unknown aborts into RecoveryRequired.
                var effect=_port.ObserveRemoval(guid,job.PropertyCode);
                if(effect==LayoutEffectObservation.Unknown)throw new InvalidOperationException("REMOVAL_OUTCOME_UNKNOWN");
                if(effect==LayoutEffectObservation.Before)
                {LayoutVerifier.Require(_port.Remove(guid,job.PropertyCode),"ROLLBACK_REMOVE_FAILED");_faults.ThrowIfInjected(LayoutFaultPoint.AfterRollbackRemoval);}
                journal=Persist(journal with{RemovedCreatedGuids=[..journal.RemovedCreatedGuids,guid]},operation.LayoutObjectId+".rollback.journal.flush");
            }
            // The refund runs only when a debit was applied and the refund is not yet effectively
            // applied.
            if(journal.DebitApplied&&LayoutRefundState.Effective(journal)!=LayoutRefundOutcome.Applied)
            {
                var current=_port.ReadExactBalanceCents();
                // Without an exact balance the refund cannot be judged, so the journal is
                // quarantined.
                LayoutVerifier.Require(current.HasValue,"REFUND_OUTCOME_UNKNOWN");
                // Baseline and IssuedPending are durable before the refund call, so after a crash
                // the refund is not issued again and settlement is judged against the stored
                // baseline.
                if(LayoutRefundState.Effective(journal)==LayoutRefundOutcome.NotApplied)
                {
                    journal=Persist(journal with{PreRefundBalanceCents=current},"refund.baseline.journal.flush");
                    journal=Persist(journal with{RefundOutcome=LayoutRefundOutcome.IssuedPending},"refund.issued.journal.flush");
                    LayoutVerifier.Require(_port.Refund(job),"REFUND_FAILED");
                    _faults.ThrowIfInjected(LayoutFaultPoint.AfterRefundAccepted);
                    current=_port.ReadExactBalanceCents();
                }
                // Example: baseline 10000 and DebitDeltaCents -2500 expect 12500; a balance still
                // at 10000 quarantines as pending and a later recovery re-checks it, any other
                // value is unknown.
                var baseline=journal.PreRefundBalanceCents!.Value;var expected=checked(baseline-job.DebitDeltaCents);
                if(current==baseline)throw new InvalidOperationException("REFUND_SETTLEMENT_PENDING");
                LayoutVerifier.Require(current==expected,"REFUND_BALANCE_UNKNOWN");
                journal=Persist(journal with{RefundApplied=true,RefundOutcome=LayoutRefundOutcome.Applied,PostRefundBalanceCents=current},"refund.journal.flush");
            }
            // Rollback first makes the exact removal and refund checkpoint
            // durable. Only then is the absence boundary established and a save
            // requested. Reload and absence verification complete in a later
            // turn, preventing a future transition inside the currently loaded
            // scene from being mistaken for a persisted rollback.
            var preSaveGeneration=_port.CurrentLoadGeneration;
            // Save fields are reset so a completion from an earlier request no longer counts; the
            // new token and requesting session are what NotifySaveComplete checks, and the first
            // failure code is kept.
            journal=Persist(journal with{State=LayoutApplyState.Saving,PreSaveLoadGeneration=preSaveGeneration,SaveCompleted=false,SaveRequestSessionId=_port.CurrentSessionId,SaveIntentToken=Guid.NewGuid().ToString("N"),SaveCompletedSessionId="",SaveCompletedLoadGeneration=0,FailureCode=journal.FailureCode??failureCode},"rollback.save.journal.flush");
            // If the request fails, the catch quarantines with the checkpoint intact, and a later
            // Recover rolls back again, skipping finished steps and requesting a new save.
            LayoutVerifier.Require(_port.RequestSave(),"ROLLBACK_SAVE_REQUEST_FAILED");
            return new LayoutApplyExecutionResult(journal.State,"SAVE_COMPLETE_REQUIRED");
        }
        catch(FaultInjector.ProcessStopException){throw;}
        catch(Exception ex){var code=LayoutFailureCode.Sanitize(ex.Message)??"UNEXPECTED_FAILURE";var recovery=journal with{State=LayoutApplyState.RecoveryRequired,DebitOutcome=journal.DebitApplied?LayoutDebitOutcome.Applied:LayoutDebitOutcome.NotObserved,FailureCode=journal.FailureCode??code};_port.Flush(recovery with{Sequence=checked(recovery.Sequence+1)},"recovery_required.journal.flush");return new LayoutApplyExecutionResult(LayoutApplyState.RecoveryRequired,code);}
    }
    /// <summary>
    /// Sequence rises by one per write with overflow checked, and callers continue with the journal
    /// the port returns.
    /// </summary>
    private LayoutApplyJournal Persist(LayoutApplyJournal journal,string effect){return _port.Flush(journal with{Sequence=checked(journal.Sequence+1)},effect);}
    private LayoutApplyExecutionResult? ReconcileUnknownDebit(LayoutPrimitiveJob job,ref LayoutApplyJournal journal)
    {
        // Only a Journaled or RecoveryRequired journal with no debit or refund applied and an
        // Unknown or VerifyPending debit outcome is reconciled; otherwise null is returned and
        // nothing changes.
        if(journal.DebitApplied||journal.RefundApplied||journal.State is not(LayoutApplyState.Journaled or LayoutApplyState.RecoveryRequired)||journal.DebitOutcome is not(LayoutDebitOutcome.Unknown or LayoutDebitOutcome.VerifyPending))return null;
        var observed=_port.ReadExactBalanceCents();
        // Example: start 10000 and delta -2500; a balance of 10000 cancels and unlocks, 7500
        // confirms the debit, any other value quarantines.
        if(observed==job.StartingBalanceCents)
        {
            var cancelled=Persist(journal with{State=LayoutApplyState.Cancelled,DebitOutcome=LayoutDebitOutcome.NoDebitCertain,FailureCode=journal.FailureCode??"NO_DEBIT_CONFIRMED"},"predebit.cancelled.journal.flush");
            _port.Unlock(job);return new LayoutApplyExecutionResult(cancelled.State,cancelled.FailureCode);
        }
        if(observed!=checked(job.StartingBalanceCents+job.DebitDeltaCents))return Quarantine(journal,"DEBIT_OUTCOME_UNKNOWN");
        // A confirmed debit returns null so the caller continues into rollback; RecoveryRequired
        // is kept, and the ref parameter hands back the updated journal.
        journal=Persist(journal with{State=journal.State==LayoutApplyState.RecoveryRequired?LayoutApplyState.RecoveryRequired:LayoutApplyState.Debited,DebitApplied=true,DebitOutcome=LayoutDebitOutcome.Applied,PostDebitBalanceCents=observed},"debit.reconciled.journal.flush");return null;
    }
}
