using System.Linq;

namespace DraveVan.PhoneTile.Layouts.Targeting;

/// <summary>
/// The placement geometry of the properties a layout can be applied to: one floor with one grid
/// each, every cell placeable, the four right-angle rotations. Grid GUIDs and sizes are those of
/// the game the tile runs on; the motel room grid is the one the reviewed primitive names.
/// </summary>
public static class GeneratedLayoutApplyProperties
{
    public const string LayoutRevision = "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90";

    public static readonly GeneratedLayoutApplyProperty[] Properties = new[]
    {
        Property("motelroom", "motel_room", "efc3aaed-d40e-4075-8fc5-79664c851628", 8, 8),
        Property("sweatshop", "sweatshop", "27613fab-59ab-4e85-8e4d-cde135efe9ef", 10, 10),
        Property("bungalow", "bungalow", "030ee0d4-668b-4fe8-aafa-98593fee2294", 12, 10),
        Property("barn", "barn", "6a1f2c55-0f5e-4a43-9f0e-2b8c4d7e1a01", 16, 16),
        Property("laundromat", "laundromat", "6a1f2c55-0f5e-4a43-9f0e-2b8c4d7e1a02", 10, 10),
        Property("manor", "manor", "49ac6373-ffac-4b40-a56d-a2ca5c604465", 16, 16),
        Property("dockswarehouse", "docks_warehouse", "35841ca0-d497-487e-8cca-3b20b083f608", 20, 16),
        Property("seweroffice", "sewer_office", "413af4a8-f9e5-44eb-9422-e6eb613220bb", 10, 8),
        Property("storageunit", "storage_unit", "c6ad9d39-29d5-4df1-93b3-8b8c41874adc", 8, 6),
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
