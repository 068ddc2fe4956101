/*
 * Works out a journal's effective refund state, where the durable RefundApplied flag overrides the
 * stored outcome.
 */
using System;

namespace DraveVan.PhoneTile.Layouts.Engine
{
    public static class LayoutRefundState
    {
        public static LayoutRefundOutcome Effective(LayoutApplyJournal journal)
        {
            if (journal.RefundApplied)
                return LayoutRefundOutcome.Applied;
            if (journal.RefundOutcome == LayoutRefundOutcome.Applied)
                throw new InvalidOperationException("A refund outcome cannot be applied without its durable flag.");
            // A recorded pre-refund balance means a refund was issued, even if the outcome says
            // NotIssued.
            if (journal.RefundOutcome == LayoutRefundOutcome.IssuedPending || journal.PreRefundBalanceCents.HasValue)
                return LayoutRefundOutcome.IssuedPending;
            return LayoutRefundOutcome.NotIssued;
        }
    }
}
