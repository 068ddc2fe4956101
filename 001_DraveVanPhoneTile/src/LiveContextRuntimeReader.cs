/*
 * Builds a LiveContextSnapshot from two injected delegates, one for rank and one for day. If a
 * delegate throws or returns null, its fields in the snapshot are null and the presentation leaves
 * those parts out.
 */
namespace DraveVan.PhoneTile;

public sealed record LiveContextRank(string RankName, int Tier);

public sealed record LiveContextDay(int ElapsedDays, string Weekday);

public sealed class LiveContextRuntimeReader
{
    private readonly Func<LiveContextRank?> _readRank;
    private readonly Func<LiveContextDay?> _readDay;

    public LiveContextRuntimeReader(
        Func<LiveContextRank?> readRank,
        Func<LiveContextDay?> readDay)
    {
        _readRank = readRank;
        _readDay = readDay;
    }

    public LiveContextSnapshot TryRead()
    {
        LiveContextRank? rank;
        // Exceptions are swallowed here, so a failing rank read does not stop the day read.
        try { rank = _readRank(); }
        catch { rank = null; }

        LiveContextDay? day;
        try { day = _readDay(); }
        catch { day = null; }

        return new LiveContextSnapshot(
            rank?.RankName,
            rank?.Tier,
            day?.ElapsedDays,
            day?.Weekday
        );
    }
}
