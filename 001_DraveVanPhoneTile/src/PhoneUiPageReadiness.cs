namespace DraveVan.PhoneTile;

/// <summary>
/// Waits for the page's page.ready after each open. MarkReady comes from the add-on's handler
/// call, so the state is guarded by a lock.
/// </summary>
internal sealed class PhoneUiPageReadiness
{
    internal static readonly TimeSpan MountTimeout = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private PhoneUiPageReadinessState _state = PhoneUiPageReadinessState.AwaitingMount;
    // Null until the first open, so nothing times out before the page was ever shown.
    private DateTimeOffset? _deadline;

    internal void Begin(DateTimeOffset now)
    {
        lock (_gate)
        {
            _state = PhoneUiPageReadinessState.AwaitingMount;
            _deadline = now + MountTimeout;
        }
    }

    internal void MarkReady()
    {
        lock (_gate) _state = PhoneUiPageReadinessState.Ready;
    }

    /// <summary>True once per open whose page did not report ready in time.</summary>
    internal bool TryTakeTimeout(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_state != PhoneUiPageReadinessState.AwaitingMount
                || _deadline is not { } deadline
                || now < deadline)
                return false;
            _state = PhoneUiPageReadinessState.TimedOut;
            return true;
        }
    }
}
