using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

/// <summary>
/// Owner-derived layout facts read from a save.
///
/// Each object's BaseData is the save's own JSON string. Its ItemString holds
/// the game's compact item identity, of which only the ID is carried, verbatim,
/// as ItemId. Rotation and the origin coordinates are the game's integral ints.
/// </summary>
public sealed class BridgeLayoutProperty
{
    [JsonPropertyName("propertyCode")]
    public string PropertyCode { get; set; } = "";

    /// <summary>
    /// Holds only objects classified as grid or dependent; entries that failed to parse or classify
    /// are counted in SkippedObjectCount instead.
    /// </summary>
    [JsonPropertyName("objects")]
    public List<BridgeLayoutObject> Objects { get; set; } = new();

    /// <summary>
    /// True when any object was skipped.
    /// </summary>
    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }

    /// <summary>
    /// Counts entries that failed parsing or classification; Objects holds only the accepted ones,
    /// so the two add up to the scanned object count.
    /// </summary>
    [JsonPropertyName("skippedObjectCount")]
    public int SkippedObjectCount { get; set; }
}

public sealed class BridgeLayoutObject
{
    [JsonPropertyName("dataType")]
    public string DataType { get; set; } = "";

    [JsonPropertyName("itemId")]
    public string? ItemId { get; set; }

    [JsonPropertyName("objectGuid")]
    public string? ObjectGuid { get; set; }

    [JsonPropertyName("gridGuid")]
    public string? GridGuid { get; set; }

    /// <summary>
    /// Null for hosted items, which are placed through their footprint instead of a grid origin.
    /// </summary>
    [JsonPropertyName("x")]
    public int? X { get; set; }

    [JsonPropertyName("y")]
    public int? Y { get; set; }

    [JsonPropertyName("rotation")]
    public int? Rotation { get; set; }

    /// <summary>
    /// Set only for ProceduralGridItemData entries whose footprint parsed; such entries carry no
    /// GridGuid, X or Y.
    /// </summary>
    [JsonPropertyName("hostTileOwnerGuid")]
    public string? HostTileOwnerGuid { get; set; }

    /// <summary>
    /// Non-empty with distinct, non-negative tile indices whenever the object was accepted as a
    /// dependent.
    /// </summary>
    [JsonPropertyName("footprint")]
    public List<BridgeLayoutFootprintTile>? Footprint { get; set; }
}

public sealed class BridgeLayoutFootprintTile
{
    [JsonPropertyName("tileIndex")]
    public int TileIndex { get; set; }

    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }
}
