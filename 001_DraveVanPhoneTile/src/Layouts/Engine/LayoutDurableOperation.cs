/*
 * Holds one placement operation as an immutable positional record with value equality; the parent
 * operation and host tile owner may be null.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutDurableOperation(
	Guid OperationGuid,
	string LayoutObjectId,
	string GameItemId,
	LayoutPlacementClass PlacementClass,
	string GridOrSurfaceId,
	int NativeX,
	int NativeY,
	int NativeRotation,
	string RequiredConfiguration,
	Guid? ParentOperationGuid,
	string? HostTileOwnerGuid,
	IReadOnlyList<LayoutProceduralFootprintTile> ProceduralFootprint);
