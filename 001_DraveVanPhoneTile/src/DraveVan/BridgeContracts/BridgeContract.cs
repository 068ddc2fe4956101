/*
 * Enumerations with explicit numeric values for bridge envelope types and capability status, plus
 * the schema version constant.
 */
namespace DraveVan.BridgeContracts;

public enum BridgeEnvelopeType
{
    Heartbeat = 0,
    Snapshot = 1,
    Capabilities = 2,
    SessionEvent = 3,
    Ingest = 4
}

public enum BridgeCapabilityStatus
{
    Present = 0,
    Partial = 1,
    Unavailable = 2,
    Degraded = 3
}

public static class BridgeContract
{
    public const string SchemaVersion = "1.0.0";
}
