using System.Linq;

namespace DraveVan.PhoneTile.Layouts.Targeting;

/// <summary>
/// The placement geometry of the properties a layout can be applied to: one floor with one grid
/// each, every cell placeable, the four right-angle rotations. It holds the motel room grid, the one
/// the reviewed primitive names; no geometry of the other properties ships with the code.
/// </summary>
public static class GeneratedLayoutApplyProperties
{
    public const string LayoutRevision = "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90";

    public static readonly GeneratedLayoutApplyProperty[] Properties = new[]
    {
        Property("motelroom", "motel_room", "efc3aaed-d40e-4075-8fc5-79664c851628", 8, 8),
    };

    /// <summary>
    /// Row2/Col2 are half-cell units: Col2 = 2x, Row2 = 2y.
    /// </summary>
    private static GeneratedLayoutApplyProperty Property(string code, string id, string gridGuid, int width, int height) => new()
    {
        PropertyCode = code,
        PropertyId = id,
        Floors = new[]
        {
            new GeneratedLayoutApplyFloor
            {
                FloorIndex = 0,
                Grids = new[]
                {
                    new GeneratedLayoutApplyGrid
                    {
                        GridGuid = gridGuid,
                        PropertyId = id,
                        ColFromX = 2,
                        RowFromY = 2,
                        RotationByNativeDegrees = new[] { 0, 90, 180, 270 }
                            .Select(degrees => new GeneratedLayoutApplyRotation { NativeDegrees = degrees, LayoutRotation = "r" + degrees })
                            .ToArray(),
                        PlaceableCells = Enumerable.Range(0, width)
                            .SelectMany(x => Enumerable.Range(0, height).Select(y =>
                                new GeneratedLayoutApplyCell { NativeX = x, NativeY = y, Col2 = 2 * x, Row2 = 2 * y }))
                            .ToArray(),
                    },
                },
            },
        },
    };
}
