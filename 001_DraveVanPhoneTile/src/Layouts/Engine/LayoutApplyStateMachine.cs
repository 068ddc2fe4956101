/*
 * Checks each move of a layout apply between lifecycle states against a fixed table of allowed
 * (from, to) pairs. A caller passes the current and requested states to Move and keeps the
 * returned state. A request for the same state is a no-op, and any pair outside the table throws,
 * so the caller must handle the exception or stop.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutApplyStateMachine
{
    /// <summary>
    /// The forward path runs Planned, AwaitingConfirmation, Journaled, Debited, Placing, Verifying,
    /// Saving, Succeeded. Each state from Debited to Saving may also turn to RollingBack or
    /// RecoveryRequired, and RollingBack may go back to Saving. No pair leaves Succeeded,
    /// RolledBack or Cancelled, so those states are final.
    /// </summary>
    private static readonly HashSet<(LayoutApplyState From, LayoutApplyState To)> Allowed = new()
    {
        (LayoutApplyState.Planned, LayoutApplyState.AwaitingConfirmation),
        (LayoutApplyState.Planned, LayoutApplyState.Cancelled),
        (LayoutApplyState.AwaitingConfirmation, LayoutApplyState.Journaled),
        (LayoutApplyState.AwaitingConfirmation, LayoutApplyState.Cancelled),
        (LayoutApplyState.Journaled, LayoutApplyState.Debited),
        (LayoutApplyState.Journaled, LayoutApplyState.Cancelled),
        (LayoutApplyState.Journaled, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.RecoveryRequired, LayoutApplyState.Cancelled),
        (LayoutApplyState.Debited, LayoutApplyState.Placing),
        (LayoutApplyState.Placing, LayoutApplyState.Verifying),
        (LayoutApplyState.Verifying, LayoutApplyState.Saving),
        (LayoutApplyState.Saving, LayoutApplyState.Succeeded),
        (LayoutApplyState.Saving, LayoutApplyState.RolledBack),
        (LayoutApplyState.Debited, LayoutApplyState.RollingBack),
        (LayoutApplyState.Placing, LayoutApplyState.RollingBack),
        (LayoutApplyState.Verifying, LayoutApplyState.RollingBack),
        (LayoutApplyState.Saving, LayoutApplyState.RollingBack),
        (LayoutApplyState.Debited, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.Placing, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.Verifying, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.Saving, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.RollingBack, LayoutApplyState.RolledBack),
        (LayoutApplyState.RollingBack, LayoutApplyState.Saving),
        (LayoutApplyState.RollingBack, LayoutApplyState.RecoveryRequired),
        (LayoutApplyState.RecoveryRequired, LayoutApplyState.RollingBack),
    };

    public static LayoutApplyTransitionResult Move(LayoutApplyState current, LayoutApplyState next)
    {
        // This runs first, so a numeric value cast to the enum but not defined in it throws the
        // generic message instead of reaching the equality check.
        if (!Enum.IsDefined(typeof(LayoutApplyState), current) ||
            !Enum.IsDefined(typeof(LayoutApplyState), next))
        {
            throw new InvalidOperationException("Unknown layout apply state transition.");
        }

        // A repeated request passes with the flag false, even for final states such as Succeeded
        // that have no outgoing pair.
        if (current == next)
        {
            return new LayoutApplyTransitionResult(current, false);
        }

        if (!Allowed.Contains((current, next)))
        {
            throw new InvalidOperationException(
                $"Illegal layout apply transition: {current} -> {next}.");
        }

        // Only this path passes true as the second value, which tells a real change apart from the
        // no-op above.
        return new LayoutApplyTransitionResult(next, true);
    }
}
