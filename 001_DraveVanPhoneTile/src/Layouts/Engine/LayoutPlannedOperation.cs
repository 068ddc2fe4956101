/*
 * Describes one planned placement as an immutable record whose positional values must be supplied
 * at construction.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutPlannedOperation(
	Guid OperationGuid,
	string LayoutObjectId,
	string GameItemId,
	LayoutPlacementClass PlacementClass,
	string GridGuid,
	int NativeX,
	int NativeY,
	int NativeRotation)
{
	/// <summary>
	/// These init-only extras are optional; configuration defaults to an empty string and the
	/// footprint to an empty collection.
	/// </summary>
	public string RequiredConfiguration { get; init; } = string.Empty;
	public Guid? ParentOperationGuid { get; init; }
	public string? HostTileOwnerGuid { get; init; }
	public IReadOnlyList<LayoutProceduralFootprintTile> ProceduralFootprint { get; init; } = [];
}
