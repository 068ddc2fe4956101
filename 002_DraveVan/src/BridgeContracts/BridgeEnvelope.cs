/*
 * Defines the JSON shapes that a bridge message is written as and read back from. System.Text.Json
 * property names are pinned by attribute, so renaming a C# property does not change its wire key.
 * A BridgeEnvelope is the root: it carries version and save identity, a sequence number, a
 * capability map, and an optional snapshot and optional session payload. The snapshot nests
 * per-area objects for money, rank, time, inventory, properties, products and layout, each
 * nullable so that an area can be absent. Every class is a plain settable holder with defaults, so
 * a freshly constructed envelope can be serialized without further setup.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts
{

/// <summary>
/// Root message whose defaults make a new instance a heartbeat with schema version 1.0.0 and empty
/// version strings until the sender fills them in.
/// </summary>
public sealed class BridgeEnvelope
{
    [JsonPropertyName("envelopeType")] public string EnvelopeType { get; set; } = "heartbeat";
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0.0";
    [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
    [JsonPropertyName("gameVersion")] public string GameVersion { get; set; } = "";
    [JsonPropertyName("melonLoaderVersion")] public string MelonLoaderVersion { get; set; } = "";
    /// <summary>
    /// Initialized with new(), so callers can set fields on the fingerprint without a null check;
    /// Capabilities is initialized the same way.
    /// </summary>
    [JsonPropertyName("saveFingerprint")] public BridgeSaveFingerprint SaveFingerprint { get; set; } = new();
    /// <summary>
    /// Sequence is a plain long set by the sender; nothing here increments it, so any ordering
    /// depends on the caller assigning it.
    /// </summary>
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("sentAt")] public string SentAt { get; set; } = "";
    [JsonPropertyName("capabilities")] public BridgeCapabilities Capabilities { get; set; } = new();
    /// <summary>
    /// Snapshot and Session default to null, so a heartbeat carries neither unless one is assigned.
    /// </summary>
    [JsonPropertyName("snapshot")] public BridgeSnapshot? Snapshot { get; set; }
    [JsonPropertyName("session")] public BridgeSessionEvent? Session { get; set; }
}

public sealed class BridgeSaveFingerprint
{
    [JsonPropertyName("slotId")] public string SlotId { get; set; } = "";
    [JsonPropertyName("steamIdHash")] public string? SteamIdHash { get; set; }
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
}

public sealed class BridgeCapabilities
{
    /// <summary>
    /// Features has no initializer and is nullable, while Slices is always initialized; a reader
    /// must handle a null feature map but can enumerate slices directly.
    /// </summary>
    [JsonPropertyName("features")] public Dictionary<string, BridgeFeatureCapability>? Features { get; set; }
    [JsonPropertyName("slices")] public Dictionary<string, BridgeCapabilitySlice> Slices { get; set; } = new();
}

public sealed class BridgeFeatureCapability
{
    [JsonPropertyName("supported")] public bool Supported { get; set; }
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; }
}

public sealed class BridgeCapabilitySlice
{
    /// <summary>
    /// These defaults describe an unsupported slice: status "unavailable" from source
    /// "notSupported". A slice added without further assignment therefore reports itself as
    /// unavailable.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "unavailable";
    [JsonPropertyName("source")] public string Source { get; set; } = "notSupported";
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("gameDataType")] public string? GameDataType { get; set; }
    [JsonPropertyName("gameDataVersion")] public int? GameDataVersion { get; set; }
}

public sealed class BridgeSnapshot
{
    [JsonPropertyName("capturedAt")] public string CapturedAt { get; set; } = "";
    /// <summary>
    /// Status defaults to "partial", and Slices and Warnings start as empty lists rather than null.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "partial";
    [JsonPropertyName("slices")] public List<string> Slices { get; set; } = new();
    [JsonPropertyName("warnings")] public List<string> Warnings { get; set; } = new();
    [JsonPropertyName("money")] public BridgeMoneySnapshot? Money { get; set; }
    [JsonPropertyName("rank")] public BridgeRankSnapshot? Rank { get; set; }
    [JsonPropertyName("time")] public BridgeTimeSnapshot? Time { get; set; }
    [JsonPropertyName("inventory")] public BridgeInventorySnapshot? Inventory { get; set; }
    [JsonPropertyName("properties")] public BridgePropertiesSnapshot? Properties { get; set; }
    [JsonPropertyName("products")] public BridgeProductsSnapshot? Products { get; set; }
    [JsonPropertyName("layout")] public BridgeLayoutSnapshot? Layout { get; set; }
}

public sealed class BridgeMoneySnapshot
{
    [JsonPropertyName("onlineBalance")] public decimal OnlineBalance { get; set; }
    [JsonPropertyName("networth")] public decimal Networth { get; set; }
    [JsonPropertyName("lifetimeEarnings")] public decimal LifetimeEarnings { get; set; }
    [JsonPropertyName("cashOnHandTotal")] public decimal CashOnHandTotal { get; set; }
    [JsonPropertyName("appProfileCash")] public decimal AppProfileCash { get; set; }
    /// <summary>
    /// The default string names cashOnHandTotal as the source of AppProfileCash; it stays that way
    /// unless the sender records a different source.
    /// </summary>
    [JsonPropertyName("appProfileCashSource")] public string AppProfileCashSource { get; set; } = "cashOnHandTotal";
    [JsonPropertyName("cashAggregation")] public BridgeCashAggregation? CashAggregation { get; set; }
}

public sealed class BridgeCashAggregation
{
    [JsonPropertyName("includesPlayerInventory")] public bool IncludesPlayerInventory { get; set; }
    [JsonPropertyName("includesStorage")] public bool IncludesStorage { get; set; }
    /// <summary>
    /// Starts as an empty list, so an aggregation with no missing containers serializes as an empty
    /// array rather than null.
    /// </summary>
    [JsonPropertyName("missingContainers")] public List<string> MissingContainers { get; set; } = new();
}

public sealed class BridgeRankSnapshot
{
    [JsonPropertyName("rank")] public string? Rank { get; set; }
    [JsonPropertyName("tier")] public int? Tier { get; set; }
    /// <summary>
    /// Rank, tier and XP values are nullable, so an unknown value stays null instead of reading as
    /// zero.
    /// </summary>
    [JsonPropertyName("xp")] public decimal? Xp { get; set; }
    [JsonPropertyName("totalXp")] public decimal? TotalXp { get; set; }
    [JsonPropertyName("unlockedRegions")] public List<string> UnlockedRegions { get; set; } = new();
}

public sealed class BridgeTimeSnapshot
{
    /// <summary>
    /// All three time values are nullable, so a snapshot can include the time section while only
    /// some of its values are known.
    /// </summary>
    [JsonPropertyName("timeOfDay")] public decimal? TimeOfDay { get; set; }
    [JsonPropertyName("elapsedDays")] public int? ElapsedDays { get; set; }
    [JsonPropertyName("playtimeSeconds")] public decimal? PlaytimeSeconds { get; set; }
}

public sealed class BridgeInventorySnapshot
{
    [JsonPropertyName("totalStacks")] public int TotalStacks { get; set; }
    [JsonPropertyName("totalQuantity")] public decimal TotalQuantity { get; set; }
    [JsonPropertyName("cashOnHandTotal")] public decimal CashOnHandTotal { get; set; }
    [JsonPropertyName("truncated")] public bool Truncated { get; set; }
    [JsonPropertyName("sources")] public List<BridgeInventorySourceSummary> Sources { get; set; } = new();
    /// <summary>
    /// Items holds per-stack entries with decimal quantities, and Sources holds per-container
    /// summaries with stack counts and cash. Both start empty.
    /// </summary>
    [JsonPropertyName("items")] public List<BridgeInventoryItemStack> Items { get; set; } = new();
}

public sealed class BridgeInventorySourceSummary
{
    [JsonPropertyName("container")] public string? Container { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("itemStacks")] public int ItemStacks { get; set; }
    [JsonPropertyName("cashOnHand")] public decimal CashOnHand { get; set; }
}

public sealed class BridgeInventoryItemStack
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("container")] public string? Container { get; set; }
    [JsonPropertyName("dataType")] public string? DataType { get; set; }
    [JsonPropertyName("quality")] public string? Quality { get; set; }
    [JsonPropertyName("packagingId")] public string? PackagingId { get; set; }
}

public sealed class BridgePropertiesSnapshot
{
    [JsonPropertyName("ownedCount")] public int OwnedCount { get; set; }
    [JsonPropertyName("totalCount")] public int TotalCount { get; set; }
    /// <summary>
    /// OwnedCount and TotalCount are separate integers set by the sender; nothing here keeps them
    /// in step with the Properties list.
    /// </summary>
    [JsonPropertyName("properties")] public List<BridgePropertySummary> Properties { get; set; } = new();
}

public sealed class BridgePropertySummary
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("isOwned")] public bool IsOwned { get; set; }
    [JsonPropertyName("objectCount")] public int ObjectCount { get; set; }
    [JsonPropertyName("employeeCount")] public int EmployeeCount { get; set; }
    [JsonPropertyName("launderingOperationCount")] public int LaunderingOperationCount { get; set; }
}

public sealed class BridgeLayoutSnapshot
{
    /// <summary>
    /// Manifest is nullable, so a layout section may be sent without manifest metadata while
    /// Properties still defaults to an empty list.
    /// </summary>
    [JsonPropertyName("manifest")] public BridgeLayoutManifest? Manifest { get; set; }
    [JsonPropertyName("truncated")] public bool Truncated { get; set; }
    [JsonPropertyName("properties")] public List<BridgeLayoutProperty> Properties { get; set; } = new();
}

public sealed class BridgeLayoutManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("gameVersion")] public string GameVersion { get; set; } = "";
    /// <summary>
    /// DumpSha256 is a plain string; no hash format or length is enforced here.
    /// </summary>
    [JsonPropertyName("dumpSha256")] public string DumpSha256 { get; set; } = "";
    [JsonPropertyName("layoutRevision")] public string LayoutRevision { get; set; } = "";
}
}

/// <summary>
/// Declared after the namespace's closing brace, so this class sits in the global namespace and
/// needs no DraveVan using directive to reference.
/// </summary>
public static class GeneratedLayoutManifestCompatibility
{
    /// <summary>
    /// Holds two save game version strings, built with a C# collection expression into a plain
    /// string array that callers can enumerate or search.
    /// </summary>
    public static readonly string[] SaveGameVersions = [
        "0.4.6f13",
        "0.4.7f12"
    ];
}
