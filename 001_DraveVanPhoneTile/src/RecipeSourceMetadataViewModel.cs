/*
 * Carries optional source details for a recipe, with every field nullable.
 */
namespace DraveVan.PhoneTile;

internal sealed record RecipeSourceMetadataViewModel(
    string? Author,
    int? Upvotes,
    string? ProfileMode,
    string? Source,
    string? PublishedAt,
    string? ExpiresAt)
{
    /// <summary>
    /// A single shared all-null instance that RecipeDetailViewModel substitutes for missing
    /// metadata.
    /// </summary>
    public static RecipeSourceMetadataViewModel Empty { get; } = new(null, null, null, null, null, null);
}
