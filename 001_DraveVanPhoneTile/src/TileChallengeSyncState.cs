/*
 * Declares sync request sources and possible challenge sync states for tiles.
 */
namespace DraveVan.PhoneTile;

internal enum SyncNowRequestSource { SaveComplete, Manual }

public enum TileChallengeSyncState
{
    NoCurrentChallenge,
    Echoed,
    Unchanged,
    Withdrawn,
    Unavailable,
    Absent,
}
