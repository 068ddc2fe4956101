/*
 * Tracks save loads and rank-ups as a dirty flag, and reads live facts from an ILiveFactSource
 * into a LiveOverlayFacts. At least one load must be accepted before TryObserve reports facts.
 * Each accepted load raises the epoch that is returned along with the facts. Rank, days,
 * properties and money are each read and checked in their own try block, so a reading that throws
 * or falls outside its range drops only that group.
 */
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed class LiveFactObserver
{
    /// <summary>
    /// Load notifications that arrive closer together than this count as a single load.
    /// </summary>
    internal static readonly TimeSpan LoadDedupeWindow = TimeSpan.FromSeconds(5);

    private readonly ILiveFactSource _source;
    private readonly Func<DateTimeOffset> _now;
    private int _loadEpoch;
    private DateTimeOffset? _lastAcceptedLoad;
    private bool _dirty;

    internal LiveFactObserver(
        ILiveFactSource source,
        Func<DateTimeOffset>? now = null)
    {
        _source = source;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal int LoadEpoch => _loadEpoch;

    /// <summary>
    /// The window is measured from the last accepted load, and rejected calls do not move it. With
    /// notifications every 3s at t=0, 3, 6, 9 and 12, the loads at 0, 6 and 12 are accepted, and
    /// the epoch goes 1, 2, 3.
    /// </summary>
    internal bool NotifyLoadComplete()
    {
        var now = _now();
        if (_lastAcceptedLoad is { } previous
            && now - previous < LoadDedupeWindow)
            return false;

        _lastAcceptedLoad = now;
        _loadEpoch++;
        _dirty = true;
        return true;
    }

    internal void NotifyRankUp() => _dirty = true;

    /// <summary>
    /// Reading the flag also clears it, so a set flag reports true once and then stays false until
    /// the next load or rank-up.
    /// </summary>
    internal bool TakeDirty()
    {
        var value = _dirty;
        _dirty = false;
        return value;
    }

    /// <summary>
    /// Before the first accepted load this returns false with empty facts. After that it returns
    /// true even if every group was rejected, so callers must check each fact for null.
    /// </summary>
    internal bool TryObserve(out int loadEpoch, out LiveOverlayFacts facts)
    {
        loadEpoch = _loadEpoch;
        facts = new LiveOverlayFacts();
        if (_loadEpoch < 1) return false;

        try
        {
            var rank = _source.ReadRank();
            // The rank name must not be blank and must be at most 32 characters, the tier must be
            // at least 1, and both XP values must be non-negative. If any check fails, Rank stays
            // unset.
            if (!string.IsNullOrWhiteSpace(rank.RankName)
                && rank.RankName.Length <= 32
                && rank.Tier >= 1
                && rank.Xp >= 0
                && rank.TotalXp >= 0)
            {
                facts.Rank = new LiveRankFact
                {
                    RankName = rank.RankName,
                    Tier = rank.Tier,
                    Xp = rank.Xp,
                    TotalXp = rank.TotalXp,
                };
            }
        }
        catch { }

        try
        {
            var days = _source.ReadElapsedDays();
            if (days >= 0) facts.ElapsedDays = new LiveElapsedDaysFact { Value = days };
        }
        catch { }

        // An exception from the source or from normalization leaves Properties null.
        try { facts.Properties = NormalizeProperties(_source.ReadProperties()); }
        catch { facts.Properties = null; }

        try
        {
            var money = _source.ReadMoney();
            // Cash and online balance must be finite and lie in [0, 1e9), and net worth may be
            // negative but must lie within (-1e9, 1e9). All three must pass, or Money stays unset.
            if (IsMoneyValue(money.CashOnHand)
                && IsMoneyValue(money.OnlineBalance)
                && IsNetWorthValue(money.NetWorth))
            {
                facts.Money = new LiveMoneyFact
                {
                    CashOnHand = new LiveMoneyValue
                    {
                        Scope = "player",
                        Value = Round2(money.CashOnHand),
                    },
                    OnlineBalance = new LiveMoneyValue
                    {
                        Scope = "shared",
                        Value = Round2(money.OnlineBalance),
                    },
                    NetWorth = new LiveMoneyValue
                    {
                        Scope = "shared",
                        Value = Round2(money.NetWorth),
                    },
                };
            }
        }
        catch { facts.Money = null; }

        return true;
    }

    /// <summary>
    /// Returns null for the whole reading if either list is too long, any code fails normalization,
    /// or a code repeats within its own list. Business codes are also merged into the property set,
    /// so a code that appears in both lists counts once. The merged set is capped at 64, and both
    /// output lists are sorted ordinally.
    /// </summary>
    private static LivePropertiesFact? NormalizeProperties(LivePropertiesReading reading)
    {
        if (reading.RawPropertyCodes.Count > 64
            || reading.RawBusinessCodes.Count > 32)
            return null;

        var properties = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in reading.RawPropertyCodes)
        {
            var code = NormalizeCode(raw);
            if (code is null || !properties.Add(code)) return null;
        }

        var businesses = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in reading.RawBusinessCodes)
        {
            var code = NormalizeCode(raw);
            if (code is null || !businesses.Add(code)) return null;
            properties.Add(code); // union without reflection/linear scans
        }
        if (properties.Count > 64) return null;

        var fact = new LivePropertiesFact();
        foreach (var code in properties) fact.Codes.Add(code);
        fact.Codes.Sort(StringComparer.Ordinal);
        foreach (var code in businesses) fact.BusinessCodes.Add(code);
        fact.BusinessCodes.Sort(StringComparer.Ordinal);
        return fact;
    }

    /// <summary>
    /// Trims the code and lower-cases it, then requires 1 to 48 characters and a pass from the
    /// serializer's canonical-code check. For example, " Motel " becomes "motel" if that form
    /// passes.
    /// </summary>
    internal static string? NormalizeCode(string? raw)
    {
        var code = raw?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(code) || code.Length > 48) return null;
        return LiveOverlaySerializer.IsCanonicalCode(code) ? code : null;
    }

    private static bool IsMoneyValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value)
        && value >= 0 && value < 1_000_000_000;

    private static bool IsNetWorthValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value)
        && value > -1_000_000_000 && value < 1_000_000_000;

    /// <summary>
    /// Midpoints round away from zero, for example 2.125 becomes 2.13 and -2.125 becomes -2.13.
    /// </summary>
    private static double Round2(double value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

internal readonly record struct LiveRankReading(
    string RankName,
    int Tier,
    int Xp,
    int TotalXp);

internal readonly record struct LiveMoneyReading(
    double CashOnHand,
    double OnlineBalance,
    double NetWorth);

internal sealed record LivePropertiesReading(
    IReadOnlyList<string> RawPropertyCodes,
    IReadOnlyList<string> RawBusinessCodes);
