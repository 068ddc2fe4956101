/*
 * Renders a recipe detail model as newline-separated "Label: value" lines for display. Missing
 * values, meaning empty lists, null numbers and blank text, print as "Unknown". Extra source lines
 * are appended only for Community and Phone recipes.
 */
using System;
using System.Globalization;

namespace DraveVan.PhoneTile;

internal static class RecipeDetailPresentation
{
    public static string Format(RecipeDetailViewModel model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        var ingredients = model.Ingredients.Count == 0
            ? "Unknown"
            : string.Join(", ", model.Ingredients);
        var effects = model.Summary.Effects.Count == 0
            ? "Unknown"
            : string.Join(", ", model.Summary.Effects);
        var addiction = model.Summary.AddictionPercent.HasValue
            ? FormatPercent(model.Summary.AddictionPercent.Value)
            : "Unknown";
        var customerFit = string.IsNullOrWhiteSpace(model.CustomerPreference)
            ? "Unknown"
            : model.CustomerPreference;
        var sourceMetadata = FormatSourceMetadata(model);
        // The base product is printed as given, with no "Unknown" fallback. The Freshness line has
        // no trailing newline because each source line begins with its own.
        return
            $"Base: {model.Summary.BaseProduct}\n" +
            $"Ingredients: {ingredients}\n" +
            $"Effects: {effects}\n" +
            $"Sell: {FormatMoney(model.Summary.SellPrice)}\n" +
            $"Cost: {FormatMoney(model.Summary.Cost)}\n" +
            $"Profit: {FormatMoney(model.Summary.Profit)}\n" +
            $"Margin: {FormatOptionalPercent(model.MarginPercent)}\n" +
            $"Addiction: {addiction}\n" +
            $"Customer fit: {customerFit}\n" +
            $"Freshness: {FormatOptionalText(model.FreshnessLabel)}" +
            sourceMetadata;
    }

    private static string FormatSourceMetadata(RecipeDetailViewModel model)
    {
        switch (model.Summary.Source)
        {
            case RecipeSource.Community:
                return "\nAuthor: " + FormatOptionalText(
                        model.SourceMetadata.Author) +
                    "\nUpvotes: " + FormatOptionalNumber(
                        model.SourceMetadata.Upvotes);
            case RecipeSource.Phone:
                return
                    $"\nProfile mode: {FormatOptionalText(model.SourceMetadata.ProfileMode)}" +
                    $"\nSource: {FormatOptionalText(model.SourceMetadata.Source)}" +
                    $"\nPublished: {FormatOptionalText(model.SourceMetadata.PublishedAt)}" +
                    $"\nExpires: {FormatOptionalText(model.SourceMetadata.ExpiresAt)}";
            // Any other source adds nothing, so the text ends at the Freshness line.
            default:
                return "";
        }
    }

    /// <summary>
    /// Money and percentages use invariant culture with up to two decimals and trailing zeros
    /// dropped, so 12.50 gives "$12.5" and 42 gives "42%".
    /// </summary>
    private static string FormatMoney(decimal? value)
        => value.HasValue
            ? "$" + value.Value.ToString(
                "0.##",
                CultureInfo.InvariantCulture)
            : "Unknown";

    private static string FormatOptionalText(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Unknown" : value;

    /// <summary>
    /// Upvotes print as a plain integer, so zero shows as "0" rather than "Unknown".
    /// </summary>
    private static string FormatOptionalNumber(int? value)
        => value.HasValue
            ? value.Value.ToString(CultureInfo.InvariantCulture)
            : "Unknown";

    private static string FormatOptionalPercent(decimal? value)
        => value.HasValue ? FormatPercent(value.Value) : "Unknown";

    private static string FormatPercent(decimal value)
        => value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
