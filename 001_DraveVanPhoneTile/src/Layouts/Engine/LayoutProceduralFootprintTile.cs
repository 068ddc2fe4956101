namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>One live-derived procedural-grid world-tile coordinate recorded for a planned operation.</summary>
public sealed record LayoutProceduralFootprintTile(int TileIndex, int X, int Y);
