/*
 * Carries discovered-product facts as JSON-named properties: discovered and listed product names,
 * mix recipe summaries and an optional active mix operation. The counts are separate fields, so
 * nothing here ties them to the list lengths.
 */
using System.Text.Json.Serialization;

namespace DraveVan.BridgeContracts;

/// <summary>
/// Discovered-product facts.
/// </summary>
public sealed class BridgeProductsSnapshot
{
    [JsonPropertyName("discoveredCount")]
    public int DiscoveredCount { get; set; }

    [JsonPropertyName("discoveredProducts")]
    public List<string> DiscoveredProducts { get; set; } = new();

    /// <summary>
    /// Nullable, so a snapshot can carry no active operation at all.
    /// </summary>
    [JsonPropertyName("activeMixOperation")]
    public BridgeActiveMixOperation? ActiveMixOperation { get; set; }

    /// <summary>
    /// Nullable, so an unknown completion state stays distinct from false.
    /// </summary>
    [JsonPropertyName("isMixComplete")]
    public bool? IsMixComplete { get; set; }

    [JsonPropertyName("listedProducts")]
    public List<string> ListedProducts { get; set; } = new();

    [JsonPropertyName("recipeCount")]
    public int RecipeCount { get; set; }

    [JsonPropertyName("recipes")]
    public List<BridgeMixRecipeSummary> Recipes { get; set; } = new();

    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }
}

public sealed class BridgeActiveMixOperation
{
    [JsonPropertyName("productId")]
    public string? ProductId { get; set; }

    [JsonPropertyName("ingredientId")]
    public string? IngredientId { get; set; }
}

/// <summary>
/// Each recipe is three plain strings that default to "", not null.
/// </summary>
public sealed class BridgeMixRecipeSummary
{
    [JsonPropertyName("product")]
    public string Product { get; set; } = "";

    [JsonPropertyName("mixer")]
    public string Mixer { get; set; } = "";

    [JsonPropertyName("output")]
    public string Output { get; set; } = "";
}
