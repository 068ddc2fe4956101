/*
 * A session event payload that defaults to a heartbeat with no reason.
 */
using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

public sealed class BridgeSessionEvent
{
    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = "heartbeat";

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
