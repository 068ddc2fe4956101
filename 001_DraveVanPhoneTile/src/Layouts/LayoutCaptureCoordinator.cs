/*
 * Sequences a layout capture in three steps. BeginCapture refuses while an apply is running or
 * another capture is pending, asks the host to save, and records the property code with the
 * current save generation. OnSaveComplete finalizes only on a strictly later generation, so the
 * snapshot reads the state written by the requested save. Tick fails a pending capture once the
 * timeout elapses. At most one capture is pending at a time, held in a single record.
 */
namespace DraveVan.PhoneTile.Layouts;

/// <summary>
/// Pure capture sequencing owned by the mod coordinator. A capture flushes
/// observed state once, then readback must reflect a later save generation
/// before the source is snapshotted. Pure for tests.
/// </summary>
internal sealed class LayoutCaptureCoordinator
{
    /// <summary>
    /// Generation is the save generation seen when the capture began, and RequestedAt is the start
    /// point for the timeout.
    /// </summary>
    private record Pending(string PropertyCode, long Generation, DateTimeOffset RequestedAt);

    private readonly Func<bool> _requestSave;
    private readonly Func<string, LayoutCaptureResult> _finalizeCapture;
    private readonly Func<bool> _isApplyActive;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Non-null exactly while a capture waits for its save; Status and PendingPropertyCode are
    /// derived from it.
    /// </summary>
    private Pending? _pending;

    public LayoutCaptureCoordinator(
        Func<bool> requestSave,
        Func<string, LayoutCaptureResult> finalizeCapture,
        Func<bool> isApplyActive,
        TimeSpan timeout)
    {
        _requestSave = requestSave;
        _finalizeCapture = finalizeCapture;
        _isApplyActive = isApplyActive;
        _timeout = timeout;
    }

    public LayoutCaptureStatus Status =>
        _pending is null ? LayoutCaptureStatus.Idle : LayoutCaptureStatus.Saving;

    public string? PendingPropertyCode => _pending?.PropertyCode;

    public LayoutCaptureResult BeginCapture(string propertyCode, long currentGeneration, DateTimeOffset now)
    {
        // The checks run in this order, so an active apply is reported even when a capture is
        // already pending, and neither rejection requests a save.
        if (_isApplyActive())
        {
            return new LayoutCaptureResult(null, "CAPTURE_APPLY_ACTIVE", false);
        }

        if (_pending is not null)
        {
            return new LayoutCaptureResult(null, "CAPTURE_ALREADY_PENDING", false);
        }

        // A failed save request records nothing, so the caller can try again at once.
        if (!_requestSave())
        {
            return new LayoutCaptureResult(null, "CAPTURE_SAVE_FAILED", false);
        }

        _pending = new Pending(propertyCode, currentGeneration, now);
        return new LayoutCaptureResult(null, null, true);
    }

    /// <summary>Returns the completed capture once the save generation passes; null while waiting.</summary>
    public LayoutCaptureResult? OnSaveComplete(long generation)
    {
        // Requires a strictly newer generation: for a capture begun at generation 5, a completion
        // reporting 5 is ignored and 6 finalizes it.
        if (_pending is null || generation <= _pending.Generation)
        {
            return null;
        }

        var propertyCode = _pending.PropertyCode;
        // Pending is cleared before finalizing, so a repeated completion cannot finalize the same
        // capture twice.
        _pending = null;
        var result = _finalizeCapture(propertyCode);
        if (result.Row is null && result.Error is null)
        {
            return new LayoutCaptureResult(null, "CAPTURE_EMPTY", false);
        }

        return result;
    }

    /// <summary>Failure-only timeout.</summary>
    public LayoutCaptureResult? Tick(DateTimeOffset now)
    {
        // With a 10 second timeout, Tick returns null until exactly 10 seconds have passed, then
        // fails, because the comparison is strictly less-than.
        if (_pending is null || now - _pending.RequestedAt < _timeout)
        {
            return null;
        }

        _pending = null;
        return new LayoutCaptureResult(null, "CAPTURE_SAVE_TIMEOUT", false);
    }
}
