using System.Text.Json.Serialization;

namespace DraveVan.PhoneTile;

/// <summary>
/// The bridge's status as BridgeStatusWriter writes it to bridge-status.json.
/// </summary>
public sealed class BridgeStatus
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("pairingCode")] public string? PairingCode { get; set; }
    /// <summary>
    /// Environment.TickCount64 of the bridge process; only meaningful within that process.
    /// </summary>
    [JsonPropertyName("pairingQrDeadlineTick")] public long? PairingQrDeadlineTick { get; set; }
    [JsonPropertyName("saveLine")] public string? SaveLine { get; set; }
    [JsonPropertyName("latestLine")] public string? LatestLine { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("canUnlink")] public bool? CanUnlink { get; set; }
}
