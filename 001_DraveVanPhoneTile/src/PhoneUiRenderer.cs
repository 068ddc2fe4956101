/*
 * Turns a phone view-model snapshot into one sink call for its active route, and decides whether
 * two snapshots would look the same on that route. Dispatch picks the sink method and the route's
 * slice of the snapshot, while RouteVisibleEquals compares only that slice through per-screen
 * helpers. The render session uses the comparison to skip draws. A field left out of a helper can
 * change without a redraw, and a field added there forces one whenever it changes.
 */
namespace DraveVan.PhoneTile;

internal static class PhoneUiRenderer
{
    public static void Dispatch(PhoneAppViewModel snapshot, IPhoneUiRenderSink sink)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(sink);
        // Each route reads only its own part of the snapshot; the other parts are ignored here.
        switch (snapshot.Route)
        {
            case PhoneUiRoute.Home:
                sink.ShowHome(snapshot.Home);
                break;
            case PhoneUiRoute.Community:
                sink.ShowCommunity(snapshot.Community);
                break;
            // The three catalog routes share ShowCatalog and pass the route along, so the sink can
            // tell which list it received.
            case PhoneUiRoute.DiscoveredMixes:
                sink.ShowCatalog(snapshot.Route, snapshot.Discovered);
                break;
            case PhoneUiRoute.SavedRecipes:
                sink.ShowCatalog(snapshot.Route, snapshot.Saved);
                break;
            case PhoneUiRoute.PhoneRecipes:
                sink.ShowCatalog(snapshot.Route, snapshot.Phone);
                break;
            case PhoneUiRoute.AdvisorDispatches:
                sink.ShowAdvisor(snapshot.Advisor);
                break;
            case PhoneUiRoute.RecipeDetail:
                // A null detail state throws InvalidOperationException instead of calling the
                // sink.
                sink.ShowRecipe(snapshot.RecipeDetail
                    ?? throw new InvalidOperationException("Recipe detail state is unavailable."));
                break;
            case PhoneUiRoute.Pairing:
                sink.ShowPairing(snapshot.Pairing);
                break;
            case PhoneUiRoute.Layouts:
                sink.ShowLayouts(snapshot.Layouts);
                break;
            default:
                // A route value outside the listed cases throws, reported against the snapshot
                // parameter.
                throw new ArgumentOutOfRangeException(nameof(snapshot));
        }
    }

    internal static bool RouteVisibleEquals(
        PhoneAppViewModel left,
        PhoneAppViewModel right)
    {
        // Snapshots on different routes never compare equal, so a route change is never skipped as
        // unchanged content.
        if (left.Route != right.Route)
            return false;
        bool equal;
        switch (left.Route)
        {
            case PhoneUiRoute.Home:
                // Home and Pairing rely on the == operator of their slice types rather than a
                // field-by-field helper.
                equal = left.Home == right.Home;
                break;
            case PhoneUiRoute.Community:
                equal = CommunityEquals(left.Community, right.Community);
                break;
            case PhoneUiRoute.DiscoveredMixes:
                equal = CatalogRenderEquals(left.Discovered, right.Discovered);
                break;
            case PhoneUiRoute.SavedRecipes:
                equal = CatalogRenderEquals(left.Saved, right.Saved);
                break;
            case PhoneUiRoute.PhoneRecipes:
                equal = CatalogRenderEquals(left.Phone, right.Phone);
                break;
            case PhoneUiRoute.AdvisorDispatches:
                equal = AdvisorEquals(left.Advisor, right.Advisor);
                break;
            case PhoneUiRoute.RecipeDetail:
                equal = DetailEquals(left.RecipeDetail, right.RecipeDetail);
                break;
            case PhoneUiRoute.Pairing:
                equal = left.Pairing == right.Pairing;
                break;
            // Layouts compares the fields the S1API screen draws instead of the whole record, so any
            // other layout field changing does not trigger a redraw.
            case PhoneUiRoute.Layouts:
                // When neither side has an active apply, both phases are null and compare equal.
                equal = left.Layouts.TargetPropertyCode
                        == right.Layouts.TargetPropertyCode
                        && left.Layouts.LegacyIntegrityError
                        == right.Layouts.LegacyIntegrityError
                        && left.Layouts.LegacyPending.SequenceEqual(
                            right.Layouts.LegacyPending)
                        && left.Layouts.ActiveApply?.Phase == right.Layouts.ActiveApply?.Phase;
                break;
            default:
                // An unknown route compares unequal, so the session goes on to Dispatch, which
                // throws for it.
                equal = false;
                break;
        }
        return equal;
    }

    /// <summary>
    /// Community compares its recipe list with the elements' default equality, unlike the catalogs,
    /// which compare only the drawn summary fields.
    /// </summary>
    private static bool CommunityEquals(CommunityScreenViewModel left, CommunityScreenViewModel right)
        => left.State == right.State
           && left.Error == right.Error
           && QueryEquals(left.Query, right.Query)
           && left.Recipes.SequenceEqual(right.Recipes)
           && left.ResultCount == right.ResultCount;

    /// <summary>
    /// A change of save generation alone is enough to redraw a catalog, even when every row is
    /// unchanged.
    /// </summary>
    private static bool CatalogRenderEquals(RecipeCatalogViewModel left, RecipeCatalogViewModel right)
        => left.State == right.State
           && left.Error == right.Error
           && left.Source == right.Source
           && QueryEquals(left.Query, right.Query)
           && RecipeRenderSequenceEquals(left.Recipes, right.Recipes)
           && string.Equals(left.SaveGeneration, right.SaveGeneration, StringComparison.Ordinal);

    /// <summary>
    /// Dispatches are compared in order with their default equality, so a reordered list counts as
    /// a visible change.
    /// </summary>
    private static bool AdvisorEquals(AdvisorScreenViewModel left, AdvisorScreenViewModel right)
        => left.State == right.State
           && left.Error == right.Error
           && left.Dispatches.SequenceEqual(right.Dispatches)
           && left.UnreadCount == right.UnreadCount
           && left.DeliveryCapability == right.DeliveryCapability;

    /// <summary>
    /// Two null details, or the same instance, are equal; exactly one null is unequal.
    /// </summary>
    private static bool DetailEquals(RecipeDetailViewModel? left, RecipeDetailViewModel? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null || right is null)
            return false;
        // Detail compares the shared row fields plus the price, cost, profit and economics that
        // catalog rows leave out, so a price change redraws the detail page but not a catalog
        // list.
        return RecipeRenderEquals(left.Summary, right.Summary)
               && left.Summary.SellPrice == right.Summary.SellPrice
               && left.Summary.Cost == right.Summary.Cost
               && left.Summary.Profit == right.Summary.Profit
               && left.Summary.Economics == right.Summary.Economics
               && left.Ingredients.SequenceEqual(right.Ingredients, StringComparer.Ordinal)
               && string.Equals(left.CustomerPreference, right.CustomerPreference, StringComparison.Ordinal)
               && left.MarginPercent == right.MarginPercent
               && string.Equals(left.FreshnessLabel, right.FreshnessLabel, StringComparison.Ordinal)
               && SourceMetadataEquals(left.SourceMetadata, right.SourceMetadata)
               && left.CanSave == right.CanSave
               && left.CanSend == right.CanSend
               && string.Equals(left.ActionStatus, right.ActionStatus, StringComparison.Ordinal);
    }

    /// <summary>
    /// All metadata strings, the timestamps included, compare as exact ordinal text, so equal times
    /// formatted differently count as different.
    /// </summary>
    private static bool SourceMetadataEquals(
        RecipeSourceMetadataViewModel left,
        RecipeSourceMetadataViewModel right)
        => string.Equals(left.Author, right.Author, StringComparison.Ordinal)
           && left.Upvotes == right.Upvotes
           && string.Equals(left.ProfileMode, right.ProfileMode, StringComparison.Ordinal)
           && string.Equals(left.Source, right.Source, StringComparison.Ordinal)
           && string.Equals(left.PublishedAt, right.PublishedAt, StringComparison.Ordinal)
           && string.Equals(left.ExpiresAt, right.ExpiresAt, StringComparison.Ordinal);

    /// <summary>
    /// Sort and base compare with ==; effect filters must match ordinally in the same order, so
    /// filters [a, b] and [b, a] differ.
    /// </summary>
    private static bool QueryEquals(RecipeCatalogQuery left, RecipeCatalogQuery right)
        => left.Sort == right.Sort
           && left.Base == right.Base
           && left.Effects.SequenceEqual(right.Effects, StringComparer.Ordinal);

    private static bool RecipeRenderSequenceEquals(
        IReadOnlyList<RecipeSummaryViewModel> left,
        IReadOnlyList<RecipeSummaryViewModel> right)
    {
        // A length mismatch returns early; otherwise rows pair up by index, so [A, B] against [B,
        // A] is unequal even though the rows are the same.
        if (left.Count != right.Count)
            return false;
        for (var index = 0; index < left.Count; index++)
        {
            var existing = left[index];
            var current = right[index];
            if (!RecipeRenderEquals(existing, current))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Row equality checks only id, source, name, base product, effects in order and addiction
    /// percent; other summary fields are ignored for catalog lists.
    /// </summary>
    private static bool RecipeRenderEquals(RecipeSummaryViewModel left, RecipeSummaryViewModel right)
        => string.Equals(left.Id, right.Id, StringComparison.Ordinal)
           && left.Source == right.Source
           && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
           && string.Equals(left.BaseProduct, right.BaseProduct, StringComparison.Ordinal)
           && left.Effects.SequenceEqual(right.Effects, StringComparer.Ordinal)
           && left.AddictionPercent == right.AddictionPercent;
}
