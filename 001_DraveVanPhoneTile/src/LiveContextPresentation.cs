/*
 * Turns a snapshot of rank, tier, elapsed days and weekday into one status line joined by " - ".
 * Parts that are missing or unknown are left out, and the result is null when no part is left.
 * ShouldRender compares a new line with the last one, using ordinal comparison, so a caller can
 * redraw only when the text changes.
 */
namespace DraveVan.PhoneTile;

public sealed record LiveContextSnapshot(
    string? RankName,
    int? Tier,
    int? ElapsedDays,
    string? Weekday
);

public static class LiveContextPresentation
{
    private static readonly IReadOnlyDictionary<string, string> RankLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["StreetRat"] = "Street Rat",
            ["Hoodlum"] = "Hoodlum",
            ["Peddler"] = "Peddler",
            ["Hustler"] = "Hustler",
            ["Bagman"] = "Bagman",
            ["Enforcer"] = "Enforcer",
            ["ShotCaller"] = "Shot Caller",
            ["BlockBoss"] = "Block Boss",
            ["Underlord"] = "Underlord",
            ["Baron"] = "Baron",
            ["Kingpin"] = "Kingpin",
        };

    private static readonly IReadOnlyDictionary<string, string> WeekdayLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Monday"] = "Monday",
            ["Tuesday"] = "Tuesday",
            ["Wednesday"] = "Wednesday",
            ["Thursday"] = "Thursday",
            ["Friday"] = "Friday",
            ["Saturday"] = "Saturday",
            ["Sunday"] = "Sunday",
        };

    /// <summary>
    /// Example: RankName "ShotCaller", Tier 3, ElapsedDays 12 and Weekday "Friday" give "Shot
    /// Caller III - Day 12 - Friday". A weekday missing from the table is dropped with no message,
    /// while an unknown rank name still shows text.
    /// </summary>
    public static string? Format(LiveContextSnapshot snapshot)
    {
        var components = new List<string>(3);
        var rank = FormatRank(snapshot.RankName, snapshot.Tier);
        if (rank is not null) components.Add(rank);
        if (snapshot.ElapsedDays is int elapsedDays)
            components.Add($"Day {elapsedDays}");
        if (snapshot.Weekday is not null
            && WeekdayLabels.TryGetValue(snapshot.Weekday, out var weekday))
        {
            components.Add(weekday);
        }

        return components.Count == 0
            ? null
            : string.Join(" - ", components);
    }

    public static bool ShouldRender(string? lastRendered, string? nextRendered)
        => !string.Equals(lastRendered, nextRendered, StringComparison.Ordinal);

    /// <summary>
    /// A null rank name leaves the rank part out, and an unknown name yields "Rank unavailable". A
    /// null tier or a tier of zero or less shows the label alone, and tiers 1 to 5 get a Roman
    /// numeral. Above 5, only Kingpin keeps the number, as in "Kingpin 7", and other ranks show the
    /// bare label.
    /// </summary>
    private static string? FormatRank(string? rankName, int? tier)
    {
        if (rankName is null) return null;
        if (!RankLabels.TryGetValue(rankName, out var label))
            return "Rank unavailable";

        if (tier is not > 0) return label;
        if (tier.Value <= 5) return $"{label} {RomanNumeral(tier.Value)}";
        return string.Equals(rankName, "Kingpin", StringComparison.Ordinal)
            ? $"{label} {tier.Value}"
            : label;
    }

    /// <summary>
    /// Only 1 to 5 are mapped, and FormatRank calls this only inside that range.
    /// </summary>
    private static string RomanNumeral(int value) => value switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        _ => "",
    };
}
