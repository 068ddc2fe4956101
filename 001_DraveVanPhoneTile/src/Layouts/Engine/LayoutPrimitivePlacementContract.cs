/*
 * Immutable records describe layout placement: catalog items, reviewed targets grouped per
 * property code by a placement scope, and primitive operations. Targets and operations carry
 * native coordinates, rotation, required configuration, an optional host tile owner and a
 * procedural footprint. Targets point to a parent by target id, operations by parent operation
 * guid.
 */
using System;
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutRuntimeCatalogItem(
    string GameItemId,
    LayoutPlacementClass PlacementClass,
    string? ParentGameItemId = null);

public sealed record ReviewedPrimitiveTarget(string TargetId,
    string GameItemId,
    LayoutPlacementClass PlacementClass,
    string? ParentTargetId,
    int NativeX,
    int NativeY,
    int NativeRotation,
    string RequiredConfiguration)
{
    public string LayoutObjectId { get; init; } = "";
    public string GridId { get; init; }
    public string TargetKey { get; init; }
    public string? HostTileOwnerGuid { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so a target built without a footprint can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<LayoutProceduralFootprintTile> ProceduralFootprint { get; init; } =
        Array.Empty<LayoutProceduralFootprintTile>();
}

public sealed record ReviewedPrimitivePlacementScope(
    string PropertyCode,
    IReadOnlyList<ReviewedPrimitiveTarget> Targets)
{
    /// <summary>
    /// Passes the given list reference straight to the constructor, without copying or validating
    /// it.
    /// </summary>
    public static ReviewedPrimitivePlacementScope Create(string propertyCode,
        IReadOnlyList<ReviewedPrimitiveTarget> targets) =>
        new(propertyCode, targets);
}

public sealed record LayoutPrimitiveOperation(Guid OperationGuid,
    string LayoutObjectId,
    LayoutPlacementClass PlacementClass,
    Guid? ParentOperationGuid)
{
    /// <summary>
    /// String properties default to empty strings rather than null when not set in an initializer.
    /// </summary>
    public string GameItemId { get; init; } = "";
    public string GridOrSurfaceId { get; init; } = "";
    public int NativeX { get; init; }
    public int NativeY { get; init; }
    public int NativeRotation { get; init; }
    public string RequiredConfiguration { get; init; } = "";
    public string? HostTileOwnerGuid { get; init; }
    public IReadOnlyList<LayoutProceduralFootprintTile> ProceduralFootprint { get; init; } =
        Array.Empty<LayoutProceduralFootprintTile>();
}
