/*
 * Drives the label and enabled state of a manual sync button from request to success, failure or
 * timeout. Callers use Request with the current status sequence, AttachRequest with the sent
 * request's id and MarkFlushed when that id flushes. They then feed status snapshots to Observe
 * and the clock to Tick; while a request is active, further Requests are ignored.
 */
using System;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed record ManualSyncStatusSnapshot(long Sequence, string Status, bool PairingReady);

/// <summary>
/// CanRequest is false only in the Queued and Syncing states created below.
/// </summary>
internal sealed record ManualSyncViewState(ManualSyncState State, string Label, bool CanRequest)
{
    public static ManualSyncViewState Idle { get; } = new(
        ManualSyncState.Idle,
        "Sync Now",
        CanRequest: true);
}

/// <summary>Deterministic manual-sync transitions; no Unity or filesystem types live here.</summary>
internal sealed class ManualSyncStateController
{
    /// <summary>
    /// Compared with ordinal equality, so only this exact status text counts as a finished manual
    /// sync.
    /// </summary>
    private const string ImmediateSyncStatus = "Immediate snapshot synced.";
    private static readonly TimeSpan SuccessDisplayDuration = TimeSpan.FromSeconds(3);

    public ManualSyncViewState Current { get; private set; }

    private readonly TimeSpan _timeout;
    private long _baselineSequence;
    private string? _requestId;
    private bool _active;
    private bool _flushed;
    private DateTimeOffset _deadline = DateTimeOffset.MinValue;
    /// <summary>
    /// Holds when a Success display ends; it is MinValue in every other state.
    /// </summary>
    private DateTimeOffset _terminalUntil = DateTimeOffset.MinValue;

    public ManualSyncStateController(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        _timeout = timeout;
        Current = ManualSyncViewState.Idle;
    }

    public ManualSyncViewState Request(long baselineSequence, bool pairingReady, DateTimeOffset now)
    {
        if (_active)
        {
            return Current;
        }
        if (!pairingReady)
        {
            Current = new(ManualSyncState.Unavailable, "Unavailable", CanRequest: true);
            return Current;
        }

        _baselineSequence = baselineSequence;
        _requestId = null;
        _flushed = false;
        _terminalUntil = DateTimeOffset.MinValue;
        _active = true;
        // This deadline covers the wait for the flush; MarkFlushed starts a new full timeout
        // window.
        _deadline = now + _timeout;
        Current = new(ManualSyncState.Queued, "Queued...", CanRequest: false);
        return Current;
    }

    public void AttachRequest(string? requestId)
    {
        if (_active)
        {
            _requestId = requestId;
        }
    }

    public ManualSyncViewState MarkFlushed(string? requestId, DateTimeOffset now)
    {
        // Only the attached id is accepted, compared ordinally; if AttachRequest was never called
        // or was given null, a null id here matches.
        if (!_active || !string.Equals(_requestId, requestId, StringComparison.Ordinal))
        {
            return Current;
        }
        _flushed = true;
        _deadline = now + _timeout;
        Current = new(ManualSyncState.Syncing, "Syncing...", CanRequest: false);
        return Current;
    }

    public ManualSyncViewState Observe(ManualSyncStatusSnapshot snapshot, DateTimeOffset now)
    {
        if (!_active)
        {
            // With no request active, Success returns to Idle after its display time, and
            // Unavailable returns to Idle once pairing is ready and the status reports no failure.
            if (Current.State == ManualSyncState.Success && now >= _terminalUntil)
            {
                Current = ManualSyncViewState.Idle;
            }
            else if (Current.State == ManualSyncState.Unavailable
                     && snapshot.PairingReady
                     && !IsFailureStatus(snapshot.Status))
            {
                Current = ManualSyncViewState.Idle;
            }
            return Current;
        }

        if (!snapshot.PairingReady || IsFailureStatus(snapshot.Status))
        {
            ClearActive();
            _terminalUntil = DateTimeOffset.MinValue;
            Current = new(ManualSyncState.Unavailable, "Unavailable", CanRequest: true);
            return Current;
        }

        // Example: with baseline 10 and a flushed request, a snapshot with sequence 10 is ignored
        // even with the sync status, while sequence 11 with that status shows Synced until now
        // plus three seconds.
        if (_flushed
            && snapshot.Sequence > _baselineSequence
            && string.Equals(snapshot.Status, ImmediateSyncStatus, StringComparison.Ordinal))
        {
            ClearActive();
            _terminalUntil = now + SuccessDisplayDuration;
            Current = new(ManualSyncState.Success, "Synced", CanRequest: true);
        }
        return Current;
    }

    public ManualSyncViewState Tick(DateTimeOffset now)
    {
        // A timeout shows Retry Sync but keeps the Unavailable state, so Observe later resets it
        // to Idle once pairing is ready.
        if (_active && now >= _deadline)
        {
            ClearActive();
            _terminalUntil = DateTimeOffset.MinValue;
            Current = new(ManualSyncState.Unavailable, "Retry Sync", CanRequest: true);
        }
        else if (!_active && Current.State == ManualSyncState.Success && now >= _terminalUntil)
        {
            Current = ManualSyncViewState.Idle;
        }
        return Current;
    }

    private void ClearActive()
    {
        _active = false;
        _flushed = false;
        _requestId = null;
        _deadline = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// A null or blank status is not a failure; otherwise any of these phrases anywhere in the
    /// text, ignoring case, counts as one.
    /// </summary>
    private static bool IsFailureStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }
        return status.Contains("Pairing pending", StringComparison.OrdinalIgnoreCase)
               || status.Contains("Requesting pairing", StringComparison.OrdinalIgnoreCase)
               || status.Contains("Pairing revoked", StringComparison.OrdinalIgnoreCase)
               || status.Contains("Unlinked", StringComparison.OrdinalIgnoreCase)
               || status.Contains("quiet-failed", StringComparison.OrdinalIgnoreCase);
    }
}
