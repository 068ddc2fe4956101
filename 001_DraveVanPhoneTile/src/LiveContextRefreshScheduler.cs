/*
 * Limits refreshes: Take grants one when the caller says it is dirty, on the first call, or once
 * the fallback interval has passed since the last grant. Each grant moves the next fallback time
 * to now plus the interval.
 */
namespace DraveVan.PhoneTile;

internal sealed class LiveContextRefreshScheduler
{
    private readonly TimeSpan _fallbackInterval;
    private DateTimeOffset? _nextFallbackAt;

    internal LiveContextRefreshScheduler(TimeSpan fallbackInterval)
    {
        _fallbackInterval = fallbackInterval;
    }

    internal bool Take(DateTimeOffset now, bool dirty)
    {
        if (!dirty && _nextFallbackAt is { } nextFallbackAt && now < nextFallbackAt)
            return false;

        _nextFallbackAt = now + _fallbackInterval;
        return true;
    }
}
