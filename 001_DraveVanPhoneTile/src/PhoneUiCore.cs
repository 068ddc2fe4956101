/*
 * Publishes UI state revisions to a callback supplied by the caller, and separately turns raw
 * visibility readings into open and close edges. OnUpdate prefers a revision the coordinator has
 * pending and falls back to the current revision when RequestPublication asked for a republish. A
 * failed emit re-arms that request once per revision, and only the first failure after a success
 * is flagged for logging. Calling OnUpdate from inside the callback throws.
 */
using System;

namespace DraveVan.PhoneTile;

internal sealed class PhoneUiUpdatePump
{
    private readonly PhoneUiStateCoordinator _state;
    private bool _isUpdating;
    private bool _publicationRequested;
    /// <summary>
    /// Last revision whose emit failed. A second failure of the same revision does not re-arm the
    /// request, but RequestPublication clears this field, so an explicit request earns a new retry.
    /// </summary>
    private long? _failedRevision;
    private bool _failureReported;
    /// <summary>
    /// Holds the exception thrown by a nested OnUpdate so the outer call can recognise it and
    /// rethrow it, instead of reporting it as a failed publication.
    /// </summary>
    private InvalidOperationException? _reentryException;

    public PhoneUiUpdatePump(PhoneUiStateCoordinator state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    public void RequestPublication()
    {
        _publicationRequested = true;
        _failedRevision = null;
    }

    public PhoneUiUpdateOutcome OnUpdate(Action<long> emitRevision)
    {
        if (emitRevision == null)
            throw new ArgumentNullException(nameof(emitRevision));
        if (_isUpdating)
        {
            _reentryException = new InvalidOperationException(
                "Phone UI update publication cannot be reentered.");
            throw _reentryException;
        }

        var pending = _state.TryTakePendingRevision(out var revision);
        if (!pending && !_publicationRequested)
            return new PhoneUiUpdateOutcome(PhoneUiUpdateStatus.Idle, false);
        if (!pending)
            revision = _state.Current.Revision;

        // The request is cleared before emitting, so a request made during the callback survives
        // for the next update.
        _publicationRequested = false;
        _isUpdating = true;
        try
        {
            emitRevision(revision);
            _failedRevision = null;
            _failureReported = false;
            return new PhoneUiUpdateOutcome(PhoneUiUpdateStatus.Published, false);
        }
        catch (InvalidOperationException exception) when (ReferenceEquals(exception, _reentryException))
        {
            throw;
        }
        catch
        {
            // The pump keeps the accepted snapshot retryable once while recording the failure
            // as a product outcome.
            if (_failedRevision != revision)
            {
                _failedRevision = revision;
                _publicationRequested = true;
            }
            var shouldLog = !_failureReported;
            _failureReported = true;
            return new PhoneUiUpdateOutcome(PhoneUiUpdateStatus.Failed, shouldLog);
        }
        finally
        {
            // Runs on every exit path, including the rethrow, so a failed or reentered call never
            // leaves the pump marked as updating.
            _reentryException = null;
            _isUpdating = false;
        }
    }
}

internal sealed class PhoneUiVisibilityTransition
{
    private bool _visible;

    internal bool IsVisible => _visible;

    /// <summary>
    /// Reports only changes. The stored state starts hidden, so an initial false gives Unchanged
    /// and an initial true gives Opened.
    /// </summary>
    internal PhoneUiVisibility Observe(bool visible)
    {
        if (visible == _visible)
            return PhoneUiVisibility.Unchanged;
        _visible = visible;
        return visible
            ? PhoneUiVisibility.Opened
            : PhoneUiVisibility.Closed;
    }

    /// <summary>
    /// Returns to hidden without reporting Closed.
    /// </summary>
    internal void Reset()
    {
        _visible = false;
    }
}
