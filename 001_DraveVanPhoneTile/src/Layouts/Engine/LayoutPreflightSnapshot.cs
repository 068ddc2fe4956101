/*
 * Carries the result of a preflight run: either a failure code, or a snapshot of what was checked,
 * including ordered operations, items, prices and the runtime observation.
 */
using System;
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutPreflightSnapshot(
    string SaveFingerprint,
    string PropertyCode,
    int ObjectCount,
    IReadOnlyList<Guid> OrderedOperationGuids,
    string CatalogRevision,
    string LayoutRevision,
    string ContentSha256,
    long TotalCents,
    long BalanceCents,
    LayoutApplyRuntimeTuple RuntimeTuple,
    bool IsHost,
    long PreflightSequence,
    IReadOnlyList<LayoutLiveItem> Items,
    IReadOnlyList<string> OrderedLayoutObjectIds)
{
    /// <summary>
    /// Defaults to empty, so a snapshot built without this initializer carries no durable
    /// operations.
    /// </summary>
    public IReadOnlyList<LayoutDurableOperation> OrderedDurableOperations { get; init; } =
        Array.Empty<LayoutDurableOperation>();
}

public sealed record LayoutPreflightResult(string? FailureCode, LayoutPreflightSnapshot? Snapshot)
{
    /// <summary>
    /// Success requires both a null failure code and a snapshot; each of the two factories sets
    /// exactly one of them.
    /// </summary>
    public bool Succeeded => FailureCode is null && Snapshot is not null;

    public static LayoutPreflightResult Failed(string code) => new(code, null);

    public static LayoutPreflightResult Accepted(LayoutPreflightSnapshot snapshot) => new(null, snapshot);
}
