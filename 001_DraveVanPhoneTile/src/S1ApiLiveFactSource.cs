/*
 * Implements ILiveFactSource by reading rank and XP, cash, online balance and net worth, owned
 * property and business codes, and elapsed days directly from the game API on each call. Only
 * ReadRank checks that its manager exists, throwing InvalidOperationException if it does not.
 */
using S1API.Property;

namespace DraveVan.PhoneTile;

internal sealed class S1ApiLiveFactSource : ILiveFactSource
{
    public LiveRankReading ReadRank()
    {
        if (!S1API.Leveling.LevelManager.Exists)
            throw new InvalidOperationException("LevelManager unavailable.");

        return new LiveRankReading(
            S1API.Leveling.LevelManager.Rank.ToString(),
            S1API.Leveling.LevelManager.Tier,
            S1API.Leveling.LevelManager.XP,
            S1API.Leveling.LevelManager.TotalXP);
    }

    public LiveMoneyReading ReadMoney() =>
        new(
            S1API.Money.Money.GetCashBalance(),
            S1API.Money.Money.GetOnlineBalance(),
            S1API.Money.Money.GetNetWorth());

    public LivePropertiesReading ReadProperties()
    {
        // Each call copies the owned property and business codes into new arrays, taken separately
        // from the two managers.
        var properties = PropertyManager.GetOwnedProperties()
            .Select(wrapper => wrapper.PropertyCode)
            .ToArray();
        var businesses = BusinessManager.GetOwnedBusinesses()
            .Select(wrapper => wrapper.PropertyCode)
            .ToArray();
        return new LivePropertiesReading(properties, businesses);
    }

    public int ReadElapsedDays() => S1API.GameTime.TimeManager.ElapsedDays;
}
