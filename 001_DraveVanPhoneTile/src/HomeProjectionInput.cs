/*
 * Groups bridge status, manual sync state, live context, several counts and an optional action
 * message into one record.
 */
namespace DraveVan.PhoneTile;

internal sealed record HomeProjectionInput(
    BridgeStatus Bridge,
    ManualSyncViewState ManualSync,
    LiveContextSnapshot LiveContext,
    int CommunityCount,
    int DiscoveredCount,
    int SavedCount,
    int PhoneCount,
    int AdvisorUnread,
    string? ActionMessage = null);
