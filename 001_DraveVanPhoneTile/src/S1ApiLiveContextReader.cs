/*
 * Supplies the player's rank and day to a LiveContextRuntimeReader, which TryRead delegates to.
 * ReadRank returns null when LevelManager does not exist, while the day is read without any check.
 */
using DraveVan.BridgeContracts;
using S1API.GameTime;
using S1API.Leveling;

namespace DraveVan.PhoneTile;

internal static class S1ApiLiveContextReader
{
    private static readonly LiveContextRuntimeReader Reader = new(
        ReadRank,
        ReadDay);

    public static LiveContextSnapshot? TryRead() => Reader.TryRead();

    private static LiveContextRank? ReadRank() =>
        !LevelManager.Exists
            ? null
            : new LiveContextRank(LevelManager.Rank.ToString(), LevelManager.Tier);

    private static LiveContextDay ReadDay() =>
        new(TimeManager.ElapsedDays, TimeManager.CurrentDay.ToString());
}
