namespace DraveVan.PhoneTile;

// Read-only source of the live game facts shown by the tile.
internal interface ILiveFactSource
{
    LiveRankReading ReadRank();
    LiveMoneyReading ReadMoney();
    LivePropertiesReading ReadProperties();
    /// <summary>
    /// A count of in-game days.
    /// </summary>
    int ReadElapsedDays();
}
