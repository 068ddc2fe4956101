/*
 * Describes a property's layout targets as a tree: a property holds floors, and a floor holds
 * grids. Each grid carries a rotation table plus lists of placeable and blocked cells, and each
 * cell pairs NativeX and NativeY with Row2 and Col2. Every array and string starts empty, so a
 * newly built object has no null members until a setter assigns one.
 */
namespace DraveVan.PhoneTile.Layouts.Targeting;

public sealed class GeneratedLayoutApplyCell
{
    public int NativeX { get; set; }
    public int NativeY { get; set; }
    public int Row2 { get; set; }
    public int Col2 { get; set; }
}

public sealed class GeneratedLayoutApplyRotation
{
    public int NativeDegrees { get; set; }
    public string LayoutRotation { get; set; } = string.Empty;
}

public sealed class GeneratedLayoutApplyGrid
{
    public string GridGuid { get; set; } = string.Empty;
    public string PropertyId { get; set; } = string.Empty;
    /// <summary>
    /// Repeats the index also held on GeneratedLayoutApplyFloor; nothing here keeps the two equal.
    /// </summary>
    public int FloorIndex { get; set; }
    public int RowOrigin2 { get; set; }
    public int ColOrigin2 { get; set; }
    public int RowFromX { get; set; }
    public int RowFromY { get; set; }
    public int ColFromX { get; set; }
    public int ColFromY { get; set; }
    public GeneratedLayoutApplyRotation[] RotationByNativeDegrees { get; set; } = new GeneratedLayoutApplyRotation[0];
    public GeneratedLayoutApplyCell[] PlaceableCells { get; set; } = new GeneratedLayoutApplyCell[0];
    public GeneratedLayoutApplyCell[] BlockedCells { get; set; } = new GeneratedLayoutApplyCell[0];
}

public sealed class GeneratedLayoutApplyFloor
{
    public int FloorIndex { get; set; }
    public GeneratedLayoutApplyGrid[] Grids { get; set; } = new GeneratedLayoutApplyGrid[0];
}

public sealed class GeneratedLayoutApplyProperty
{
    public string PropertyCode { get; set; } = string.Empty;
    public string PropertyId { get; set; } = string.Empty;
    public GeneratedLayoutApplyFloor[] Floors { get; set; } = new GeneratedLayoutApplyFloor[0];
}
