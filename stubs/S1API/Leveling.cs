// Stands in for S1API's leveling wrapper (S1API.Leveling: LevelManager, Rank, FullRank); the host fills it.
namespace S1API.Leveling;

public enum Rank
{
    StreetRat,
    Hoodlum,
    Peddler,
    Hustler,
    Bagman,
    Enforcer,
    ShotCaller,
    BlockBoss,
    Underlord,
    Baron,
    Kingpin
}

public readonly record struct FullRank(Rank Rank, int Tier);

public static class LevelManager
{
    public static bool Exists { get; internal set; }
    public static Rank Rank { get; internal set; }
    public static int Tier { get; internal set; }
    public static int XP { get; internal set; }
    public static int TotalXP { get; internal set; }

    /// <summary>Raised with the old and the new rank when the player ranks up.</summary>
    public static event Action<FullRank, FullRank>? OnRankUp;

    internal static void RaiseRankUp(FullRank old, FullRank @new) => OnRankUp?.Invoke(old, @new);
}
