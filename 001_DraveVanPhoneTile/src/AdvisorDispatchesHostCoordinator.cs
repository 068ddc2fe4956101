namespace DraveVan.PhoneTile;

/// <summary>
/// Joins the dispatch cache of the active save with its read/notified state: counts unread,
/// notifies each dispatch once, and marks the displayed ones read when the inbox opens.
/// </summary>
internal sealed class AdvisorDispatchesHostCoordinator
{
    private readonly Func<DateTimeOffset, string, AdvisorDispatchesRead> _read;
    private readonly AdvisorDispatchesUiState _uiState;
    private readonly AdvisorDispatchesNotificationCoordinator _notifications;
    private string? _saveFingerprint;

    internal AdvisorDispatchesHostCoordinator(
        Func<DateTimeOffset, string, AdvisorDispatchesRead> read,
        AdvisorDispatchesUiState uiState,
        AdvisorDispatchesNotificationCoordinator notifications)
    {
        _read = read;
        _uiState = uiState;
        _notifications = notifications;
    }

    internal void ObserveSaveScope(string? saveFingerprint) => _saveFingerprint = saveFingerprint;

    internal AdvisorDispatchesHostView Poll(DateTimeOffset now) => Refresh(now, markRead: false);

    internal AdvisorDispatchesHostView OpenInbox(DateTimeOffset now) => Refresh(now, markRead: true);

    private AdvisorDispatchesHostView Refresh(DateTimeOffset now, bool markRead)
    {
        var read = _read(now, _saveFingerprint ?? "");
        // Without a read file there is no scope to keep state for.
        if (read.ScopeGeneration is null)
        {
            return new AdvisorDispatchesHostView(read, null, 0, true);
        }

        var ids = read.Messages.Select(message => message.Id).ToHashSet(StringComparer.Ordinal);
        var load = _uiState.Load(_saveFingerprint!, read.ScopeGeneration, ids);
        var state = load.State;
        var storageAvailable = load.StorageAvailable;
        // Notifying needs a trustworthy notified list, or every poll would notify again.
        if (storageAvailable)
        {
            var shown = _notifications.Notify(
                read.Messages.Where(message => !state.NotifiedIds.Contains(message.Id, StringComparer.Ordinal)));
            if (shown.Count > 0)
            {
                storageAvailable = _uiState.TryMarkNotified(state, shown, ids, out state);
            }
        }
        if (markRead)
        {
            storageAvailable &= _uiState.TryMarkRead(state, ids, ids, out state);
        }
        return new AdvisorDispatchesHostView(
            read,
            state,
            AdvisorDispatchesUiState.CountUnread(read.Messages, state),
            storageAvailable);
    }
}

/// <summary>
/// Shows each new dispatch as a game notification and reports which ones were shown.
/// </summary>
internal sealed class AdvisorDispatchesNotificationCoordinator
{
    private readonly IAdvisorDispatchNotificationSink _sink;

    internal AdvisorDispatchesNotificationCoordinator(IAdvisorDispatchNotificationSink sink)
    {
        _sink = sink;
    }

    internal IReadOnlyList<string> Notify(IEnumerable<AdvisorDispatchMessage> messages)
    {
        var shown = new List<string>();
        foreach (var message in messages)
        {
            if (_sink.TryShow(message.PersonaLabel + ": " + message.Headline))
            {
                shown.Add(message.Id);
            }
        }
        return shown;
    }
}
