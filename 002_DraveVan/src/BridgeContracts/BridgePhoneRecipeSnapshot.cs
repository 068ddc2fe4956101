/*
 * JSON contracts for the bridge exchange. A request carries an envelope plus the revision of each
 * downlink slice it last applied. A response returns an acknowledgement of the ingested envelope,
 * one slice each for phone recipes and advisor dispatches, and an optional poll hint. Each slice
 * has its own state, revision, payload and retry delay, so the two can advance independently.
 * Failures arrive as a structured error wrapped under an "error" key. Property names are fixed by
 * the attributes, so renaming a C# property does not change the wire format.
 */
using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

public sealed class BridgePhoneRecipeSnapshot
{
    /// <summary>
    /// System.Text.Json keeps the initializer when the key is absent, so a snapshot without
    /// "schemaVersion" reads as 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("snapshotId")] public string SnapshotId { get; set; } = "";
    /// <summary>
    /// Timestamps stay strings here and are not parsed, so their format is only checked by whatever
    /// consumes them.
    /// </summary>
    [JsonPropertyName("publishedAt")] public string PublishedAt { get; set; } = "";
    [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null check
    /// when the key is missing.
    /// </summary>
    [JsonPropertyName("recipes")] public List<BridgePhoneRecipe> Recipes { get; set; } = [];
    [JsonPropertyName("omittedCount")] public int OmittedCount { get; set; }
}

public sealed class BridgeExchangeRequest
{
    [JsonPropertyName("envelope")] public BridgeEnvelope Envelope { get; set; } = new();
    /// <summary>
    /// The default instance has both revisions null, which asks for every slice in full.
    /// </summary>
    [JsonPropertyName("downlink")]
    public BridgeExchangeRequestDownlink Downlink { get; set; } = new();
}

public sealed class BridgeExchangeResponse
{
    [JsonPropertyName("ingest")] public BridgeIngestAcknowledgement Ingest { get; set; } = new();
    [JsonPropertyName("downlink")]
    public BridgeExchangeResponseDownlink Downlink { get; set; } = new();
    /// <summary>
    /// Nullable so a missing hint is distinguishable from an explicit zero.
    /// </summary>
    [JsonPropertyName("pollHintSeconds")] public int? PollHintSeconds { get; set; }
}

public sealed class BridgeIngestAcknowledgement
{
    [JsonPropertyName("stored")] public bool Stored { get; set; }
    [JsonPropertyName("stale")] public bool Stale { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    /// <summary>
    /// These acknowledgement fields are nullable and stay null when the response omits them.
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
    /// Defaults to "unsupported" when the key is absent. The type does not enumerate the other
    /// values.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "unsupported";
    [JsonPropertyName("revision")] public string? Revision { get; set; }
    /// <summary>
    /// Nullable, so a slice may report a state and revision with no payload.
    /// </summary>
    [JsonPropertyName("payload")] public BridgePhoneRecipeSnapshot? Payload { get; set; }
    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
}

public sealed class BridgeAdvisorDispatchExchangeSlice
{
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
    /// <summary>
    /// The structured error sits one level down under the "error" key, not at the top of the body.
    /// </summary>
    [JsonPropertyName("error")] public BridgeStructuredError Error { get; set; } = new();
}

public sealed class BridgePhoneRecipe
{
    [JsonPropertyName("recipeId")] public string RecipeId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("productId")] public string ProductId { get; set; } = "";
    [JsonPropertyName("ingredientIds")] public List<string> IngredientIds { get; set; } = [];
    [JsonPropertyName("effectsAvailable")] public bool EffectsAvailable { get; set; }
    /// <summary>
    /// The type does not tie Effects to EffectsAvailable, so any combination deserializes; readers
    /// should check the flag rather than rely on null.
    /// </summary>
    [JsonPropertyName("effects")] public List<string>? Effects { get; set; }
    /// <summary>
    /// Prices and margins are doubles, so equality comparisons on them are subject to
    /// floating-point rounding.
    /// </summary>
    [JsonPropertyName("sellPrice")] public double SellPrice { get; set; }
    [JsonPropertyName("profit")] public double Profit { get; set; }
    [JsonPropertyName("profitMargin")] public double ProfitMargin { get; set; }
    [JsonPropertyName("profileMode")] public string ProfileMode { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("publishedAt")] public string PublishedAt { get; set; } = "";
    [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
}

/// <summary>
/// The last applied revision of each downlink slice; null asks for the full slice.
/// </summary>
public sealed class BridgeExchangeRequestDownlink
{
    [JsonPropertyName("phoneRecipes")] public string? PhoneRecipes { get; set; }
    [JsonPropertyName("advisorDispatches")] public string? AdvisorDispatches { get; set; }
}

public sealed class BridgeAdvisorDispatchRecord
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("headline")] public string Headline { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("personaId")] public string PersonaId { get; set; } = "";
    [JsonPropertyName("voiceVersion")] public string VoiceVersion { get; set; } = "";
    [JsonPropertyName("triggerId")] public string TriggerId { get; set; } = "";
}

/// <summary>
/// Codes the bridge acts on: SAVE_SCOPE_MISMATCH and PAIRING_SCOPE_MISMATCH (re-pair).
/// </summary>
public sealed class BridgeStructuredError
{
    /// <summary>
    /// Code is nullable and compared as a plain string, so an absent code matches none of the known
    /// values.
    /// </summary>
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; set; }
}
