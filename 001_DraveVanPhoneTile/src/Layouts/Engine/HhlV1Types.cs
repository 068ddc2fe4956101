/*
 * Immutable records for a layout document, which holds a revision, a property code and a list of
 * placement targets, each with a native position, rotation and footprint tiles.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

using System.Collections.Generic;

public sealed record HhlV1FootprintTile(
    int TileIndex,
    int X,
    int Y);

/// <summary>
/// Records compare field by field, but the footprint list compares by reference.
/// </summary>
public sealed record HhlV1Target(
    string TargetId,
    string LayoutObjectId,
    string GameItemId,
    string PlacementClass,
    string GridId,
    string ParentTargetId,
    int NativeX,
    int NativeY,
    int NativeRotation,
    string RequiredConfiguration,
    IReadOnlyList<HhlV1FootprintTile> ProceduralFootprint);

public sealed record HhlV1Document(
    string Revision,
    string PropertyCode,
    IReadOnlyList<HhlV1Target> Targets,
    string ContentSha256);
