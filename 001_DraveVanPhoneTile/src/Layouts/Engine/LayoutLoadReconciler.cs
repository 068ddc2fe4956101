/*
 * Finishes layout-apply jobs at save load when their journal shows the save was written but the
 * receipt was not. Reconcile scans journals for the loaded fingerprint and keeps those in Saving
 * with SaveCompleted set, ReceiptCompleted clear, an exact fingerprint match and a passing
 * admission check. It then builds a transaction port for each job. Rollback checkpoints are
 * finalized after verifying the created objects are absent, all others after verifying they
 * persisted. A successful verify flushes a terminal journal, writes the receipt, flushes the
 * receipt flag and unlocks. A failed verify or an exception escalates the journal to
 * RecoveryRequired, and every journal flush raises Sequence by one with overflow checking.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutReconcileOutcome(
    string JobId,
    LayoutApplyState State,
    string? FailureCode);

public sealed class LayoutLoadReconciler
{
    private readonly Func<string, IReadOnlyList<LayoutApplyJournal>> _scan;
    private readonly Func<LayoutApplyJournal, bool> _admission;
    private readonly Func<LayoutPrimitiveJob, ILayoutPrimitiveTransactionPort> _portFactory;

    /// <summary>
    /// The parameterless scan ignores the fingerprint, so the fingerprint test inside Reconcile is
    /// what limits the result to the loaded save.
    /// </summary>
    public LayoutLoadReconciler(
        Func<IReadOnlyList<LayoutApplyJournal>> scan,
        Func<LayoutPrimitiveJob, ILayoutPrimitiveTransactionPort> portFactory)
        : this((_) => scan(), portFactory, null)
    {
    }

    public LayoutLoadReconciler(
        Func<string, IReadOnlyList<LayoutApplyJournal>> scan,
        Func<LayoutPrimitiveJob, ILayoutPrimitiveTransactionPort> portFactory,
        Func<LayoutApplyJournal, bool>? admission = null)
    {
        _scan = scan ?? throw new ArgumentNullException(nameof(scan));
        _portFactory = portFactory ??
            throw new ArgumentNullException(nameof(portFactory));
        // Without an admission predicate, every journal that passes the state checks is admitted.
        _admission = admission ?? ((_) => true);
    }

    /// <summary>
    /// Resolves durable journals whose exact save reached the completion
    /// checkpoint. The caller must have a concrete loaded-save identity before
    /// calling this method.
    /// </summary>
    public IReadOnlyList<LayoutReconcileOutcome> Reconcile(string loadedSaveFingerprint)
    {
        var outcomes = new List<LayoutReconcileOutcome>();
        // A null, empty or whitespace fingerprint returns an empty list without calling the scan.
        if (string.IsNullOrWhiteSpace(loadedSaveFingerprint))
        {
            return outcomes;
        }

        foreach (var journal in _scan(loadedSaveFingerprint))
        {
            // The admission predicate runs last, so it is only consulted for journals already in
            // the completion checkpoint for this exact save.
            if (
                journal.State == LayoutApplyState.Saving
                && journal.SaveCompleted
                && !journal.ReceiptCompleted
                && string.Equals(
                    journal.SaveFingerprint,
                    loadedSaveFingerprint,
                    StringComparison.Ordinal
                )
                && _admission(journal)
            )
            {
                try
                {
                    var job = LayoutPrimitiveJob.FromJournal(journal);
                    var port = _portFactory(job);
                    // A null port leaves the journal as it is and adds no outcome for it.
                    if (port is null)
                    {
                        continue;
                    }

                    // Exceptions from FromJournal, the port factory, or an escalation flush are
                    // caught below, so that journal gets no outcome.
                    outcomes.Add(
                        IsRollbackCheckpoint(journal)
                            ? FinalizeRollback(port, job, journal)
                            : FinalizeForward(port, job, journal));
                }
                catch
                {
                    // Keep completion recovery fail-closed. The next load repeats
                    // the same durable completion proof rather than guessing.
                }
            }
        }

        return outcomes;
    }

    private static LayoutReconcileOutcome FinalizeForward(
        ILayoutPrimitiveTransactionPort port,
        LayoutPrimitiveJob job,
        LayoutApplyJournal journal)
    {
        try
        {
            if (!port.VerifyPersisted(job))
            {
                return Escalate(port, job, journal, "PERSISTED_VERIFY_FAILED");
            }

            // The flushed journal returned here feeds CompleteReceipt; for example, a Saving
            // journal at Sequence 7 becomes Succeeded at 8, then 9 once the receipt flag is
            // written.
            var terminal = port.Flush(
                journal with
                {
                    State = LayoutApplyState.Succeeded,
                    Sequence = checked(journal.Sequence + 1)
                },
                "reconcile.succeeded.journal.flush");
            return CompleteReceipt(port, job, terminal);
        }
        catch (Exception ex)
        {
            // Escalate can itself throw here; that exception reaches the catch in Reconcile.
            return Escalate(
                port,
                job,
                journal,
                LayoutFailureCode.Sanitize(ex.Message) ?? "UNEXPECTED_FAILURE");
        }
    }

    private static LayoutReconcileOutcome FinalizeRollback(
        ILayoutPrimitiveTransactionPort port,
        LayoutPrimitiveJob job,
        LayoutApplyJournal journal)
    {
        try
        {
            if (!port.VerifyAbsent(job))
            {
                return Escalate(port, job, journal, "ABSENCE_VERIFY_FAILED");
            }

            var terminal = port.Flush(
                journal with
                {
                    State = LayoutApplyState.RolledBack,
                    Sequence = checked(journal.Sequence + 1)
                },
                "reconcile.rollback.journal.flush");
            return CompleteReceipt(port, job, terminal);
        }
        catch (Exception ex)
        {
            return Escalate(
                port,
                job,
                journal,
                LayoutFailureCode.Sanitize(ex.Message) ?? "UNEXPECTED_FAILURE");
        }
    }

    /// <summary>
    /// The terminal state is already durable when this runs, so a receipt failure reports that
    /// state with RECEIPT_WRITE_FAILED instead of escalating.
    /// </summary>
    private static LayoutReconcileOutcome CompleteReceipt(
        ILayoutPrimitiveTransactionPort port,
        LayoutPrimitiveJob job,
        LayoutApplyJournal terminal)
    {
        try
        {
            port.FlushReceipt(job);
            port.Flush(
                terminal with
                {
                    ReceiptCompleted = true,
                    Sequence = checked(terminal.Sequence + 1)
                },
                "reconcile.receipt.complete.journal.flush");
        }
        catch
        {
            return new LayoutReconcileOutcome(
                job.JobId,
                terminal.State,
                "RECEIPT_WRITE_FAILED");
        }

        // Unlock runs only after both the receipt and the ReceiptCompleted flush succeed; a failed
        // receipt leaves the job locked.
        port.Unlock(job);
        return new LayoutReconcileOutcome(job.JobId, terminal.State, null);
    }

    private static LayoutReconcileOutcome Escalate(
        ILayoutPrimitiveTransactionPort port,
        LayoutPrimitiveJob job,
        LayoutApplyJournal journal,
        string failureCode)
    {
        // Sanitizing again routes literal codes through the same filter as exception messages; an
        // existing FailureCode on the journal still takes precedence.
        failureCode = LayoutFailureCode.Sanitize(failureCode) ?? "UNEXPECTED_FAILURE";
        var escalated = port.Flush(
            journal with
            {
                State = LayoutApplyState.RecoveryRequired,
                DebitOutcome = journal.DebitApplied
                    ? LayoutDebitOutcome.ApplyOutcomeUnknown
                    : LayoutDebitOutcome.NotApplied,
                FailureCode = journal.FailureCode ?? failureCode,
                Sequence = checked(journal.Sequence + 1)
            },
            "reconcile.recovery_required.journal.flush");
        return new LayoutReconcileOutcome(
            job.JobId,
            escalated.State,
            escalated.FailureCode);
    }

    /// <summary>
    /// Example: debit applied, refund effective, 3 observed and 3 removed GUIDs, and a failure code
    /// set gives rollback; with only 2 of 3 removed, the journal takes the forward path and
    /// VerifyPersisted.
    /// </summary>
    private static bool IsRollbackCheckpoint(LayoutApplyJournal journal) =>
        journal.DebitApplied
        && LayoutRefundState.Effective(journal) == LayoutRefundOutcome.Applied
        && journal.RemovedCreatedGuids.Count == journal.ObservedCreatedGuids.Count
        && !string.IsNullOrWhiteSpace(journal.FailureCode);
}
