/*
 * Keeps high-water marks so the merged rank, elapsed days and owned count never drop below a value
 * already reported. Each merge chooses among the disk reading, the stored floor and the runtime
 * reading. NotifyRotation, which the constructor also runs, clears the floors and marks rank,
 * elapsed days, properties and money as awaiting a runtime baseline. Callers test a domain with
 * PeekRuntimeBaseline and clear it with CommitRuntimeBaseline.
 */
using System;
using System.Collections.Generic;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

internal sealed class LiveFactBaseline
{
    private RankQuartet? _rankFloor;
    private int? _elapsedDaysFloor;
    private int? _ownedCountFloor;
    private readonly HashSet<LiveFactDomain> _baselinePending = new();
    internal LiveFactBaseline() => NotifyRotation();

    internal void NotifyRotation()
    {
        _rankFloor = null;
        _elapsedDaysFloor = null;
        _ownedCountFloor = null;
        _baselinePending.Clear();
        _baselinePending.Add(LiveFactDomain.Rank);
        _baselinePending.Add(LiveFactDomain.ElapsedDays);
        _baselinePending.Add(LiveFactDomain.Properties);
        _baselinePending.Add(LiveFactDomain.Money);
    }
    internal bool PeekRuntimeBaseline(LiveFactDomain domain) => _baselinePending.Contains(domain);

    internal void CommitRuntimeBaseline(LiveFactDomain domain) => _baselinePending.Remove(domain);

    /// <summary>
    /// Follows the same order as MergeInt, ranking by total XP and then by tier. Runtime also wins
    /// an exact tie, so its label and Xp replace an equally ranked reading.
    /// </summary>
    internal (RankQuartet? Value, bool Overlaid) MergeRank(RankQuartet? disk, RankQuartet? runtime)
    {
        RankQuartet? chosen = null;
        var overlaid = false;
        if (disk is not null) chosen = disk;
        if (_rankFloor is not null && (chosen is null || Beats(_rankFloor, chosen))) { chosen = _rankFloor; overlaid = true; }
        if (runtime is not null && (chosen is null || Beats(runtime, chosen) || Ties(runtime, chosen)))
        { chosen = runtime; overlaid = true; }
        if (chosen is not null) _rankFloor = chosen;
        return (chosen, overlaid && chosen is not null);
    }

    internal (int? Value, bool Overlaid) MergeElapsedDays(int? disk, int? runtime) =>
        MergeInt(ref _elapsedDaysFloor, disk, runtime);

    internal (int? Value, bool Overlaid) MergeOwnedCount(int? disk, int? runtime) =>
        MergeInt(ref _ownedCountFloor, disk, runtime);

    /// <summary>
    /// Disk is the starting choice, the floor replaces it only when strictly larger, and runtime
    /// replaces the choice when greater or equal; the result becomes the new floor. Example: disk
    /// 10, floor 12, runtime 11 gives 12 overlaid, and disk 10, floor 10, no runtime gives 10 not
    /// overlaid.
    /// </summary>
    private static (int? Value, bool Overlaid) MergeInt(ref int? floor, int? disk, int? runtime)
    {
        int? chosen = null;
        var overlaid = false;
        if (disk.HasValue) chosen = disk;
        if (floor.HasValue && (!chosen.HasValue || floor.Value > chosen.Value)) { chosen = floor; overlaid = true; }
        if (runtime.HasValue && (!chosen.HasValue || runtime.Value >= chosen.Value))
        { chosen = runtime; overlaid = true; }
        if (chosen.HasValue) floor = chosen;
        return (chosen, overlaid && chosen.HasValue);
    }

    private static bool Beats(RankQuartet a, RankQuartet b) =>
        a.TotalXp > b.TotalXp || (a.TotalXp == b.TotalXp && a.Tier > b.Tier);
    private static bool Ties(RankQuartet a, RankQuartet b) => a.TotalXp == b.TotalXp && a.Tier == b.Tier;
}
