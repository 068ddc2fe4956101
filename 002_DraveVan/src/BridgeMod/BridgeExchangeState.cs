/*
 * Tracks the exchange protocol mode and when the next exchange attempt may run. A success moves to
 * Exchange mode and clears the backoff. A failure asks the retry policy for a decision and then
 * either schedules a retry or parks the state in Legacy or Repair. In those modes attempts stay
 * blocked until Reset returns it to Negotiating.
 */
using DraveVan.BridgeContracts;
namespace DraveVan.BridgeMod;

internal sealed record BridgeAcknowledgementResult(
    long SequenceFloor,
    bool RequiresFullResynchronization);

internal sealed class BridgeExchangeState
{
    /// <summary>
    /// MinValue allows an attempt immediately; MaxValue blocks attempts until Reset or a success.
    /// </summary>
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;
    private int _attempt;

    public BridgeExchangeMode Mode { get; private set; }

    public bool CanSendHeartbeat => Mode == BridgeExchangeMode.Exchange;

    public bool CanAttemptExchange(DateTimeOffset now)
    {
        return Mode is BridgeExchangeMode.Negotiating or BridgeExchangeMode.Exchange
            && now >= _retryAt;
    }

    public BridgeAcknowledgementResult ApplySuccess(
        BridgeIngestAcknowledgement acknowledgement,
        long localSequence,
        DateTimeOffset now)
    {
        Mode = BridgeExchangeMode.Exchange;
        _attempt = 0;
        _retryAt = DateTimeOffset.MinValue;
        // The floor is the largest of the local, acknowledged and current sequences, with a
        // missing current sequence counted as 0. Example: local 10, acknowledged 7 and current 12
        // give 12. A stale or unstored acknowledgement asks for full resynchronization.
        return new(
            Math.Max(localSequence, Math.Max(
                acknowledgement.Sequence,
                acknowledgement.CurrentSequence ?? 0)),
            acknowledgement.Stale || !acknowledgement.Stored);
    }

    public BridgeRetryDecision ApplyFailure(
        Exception exception,
        BridgeRetryPolicy policy,
        DateTimeOffset now)
    {
        // The attempt number passed in counts Retry and Resynchronize decisions since the last
        // success or Reset.
        var decision = policy.Decide(exception, _attempt, now);
        switch (decision.Action)
        {
            case BridgeRetryAction.StickyLegacy:
                Mode = BridgeExchangeMode.Legacy;
                _retryAt = DateTimeOffset.MaxValue;
                break;
            case BridgeRetryAction.Repair:
                Mode = BridgeExchangeMode.Repair;
                _retryAt = DateTimeOffset.MaxValue;
                break;
            case BridgeRetryAction.Retry:
            case BridgeRetryAction.Resynchronize:
                // Uses the policy's minimum delay when the decision carries none. Any action not
                // listed leaves the schedule and the count as they are.
                _retryAt = now + (decision.Delay ?? BridgeRetryPolicy.MinDelay);
                _attempt++;
                break;
        }

        return decision;
    }

    public void EnterRepair()
    {
        Mode = BridgeExchangeMode.Repair;
        _retryAt = DateTimeOffset.MaxValue;
    }

    public void Reset()
    {
        Mode = BridgeExchangeMode.Negotiating;
        _retryAt = DateTimeOffset.MinValue;
        _attempt = 0;
    }
}
