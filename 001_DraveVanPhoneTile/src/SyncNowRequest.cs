/*
 * Coordinates syncNow commands for the active save: a save-complete event or a manual request sets
 * at most one pending request, and TryFlush later writes it through BridgeCommandFileWriter. All
 * state sits behind one lock, and each operation checks that the pending request belongs to the
 * same V2 save fingerprint. After a successful flush, save-complete requests are debounced for a
 * configured window; manual requests are not.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using DraveVan.BridgeMod;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace DraveVan.PhoneTile;

internal sealed record SyncNowFlushResult(
    string RequestId,
    SyncNowRequestSource Source);

internal sealed class SaveCompleteSyncCoordinator
{
    private readonly BridgeCommandFileWriter _writer;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _debounceWindow;
    private readonly object _gate = new();
    private DateTimeOffset _nextAllowed = DateTimeOffset.MinValue;
    private string? _pendingRequestId;
    private string? _pendingRequestedAt;
    private string? _pendingSaveFingerprint;
    private SyncNowRequestSource _pendingSource;

    public SaveCompleteSyncCoordinator(
        BridgeCommandFileWriter writer,
        Func<DateTimeOffset> clock,
        TimeSpan debounceWindow)
    {
        _writer = writer;
        _clock = clock;
        _debounceWindow = debounceWindow;
    }

    public bool Pending
    {
        get { lock (_gate) return _pendingRequestId is not null; }
    }

    public bool HandleSaveComplete(string activeSaveFingerprint)
    {
        lock (_gate)
        {
            if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint))
                return false;
            var now = _clock();
            // Save-complete events neither replace a pending request nor start one inside the
            // debounce window that follows a successful flush.
            if (_pendingRequestId is not null || now < _nextAllowed)
                return false;
            SetPending(now, SyncNowRequestSource.SaveComplete, activeSaveFingerprint);
            return true;
        }
    }

    public bool TryRequestManual(string activeSaveFingerprint, out string requestId)
    {
        lock (_gate)
        {
            requestId = "";

            if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint))
                return false;

            // A second manual request for the same save returns the existing id instead of
            // creating another. A request for a different save drops the pending one and fails, so
            // no command is sent for the old save.
            if (_pendingRequestId is not null)
            {
                if (!string.Equals(
                    _pendingSaveFingerprint,
                    activeSaveFingerprint,
                    StringComparison.Ordinal))
                {
                    ClearPending();
                    return false;
                }

                requestId = _pendingRequestId;
                return true;
            }

            SetPending(_clock(), SyncNowRequestSource.Manual, activeSaveFingerprint);
            requestId = _pendingRequestId!;
            return true;
        }
    }

    public bool TryFlush(string activeSaveFingerprint, out SyncNowFlushResult? result)
    {
        lock (_gate)
        {
            result = null;
            if (_pendingRequestId is null)
                return false;

            // A pending request whose save fingerprint no longer matches is discarded rather than
            // sent.
            if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint) ||
                !string.Equals(
                    _pendingSaveFingerprint,
                    activeSaveFingerprint,
                    StringComparison.Ordinal))
            {
                ClearPending();
                return false;
            }

            var requestId = _pendingRequestId;
            var source = _pendingSource;
            var command = new
            {
                command = "syncNow",
                version = 1,
                saveFingerprint = _pendingSaveFingerprint,
                requestId,
                requestedAt = _pendingRequestedAt
            };
            // When the write fails, the request stays pending with its id and timestamp, so a
            // later TryFlush retries it.
            if (!_writer.TryWrite(command))
                return false;
            ClearPending();
            // The debounce window starts from the clock reading after the write; a window of 30
            // seconds, for example, blocks save-complete events until 30 seconds later.
            _nextAllowed = _clock().Add(_debounceWindow);
            result = new SyncNowFlushResult(requestId, source);
            return true;
        }
    }

    private void SetPending(DateTimeOffset now, SyncNowRequestSource source, string saveFingerprint)
    {
        _pendingRequestId = Guid.NewGuid().ToString("N");
        _pendingRequestedAt = now.UtcDateTime
            .ToString("O", CultureInfo.InvariantCulture);
        _pendingSaveFingerprint = saveFingerprint;
        _pendingSource = source;
    }

    /// <summary>
    /// The source is left in place because it is read only while a request id is pending, and
    /// SetPending always overwrites it.
    /// </summary>
    private void ClearPending()
    {
        _pendingRequestId = null;
        _pendingRequestedAt = null;
        _pendingSaveFingerprint = null;
    }
}
