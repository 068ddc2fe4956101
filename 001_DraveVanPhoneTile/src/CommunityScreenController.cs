namespace DraveVan.PhoneTile;

/// <summary>
/// Owns the Community screen: the load in flight, the fetched recipes and the query the page set.
/// Only the latest load may complete; the query is applied to every result it holds.
/// </summary>
internal sealed class CommunityScreenController
{
    private long _latestRequestId;
    private IReadOnlyList<RecipeDetailViewModel> _fetched = Array.Empty<RecipeDetailViewModel>();

    public CommunityScreenViewModel Current { get; private set; } = new(
        PhoneUiLoadState.Idle,
        null,
        RecipeCatalogQuery.Default,
        Array.Empty<RecipeDetailViewModel>(),
        0);

    /// <summary>The recipes already shown stay while the new load runs.</summary>
    public long BeginLoad()
    {
        _latestRequestId++;
        Current = Project(PhoneUiLoadState.Loading, null, Current.Query);
        return _latestRequestId;
    }

    public void CompleteSuccess(long requestId, IReadOnlyList<RecipeDetailViewModel> details)
    {
        ArgumentNullException.ThrowIfNull(details);
        if (requestId != _latestRequestId)
            return;
        _fetched = details.ToArray();
        Current = Project(_fetched.Count == 0 ? PhoneUiLoadState.Empty : PhoneUiLoadState.Ready, null, Current.Query);
    }

    public void CompleteFailure(long requestId, PhoneUiError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        if (requestId != _latestRequestId)
            return;
        Current = Project(PhoneUiLoadState.Failed, error, Current.Query);
    }

    public void SetQuery(RecipeCatalogQuery query)
        => Current = Project(Current.State, Current.Error, RecipeCatalogQueryNormalizer.Normalize(query));

    // ResultCount is every fetched recipe; RecipeDetails holds those the query keeps.
    private CommunityScreenViewModel Project(PhoneUiLoadState state, PhoneUiError? error, RecipeCatalogQuery query)
        => new(state, error, query, RecipeCatalogQueryApplier.Apply(_fetched, query), _fetched.Count);
}
