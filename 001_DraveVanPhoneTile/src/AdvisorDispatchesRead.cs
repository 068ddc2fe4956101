namespace DraveVan.PhoneTile;

/// <summary>
/// One displayable advisor dispatch: persona label and local time are already formatted.
/// </summary>
public sealed record AdvisorDispatchMessage(
    string Id,
    string PersonaLabel,
    string LocalTimestamp,
    string Headline,
    string Body);

/// <summary>
/// The advisor dispatch cache as read for the active save; ScopeGeneration, Revision and
/// CapturedAt are null unless the file was read.
/// </summary>
public sealed record AdvisorDispatchesRead(
    AdvisorDispatchesReadState State,
    string? ScopeGeneration,
    string? Revision,
    DateTimeOffset? CapturedAt,
    IReadOnlyList<AdvisorDispatchMessage> Messages,
    string StatusText);

/// <summary>
/// What the app shows for the inbox: the read, its read/notified state and the unread count.
/// </summary>
public sealed record AdvisorDispatchesViewState(
    AdvisorDispatchesReadState State,
    IReadOnlyList<AdvisorDispatchMessage> Messages,
    AdvisorDispatchesUiSnapshot? UiState,
    int UnreadCount,
    string StatusText,
    bool StorageAvailable);

internal sealed record AdvisorDispatchesHostView(
    AdvisorDispatchesRead Cache,
    AdvisorDispatchesUiSnapshot? UiState,
    int UnreadCount,
    bool StorageAvailable);
