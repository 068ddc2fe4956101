namespace DraveVan.BridgeMod;

/// <summary>
/// The canonical rank label shared by the disk snapshot and the runtime overlay: the game's rank
/// name (StreetRat … Kingpin), matched ignoring case, spaces and underscores.
/// </summary>
internal static class RankLabelNormalizer
{
    internal static readonly string[] Ranks =
    {
        "StreetRat", "Hoodlum", "Peddler", "Hustler", "Bagman", "Enforcer",
        "ShotCaller", "BlockBoss", "Underlord", "Baron", "Kingpin",
    };

    /// <summary>
    /// Null for an unknown name or a tier below 1, e.g. ("street rat", 2) gives "StreetRat".
    /// </summary>
    public static string? Normalize(string? rankName, int tier)
    {
        if (rankName is null || tier < 1) return null;
        var key = string.Concat(rankName.Where(c => c is not (' ' or '_' or '-')));
        return Array.Find(Ranks, rank => string.Equals(rank, key, StringComparison.OrdinalIgnoreCase));
    }
}
