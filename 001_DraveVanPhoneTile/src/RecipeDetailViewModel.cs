/*
 * Holds one recipe's detail screen: a required summary, a frozen ingredient list, optional
 * customer preference, margin, freshness and status text, source metadata, and save, send and
 * in-flight flags.
 */
namespace DraveVan.PhoneTile;

internal sealed record RecipeDetailViewModel
{
    public RecipeDetailViewModel(
        RecipeSummaryViewModel summary,
        IReadOnlyList<string> ingredients,
        string? customerPreference,
        decimal? marginPercent,
        string? freshnessLabel,
        bool canSave,
        bool canSend,
        string? actionStatus,
        RecipeSourceMetadataViewModel? sourceMetadata = null,
        bool actionInFlight = false)
    {
        // A null summary throws at construction, so Summary is never null afterwards.
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        // A null ingredients list throws, and the stored list is a snapshot, so later changes to
        // the caller's list do not reach this record.
        Ingredients = PhoneViewModelCollections.Freeze(ingredients, nameof(ingredients));
        CustomerPreference = customerPreference;
        MarginPercent = marginPercent;
        FreshnessLabel = freshnessLabel;
        // A missing source falls back to the shared Empty instance, so SourceMetadata is never
        // null.
        SourceMetadata = sourceMetadata ?? RecipeSourceMetadataViewModel.Empty;
        CanSave = canSave;
        CanSend = canSend;
        ActionStatus = actionStatus;
        ActionInFlight = actionInFlight;
    }

    public RecipeSummaryViewModel Summary { get; }
    public IReadOnlyList<string> Ingredients { get; }
    public string? CustomerPreference { get; }
    public decimal? MarginPercent { get; }
    public string? FreshnessLabel { get; }
    public RecipeSourceMetadataViewModel SourceMetadata { get; }
    public bool CanSave { get; }
    public bool CanSend { get; }
    public string? ActionStatus { get; }
    public bool ActionInFlight { get; }
}
