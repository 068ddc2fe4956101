/*
 * Immutable records hold what a layouts screen shows: a layout's detail counts and cost, a
 * readiness state, and a screen record that bundles layout rows, owned properties, the selection,
 * and apply, capture and legacy status. Records compare by value, so a changed screen state is a
 * new instance.
 */
using System;
using System.Collections.Generic;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile;

internal sealed record LayoutDetailViewModel(
    int GrowingCount,
    int ChemistryCount,
    int StorageCount,
    int LogisticsCount,
    int TotalObjectCount,
    long EstCostCents,
    string Revision);

/// <summary>
/// ShortfallCents, like EstCostCents, is whole cents in a long.
/// </summary>
internal sealed record LayoutReadinessViewModel(string State, long ShortfallCents);

internal sealed record LayoutsScreenViewModel(
    string Segment,
    IReadOnlyList<LayoutRowViewModel> Mine,
    IReadOnlyList<LayoutRowViewModel> Community,
    string SyncState,
    IReadOnlyList<OwnedPropertyViewModel> OwnedProperties,
    string TargetPropertyCode,
    string SelectedLayoutId,
    LayoutDetailViewModel SelectedLayoutDetail,
    LayoutReadinessViewModel IndicativeReadiness)
{
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<LayoutLegacyDescription> LegacyPending { get; init; } = Array.Empty<LayoutLegacyDescription>();
    public string LegacyIntegrityError { get; init; }
    public LayoutActiveApplyViewModel ActiveApply { get; init; }
    public LayoutPendingConfirmViewModel PendingConfirm { get; init; }
    public string ApplyError { get; init; }
    public string ApplyInstruction { get; init; }
    public LayoutMutationViewModel LayoutMutation { get; init; }
    /// <summary>
    /// Starts as "idle" unless an initializer sets it.
    /// </summary>
    public string CaptureStatus { get; init; } = "idle";
    public string CaptureMessage { get; init; }
}
