/*
 * Three immutable records hold the state that the phone screens render: home-screen status and
 * counts, the community recipe list, and a recipe catalog for one source. Both list models pass
 * their details through PhoneViewModelCollections.Freeze. They then build Recipes by projecting
 * each detail's Summary, so Recipes[i] always matches RecipeDetails[i]. Their properties are
 * get-only, so a with expression can copy them but cannot change them.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile;

internal sealed record HomeScreenViewModel(
    PhoneUiLoadState State,
    PhoneUiError? Error,
    string ConnectionMessage,
    bool CanBrowseLocalContent,
    bool PairingBlocksNavigation,
    bool CanOpenPairing,
    int CommunityRecipeCount,
    int DiscoveredRecipeCount,
    int SavedRecipeCount,
    int PhoneRecipeCount,
    int AdvisorUnreadCount,
    ManualSyncState ManualSyncState,
    string ManualSyncLabel,
    bool CanRequestManualSync,
    bool CanUnlink,
    string? ActionMessage = null)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so callers set it in an object initializer;
    /// if they leave it out, it stays zero.
    /// </summary>
    public int LegacyRecoveryCount { get; init; }
}

internal sealed record CommunityScreenViewModel
{
    public PhoneUiLoadState State { get; }
    public PhoneUiError? Error { get; }
    public RecipeCatalogQuery Query { get; }
    public IReadOnlyList<RecipeDetailViewModel> RecipeDetails { get; }
    public IReadOnlyList<RecipeSummaryViewModel> Recipes { get; }
    /// <summary>
    /// Comes from the caller, not from RecipeDetails.Count, so it can differ from the number of
    /// details held.
    /// </summary>
    public int ResultCount { get; }

    public CommunityScreenViewModel(
        PhoneUiLoadState state,
        PhoneUiError? error,
        RecipeCatalogQuery query,
        IReadOnlyList<RecipeDetailViewModel> recipeDetails,
        int resultCount)
    {
        State = state;
        Error = error;
        Query = query;
        RecipeDetails = PhoneViewModelCollections.Freeze(recipeDetails, nameof(recipeDetails));
        // Projects from the stored RecipeDetails, not the argument, and passes the recipeDetails
        // name because Recipes has no constructor argument of its own.
        Recipes = PhoneViewModelCollections.Freeze(
            RecipeDetails.Select(detail => detail.Summary).ToArray(),
            nameof(recipeDetails));
        ResultCount = resultCount;
    }
}

internal sealed record RecipeCatalogViewModel
{
    public PhoneUiLoadState State { get; }
    public PhoneUiError? Error { get; }
    public RecipeSource Source { get; }
    public RecipeCatalogQuery Query { get; }
    public IReadOnlyList<RecipeDetailViewModel> RecipeDetails { get; }
    public IReadOnlyList<RecipeSummaryViewModel> Recipes { get; }
    public string? SaveGeneration { get; }
    public string? ActionStatus { get; }

    public RecipeCatalogViewModel(
        PhoneUiLoadState state,
        PhoneUiError? error,
        RecipeSource source,
        RecipeCatalogQuery query,
        IReadOnlyList<RecipeDetailViewModel> recipeDetails,
        string? saveGeneration,
        string? actionStatus)
    {
        State = state;
        Error = error;
        Source = source;
        Query = query;
        RecipeDetails = PhoneViewModelCollections.Freeze(recipeDetails, nameof(recipeDetails));
        Recipes = PhoneViewModelCollections.Freeze(
            RecipeDetails.Select(detail => detail.Summary).ToArray(),
            nameof(recipeDetails));
        SaveGeneration = saveGeneration;
        ActionStatus = actionStatus;
    }
}
