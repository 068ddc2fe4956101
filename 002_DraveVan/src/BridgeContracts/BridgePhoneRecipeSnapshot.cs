using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

public sealed class BridgePhoneRecipeSnapshot
{
    /// <summary>
    /// Payload shape version, starting at 1; a reader that meets a higher number is getting a
    /// layout this class may not fully describe.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("snapshotId")] public string SnapshotId { get; set; } = "";
    [JsonPropertyName("publishedAt")] public string PublishedAt { get; set; } = "";
    [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
    /// <summary>
    /// Defaults to an empty list, so a payload without recipes deserializes to no recipes rather
    /// than null.
    /// </summary>
    [JsonPropertyName("recipes")] public List<BridgePhoneRecipe> Recipes { get; set; } = [];
    /// <summary>
    /// Counts recipes the sender left out of this snapshot, so Recipes may be shorter than the full
    /// set.
    /// </summary>
    [JsonPropertyName("omittedCount")] public int OmittedCount { get; set; }
}

/// <summary>
/// One round trip carries the uploaded envelope and the downlink request together.
/// </summary>
public sealed class BridgeExchangeRequest
{
    [JsonPropertyName("envelope")] public BridgeEnvelope Envelope { get; set; } = new();
    [JsonPropertyName("downlink")]
    public BridgeExchangeRequestDownlink Downlink { get; set; } = new();
}

public sealed class BridgeExchangeResponse
{
    [JsonPropertyName("ingest")] public BridgeIngestAcknowledgement Ingest { get; set; } = new();
    [JsonPropertyName("downlink")]
    public BridgeExchangeResponseDownlink Downlink { get; set; } = new();
    /// <summary>
    /// Nullable so a missing hint stays distinguishable from a hint of zero seconds.
    /// </summary>
    [JsonPropertyName("pollHintSeconds")] public int? PollHintSeconds { get; set; }
}

public sealed class BridgeIngestAcknowledgement
{
    [JsonPropertyName("stored")] public bool Stored { get; set; }
    [JsonPropertyName("stale")] public bool Stale { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    /// <summary>
    /// Nullable because the server may omit it; Sequence is always present.
    /// </summary>
    [JsonPropertyName("currentSequence")] public long? CurrentSequence { get; set; }
    [JsonPropertyName("receivedAt")] public string? ReceivedAt { get; set; }
    [JsonPropertyName("gameVersionChanged")] public bool? GameVersionChanged { get; set; }
}

public sealed class BridgeExchangeResponseDownlink
{
    [JsonPropertyName("phoneRecipes")] public BridgePhoneRecipeExchangeSlice PhoneRecipes { get; set; } = new();
    [JsonPropertyName("advisorDispatches")] public BridgeAdvisorDispatchExchangeSlice AdvisorDispatches { get; set; } = new();
}

public sealed class BridgePhoneRecipeExchangeSlice
{
    /// <summary>
    /// Starts as "unsupported", so a response that omits the slice reads as unsupported rather than
    /// as an empty success.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "unsupported";
    [JsonPropertyName("revision")] public string? Revision { get; set; }
    /// <summary>
    /// Null whenever the server sends no snapshot; check State before relying on it.
    /// </summary>
    [JsonPropertyName("payload")] public BridgePhoneRecipeSnapshot? Payload { get; set; }
    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
}

public sealed class BridgeAdvisorDispatchExchangeSlice
{
    /// <summary>
    /// Same default as the recipe slice, so a missing advisor slice also reads as unsupported.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "unsupported";
    [JsonPropertyName("revision")] public string? Revision { get; set; }
    [JsonPropertyName("payload")] public BridgeAdvisorDispatchPayload? Payload { get; set; }
    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
}

public sealed class BridgeAdvisorDispatchPayload
{
    [JsonPropertyName("scopeGeneration")] public string ScopeGeneration { get; set; } = "";
    [JsonPropertyName("capturedAt")] public string CapturedAt { get; set; } = "";
    [JsonPropertyName("dispatches")]
    public List<BridgeAdvisorDispatchRecord> Dispatches { get; set; } = [];
}

public sealed class BridgeExchangeError
{
    [JsonPropertyName("error")] public BridgeStructuredError Error { get; set; } = new();
}
