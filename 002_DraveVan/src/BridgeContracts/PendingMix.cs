/*
 * Describes a pending mix as JSON: a product, its ingredient IDs, an optional list of steps with
 * each step's output, and when and where it was captured. Source defaults to inGameTile.
 */
using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

public sealed class BridgePendingMix
{
    [JsonPropertyName("mixId")]
    public string? MixId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("ingredientIds")]
    public List<string> IngredientIds { get; set; } = new();

    [JsonPropertyName("capturedAt")]
    public string CapturedAt { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "inGameTile";

    /// <summary>
    /// Nullable, unlike IngredientIds, so a missing step list stays distinct from an empty one.
    /// </summary>
    [JsonPropertyName("steps")]
    public List<BridgePendingMixStep>? Steps { get; set; }
}

public sealed class BridgePendingMixStep
{
    [JsonPropertyName("ingredientId")]
    public string IngredientId { get; set; } = "";

    [JsonPropertyName("outputProductId")]
    public string? OutputProductId { get; set; }

    [JsonPropertyName("outputEffects")]
    public List<string>? OutputEffects { get; set; }
}
