/*
 * Holds the phone app's single immutable view-model snapshot and moves it between screens and data
 * states. Every public mutator builds a new snapshot with a record `with` copy and passes it to
 * Commit. Commit compares the reader-visible fields with Current and, only on a real change, bumps
 * Revision and records it as pending for TryTakePendingRevision. SaveGeneration works as a
 * staleness token: ChangeSaveGeneration resets the per-save catalogs, and ApplyCompletion and
 * ApplyRecipeAction refuse results tagged with any other generation. The detail route is tied to
 * SelectedRecipeId, DetailReturnRoute and RecipeDetail, and each transition sets or clears all
 * three together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile;

internal sealed class PhoneUiStateCoordinator
{
    /// <summary>
    /// Last revision Commit produced that no caller has taken yet. Several commits between takes
    /// leave only the newest number here.
    /// </summary>
    private long? _pendingRevision;

    /// <summary>
    /// Validates the starting snapshot but does not commit it, so its Revision stays as given and
    /// nothing is pending until the first real change. Pairing must be present, and the detail
    /// route must come with a detail.
    /// </summary>
    public PhoneUiStateCoordinator(PhoneAppViewModel initial)
    {
        Current = initial ?? throw new ArgumentNullException(nameof(initial));
        if (initial.Pairing is null)
            throw new ArgumentException(
                "Pairing state is required.",
                nameof(initial));
        if (initial.Route == PhoneUiRoute.RecipeDetail
            && initial.RecipeDetail is null)
        {
            throw new ArgumentException(
                "Recipe detail state is required for the detail route.",
                nameof(initial));
        }
    }

    /// <summary>
    /// Replaced only by Commit, apart from the constructor. Callers see whole snapshots, never a
    /// half-applied change.
    /// </summary>
    public PhoneAppViewModel Current { get; private set; }

    /// <summary>
    /// Opens any defined non-detail screen and drops the detail selection, so no stale
    /// SelectedRecipeId or RecipeDetail survives. Undefined enum values and RecipeDetail throw; the
    /// detail route must go through OpenRecipe.
    /// </summary>
    public void Navigate(PhoneUiRoute route)
    {
        EnsureRoute(route, nameof(route));
        if (route == PhoneUiRoute.RecipeDetail)
            throw new ArgumentException(
                "Recipe detail must be opened with a recipe.", nameof(route));
        Commit(Current with
        {
            Route = route,
            SelectedRecipeId = null,
            DetailReturnRoute = null,
            RecipeDetail = null
        });
    }

    /// <summary>
    /// Throwing form of TryOpenRecipe. It turns a missing recipe into an ArgumentException on the
    /// id.
    /// </summary>
    public void OpenRecipe(string id, PhoneUiRoute returnRoute)
    {
        if (!TryOpenRecipe(id, returnRoute))
            throw new ArgumentException(
                "The selected recipe is unavailable.", nameof(id));
    }

    /// <summary>
    /// Looks the id up only in the catalog that belongs to returnRoute and opens the entry it
    /// finds. It returns false when the catalog has no such id. A blank id, an undefined route or
    /// RecipeDetail throws. A non-catalog route such as Home or Pairing also throws, because
    /// FindRecipe rejects it.
    /// </summary>
    public bool TryOpenRecipe(string id, PhoneUiRoute returnRoute)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException(
                "Recipe identity is required.", nameof(id));
        EnsureRoute(returnRoute, nameof(returnRoute));
        if (returnRoute == PhoneUiRoute.RecipeDetail)
            throw new ArgumentException(
                "Recipe detail cannot return to itself.", nameof(returnRoute));
        var recipe = FindRecipe(id, returnRoute);
        if (recipe is null)
            return false;
        OpenRecipe(recipe, returnRoute);
        return true;
    }

    /// <summary>
    /// Opens a detail the caller already holds without checking that it exists in any catalog.
    /// SelectedRecipeId is taken from detail.Summary.Id, so the selection and the shown detail
    /// always agree.
    /// </summary>
    public void OpenRecipe(
        RecipeDetailViewModel detail,
        PhoneUiRoute returnRoute)
    {
        if (detail is null)
            throw new ArgumentNullException(nameof(detail));
        EnsureRoute(returnRoute, nameof(returnRoute));
        if (returnRoute == PhoneUiRoute.RecipeDetail)
            throw new ArgumentException(
                "Recipe detail cannot return to itself.", nameof(returnRoute));
        Commit(Current with
        {
            Route = PhoneUiRoute.RecipeDetail,
            SelectedRecipeId = detail.Summary.Id,
            DetailReturnRoute = returnRoute,
            RecipeDetail = detail
        });
    }

    /// <summary>
    /// Does nothing off the detail route. A null return route falls back to Home.
    /// </summary>
    public void ReturnFromRecipe()
    {
        if (Current.Route != PhoneUiRoute.RecipeDetail)
            return;
        Commit(Current with
        {
            Route = Current.DetailReturnRoute ?? PhoneUiRoute.Home,
            SelectedRecipeId = null,
            DetailReturnRoute = null,
            RecipeDetail = null
        });
    }

    /// <summary>
    /// Sends the app back to Home and clears the detail selection, but keeps all loaded catalog,
    /// advisor, pairing and layout data.
    /// </summary>
    public void Reopen()
    {
        Commit(Current with
        {
            Route = PhoneUiRoute.Home,
            SelectedRecipeId = null,
            DetailReturnRoute = null,
            RecipeDetail = null
        });
    }

    /// <summary>
    /// Stores a normalized query on one source's screen, leaving its state, results and error
    /// untouched. Community is rebuilt with its own constructor because it is a different type from
    /// the three catalogs. An unknown source throws before anything is committed.
    /// </summary>
    public void SetCatalogQuery(
        RecipeSource source,
        RecipeCatalogQuery query)
    {
        var normalized = NormalizeQuery(query);
        var next = source switch
        {
            RecipeSource.Community => Current with
            {
                Community = new CommunityScreenViewModel(
                    Current.Community.State,
                    Current.Community.Error,
                    normalized,
                    Current.Community.RecipeDetails,
                    Current.Community.ResultCount)
            },
            RecipeSource.Discovered => Current with
            {
                Discovered = WithQuery(Current.Discovered, normalized)
            },
            RecipeSource.Saved => Current with
            {
                Saved = WithQuery(Current.Saved, normalized)
            },
            RecipeSource.Phone => Current with
            {
                Phone = WithQuery(Current.Phone, normalized)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
        // If the normalized query matches the current one field by field, Commit finds no
        // reader-visible change and the revision does not move.
        Commit(next);
    }

    /// <summary>
    /// A generation that is ordinally equal to the current one is a no-op, so repeated
    /// notifications for the same save cost nothing.
    /// </summary>
    public void ChangeSaveGeneration(string generation)
    {
        if (string.Equals(
            Current.SaveGeneration, generation, StringComparison.Ordinal))
            return;
        // Resets everything scoped to a save: the three catalogs go Idle with the new generation,
        // and the advisor list empties while keeping DeliveryCapability. A detail screen drops to
        // Home because its recipe belonged to the old save. Community, Home, Pairing and Layouts
        // are kept.
        Commit(Current with
        {
            SaveGeneration = generation,
            Route = Current.Route == PhoneUiRoute.RecipeDetail
                ? PhoneUiRoute.Home
                : Current.Route,
            SelectedRecipeId = null,
            DetailReturnRoute = null,
            Discovered = Idle(Current.Discovered, generation),
            Saved = Idle(Current.Saved, generation),
            Phone = Idle(Current.Phone, generation),
            Advisor = new AdvisorScreenViewModel(
                PhoneUiLoadState.Idle,
                error: null,
                Array.Empty<AdvisorDispatchViewModel>(),
                0,
                Current.Advisor.DeliveryCapability),
            RecipeDetail = null
        });
    }

    /// <summary>
    /// Applies a background result only if it was started under the current generation; otherwise
    /// it returns false and commits nothing. The callback gets Current and must return a snapshot.
    /// A null return throws InvalidOperationException.
    /// </summary>
    public bool ApplyCompletion(
        string generation,
        Func<PhoneAppViewModel, PhoneAppViewModel> apply)
    {
        if (apply is null)
            throw new ArgumentNullException(nameof(apply));
        if (!string.Equals(
            Current.SaveGeneration, generation, StringComparison.Ordinal))
            return false;
        var applied = apply(Current)
            ?? throw new InvalidOperationException(
                "A completion must return a state snapshot.");
        // The callback cannot change SaveGeneration or Revision: both are forced back to the
        // current values, so only Commit advances Revision and only ChangeSaveGeneration switches
        // generations.
        applied = applied with
        {
            SaveGeneration = Current.SaveGeneration,
            Revision = Current.Revision
        };
        // The completion may have replaced the catalog behind an open detail, so the selection is
        // checked against the new data before committing.
        Commit(ReconcileOpenRecipe(applied));
        return true;
    }

    /// <summary>
    /// Records the outcome of a save or send action on one recipe. It searches only the Discovered
    /// and Saved catalogs, and matching rows get the new status. actionsEnabled=false marks them as
    /// still in flight. It returns false for a stale generation or when neither catalog holds the
    /// id.
    /// </summary>
    public bool ApplyRecipeAction(
        string generation,
        string recipeId,
        string actionStatus,
        bool actionsEnabled = true)
    {
        if (string.IsNullOrWhiteSpace(recipeId))
            throw new ArgumentException(
                "Recipe identity is required.", nameof(recipeId));
        if (!string.Equals(
            Current.SaveGeneration, generation, StringComparison.Ordinal))
            return false;

        var discovered = WithRecipeAction(
            Current.Discovered,
            recipeId,
            actionStatus,
            actionsEnabled,
            out var discoveredMatched);
        var saved = WithRecipeAction(
            Current.Saved,
            recipeId,
            actionStatus,
            actionsEnabled,
            out var savedMatched);
        // Neither catalog changed, so WithRecipeAction handed back the original instances and
        // there is nothing to commit.
        if (!discoveredMatched && !savedMatched)
            return false;

        var next = Current with { Discovered = discovered, Saved = saved };
        // The open detail is a separate copy of the row, so it must be updated too, or the detail
        // screen would keep showing the old status.
        if (next.Route == PhoneUiRoute.RecipeDetail
            && next.RecipeDetail is not null
            && string.Equals(
                next.RecipeDetail.Summary.Id,
                recipeId,
                StringComparison.Ordinal))
        {
            next = next with
            {
                RecipeDetail = WithActionStatus(
                    next.RecipeDetail,
                    actionStatus,
                    actionsEnabled)
            };
        }

        Commit(next);
        return true;
    }

    /// <summary>
    /// Pure helper: it returns a catalog whose rows with pending ids are flagged as in flight. It
    /// returns the same instance when the pending set is null or empty, or when every matching row
    /// is already in flight. That lets callers compare by reference to see whether anything
    /// changed.
    /// </summary>
    public static RecipeCatalogViewModel MarkActionsInFlight(
        RecipeCatalogViewModel catalog,
        IReadOnlyCollection<string> pendingRecipeIds)
    {
        if (pendingRecipeIds is null || pendingRecipeIds.Count == 0)
            return catalog;

        bool changed = false;
        var details = new List<RecipeDetailViewModel>(
            catalog.RecipeDetails.Count);
        foreach (var detail in catalog.RecipeDetails)
        {
            // Rows already in flight are skipped, so their existing ActionStatus is not
            // overwritten. A null status becomes an empty string, because WithActionStatus takes a
            // non-null one.
            if (!detail.ActionInFlight
                && Contains(pendingRecipeIds, detail.Summary.Id))
            {
                changed = true;
                details.Add(WithActionStatus(
                    detail,
                    detail.ActionStatus ?? "",
                    actionsEnabled: false));
            }
            else
            {
                details.Add(detail);
            }
        }

        return changed
            ? new RecipeCatalogViewModel(
                catalog.State,
                catalog.Error,
                catalog.Source,
                catalog.Query,
                details,
                catalog.SaveGeneration,
                catalog.ActionStatus)
            : catalog;
    }

    /// <summary>
    /// Linear ordinal scan, so ids differing only by case do not match. The cost is the set size
    /// times the catalog size.
    /// </summary>
    private static bool Contains(
        IReadOnlyCollection<string> ids,
        string id)
    {
        foreach (var candidate in ids)
        {
            if (string.Equals(candidate, id, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Updates every row whose id matches ordinally, including duplicates, and reports through
    /// matched whether any did. With no match the original catalog instance is returned, and the
    /// rebuilt list is discarded.
    /// </summary>
    private static RecipeCatalogViewModel WithRecipeAction(
        RecipeCatalogViewModel catalog,
        string recipeId,
        string actionStatus,
        bool actionsEnabled,
        out bool matched)
    {
        matched = false;
        var details = new List<RecipeDetailViewModel>(
            catalog.RecipeDetails.Count);
        foreach (var detail in catalog.RecipeDetails)
        {
            if (string.Equals(
                    detail.Summary.Id,
                    recipeId,
                    StringComparison.Ordinal))
            {
                matched = true;
                details.Add(WithActionStatus(
                    detail,
                    actionStatus,
                    actionsEnabled));
            }
            else
            {
                details.Add(detail);
            }
        }
        return matched
            ? new RecipeCatalogViewModel(
                catalog.State,
                catalog.Error,
                catalog.Source,
                catalog.Query,
                details,
                catalog.SaveGeneration,
                catalog.ActionStatus)
            : catalog;
    }

    /// <summary>
    /// Copies a detail with a new status; in flight is the inverse of actionsEnabled. For example,
    /// actionsEnabled=false gives actionInFlight=true. The other constructor arguments are copied
    /// from the source detail unchanged.
    /// </summary>
    private static RecipeDetailViewModel WithActionStatus(
        RecipeDetailViewModel detail,
        string actionStatus,
        bool actionsEnabled)
    {
        return new RecipeDetailViewModel(
            detail.Summary,
            detail.Ingredients,
            detail.CustomerPreference,
            detail.MarginPercent,
            detail.FreshnessLabel,
            detail.CanSave,
            detail.CanSend,
            actionStatus,
            detail.SourceMetadata,
            actionInFlight: !actionsEnabled);
    }

    /// <summary>
    /// Handles only the "navigate" intent with one of the known route words and answers with an
    /// envelope string carrying the current revision. A null intent, any other name or an unknown
    /// argument gets an INVALID_ARGUMENT failure, and the state is not changed. TryParseRoute never
    /// produces RecipeDetail, so Navigate does not throw here.
    /// </summary>
    public string Handle(PhoneUiIntent intent)
    {
        if (intent is null)
            return InvalidArgument();

        if (string.Equals(intent.Name, "navigate", StringComparison.Ordinal)
            && TryParseRoute(intent.Argument, out var route))
        {
            Navigate(route);
            return PhoneUiEnvelope.Success(Current.Revision, Current);
        }
        return InvalidArgument();
    }

    /// <summary>
    /// Hands out the newest committed revision once and then clears it. A second call with no
    /// commit in between returns false with revision 0.
    /// </summary>
    public bool TryTakePendingRevision(out long revision)
    {
        if (_pendingRevision is long pending)
        {
            revision = pending;
            _pendingRevision = null;
            return true;
        }
        revision = 0;
        return false;
    }

    /// <summary>
    /// The failure reports the current revision so the caller can tell which snapshot the rejected
    /// request was checked against.
    /// </summary>
    private string InvalidArgument()
    {
        return PhoneUiEnvelope.Failure(
            Current.Revision,
            new PhoneUiError(
                "INVALID_ARGUMENT", "The request is invalid.", false));
    }

    private void Commit(PhoneAppViewModel next)
    {
        // Revision identifies a changed reader-visible snapshot.
        next = next with { Revision = Current.Revision };
        // Revision is not part of the comparison, so a mutator that rebuilds identical data
        // commits nothing and leaves the pending revision alone.
        if (ReaderVisibleEquals(next, Current))
            return;

        // `checked` makes a revision past long.MaxValue throw OverflowException instead of
        // wrapping to a negative number.
        var revision = checked(Current.Revision + 1);
        Current = next with { Revision = revision };
        _pendingRevision = revision;
    }

    /// <summary>
    /// Field-by-field equality over what a reader can see, leaving out Revision. Nested screens use
    /// the helpers below. Home and a few other members are compared with their own == operators.
    /// Lists are order-sensitive, so the same rows in a new order count as a change.
    /// </summary>
    internal static bool ReaderVisibleEquals(
        PhoneAppViewModel left,
        PhoneAppViewModel right)
    {
        return left.Route == right.Route
            && string.Equals(
                left.SelectedRecipeId,
                right.SelectedRecipeId,
                StringComparison.Ordinal)
            && left.DetailReturnRoute == right.DetailReturnRoute
            && string.Equals(
                left.SaveGeneration,
                right.SaveGeneration,
                StringComparison.Ordinal)
            && left.Home == right.Home
            && CommunityEquals(left.Community, right.Community)
            && CatalogEquals(left.Discovered, right.Discovered)
            && CatalogEquals(left.Saved, right.Saved)
            && CatalogEquals(left.Phone, right.Phone)
            && AdvisorEquals(left.Advisor, right.Advisor)
            && DetailEquals(left.RecipeDetail, right.RecipeDetail)
            && PairingEquals(left.Pairing, right.Pairing)
            && LayoutsEquals(left.Layouts, right.Layouts);
    }

    /// <summary>
    /// Community has no source, generation or status fields, so it needs its own comparer separate
    /// from CatalogEquals.
    /// </summary>
    private static bool CommunityEquals(
        CommunityScreenViewModel left,
        CommunityScreenViewModel right)
    {
        return left.State == right.State
            && left.Error == right.Error
            && QueryEquals(left.Query, right.Query)
            && DetailSequenceEquals(left.RecipeDetails, right.RecipeDetails)
            && left.ResultCount == right.ResultCount;
    }

    private static bool CatalogEquals(
        RecipeCatalogViewModel left,
        RecipeCatalogViewModel right)
    {
        return left.State == right.State
            && left.Error == right.Error
            && left.Source == right.Source
            && QueryEquals(left.Query, right.Query)
            && DetailSequenceEquals(left.RecipeDetails, right.RecipeDetails)
            && string.Equals(
                left.SaveGeneration,
                right.SaveGeneration,
                StringComparison.Ordinal)
            && string.Equals(
                left.ActionStatus,
                right.ActionStatus,
                StringComparison.Ordinal);
    }

    private static bool AdvisorEquals(
        AdvisorScreenViewModel left,
        AdvisorScreenViewModel right)
    {
        return left.State == right.State
            && left.Error == right.Error
            && left.Dispatches.SequenceEqual(right.Dispatches)
            && left.UnreadCount == right.UnreadCount
            && left.DeliveryCapability == right.DeliveryCapability;
    }

    /// <summary>
    /// Effects are compared in order and ordinally, so two sets with the same effects in a
    /// different order count as different queries.
    /// </summary>
    private static bool QueryEquals(
        RecipeCatalogQuery left,
        RecipeCatalogQuery right)
    {
        return left.Sort == right.Sort
            && left.Base == right.Base
            && left.Effects.SequenceEqual(
                right.Effects, StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts must match first, so that indexing the right list never runs past its end.
    /// </summary>
    private static bool RecipeSequenceEquals(
        IReadOnlyList<RecipeSummaryViewModel> left,
        IReadOnlyList<RecipeSummaryViewModel> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int index = 0; index < left.Count; index++)
        {
            if (!RecipeEquals(left[index], right[index]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares pairwise by position after an equal-length check, for example lists of 3 and 4 rows
    /// fail at once.
    /// </summary>
    private static bool DetailSequenceEquals(
        IReadOnlyList<RecipeDetailViewModel> left,
        IReadOnlyList<RecipeDetailViewModel> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int index = 0; index < left.Count; index++)
        {
            if (!DetailEquals(left[index], right[index]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares a summary's identity, naming, effects and every economic figure. Any price or
    /// profit change therefore produces a new revision.
    /// </summary>
    private static bool RecipeEquals(
        RecipeSummaryViewModel left,
        RecipeSummaryViewModel right)
    {
        return string.Equals(left.Id, right.Id, StringComparison.Ordinal)
            && left.Source == right.Source
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            && string.Equals(
                left.BaseProduct,
                right.BaseProduct,
                StringComparison.Ordinal)
            && left.Effects.SequenceEqual(
                right.Effects, StringComparer.Ordinal)
            && left.SellPrice == right.SellPrice
            && left.Cost == right.Cost
            && left.Profit == right.Profit
            && left.AddictionPercent == right.AddictionPercent
            && left.Economics == right.Economics;
    }

    /// <summary>
    /// The reference check covers both-null and same-instance cases. Exactly one null means a
    /// detail was opened or closed.
    /// </summary>
    private static bool DetailEquals(
        RecipeDetailViewModel? left,
        RecipeDetailViewModel? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null || right is null)
            return false;
        return RecipeEquals(left.Summary, right.Summary)
            && left.Ingredients.SequenceEqual(
                right.Ingredients, StringComparer.Ordinal)
            && string.Equals(
                left.CustomerPreference,
                right.CustomerPreference,
                StringComparison.Ordinal)
            && left.MarginPercent == right.MarginPercent
            && string.Equals(
                left.FreshnessLabel,
                right.FreshnessLabel,
                StringComparison.Ordinal)
            && SourceMetadataEquals(
                left.SourceMetadata,
                right.SourceMetadata)
            && left.CanSave == right.CanSave
            && left.CanSend == right.CanSend
            && left.ActionInFlight == right.ActionInFlight
            && string.Equals(
                left.ActionStatus,
                right.ActionStatus,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// All metadata strings are compared ordinally, including the published and expiry values,
    /// which are treated as plain text.
    /// </summary>
    private static bool SourceMetadataEquals(
        RecipeSourceMetadataViewModel left,
        RecipeSourceMetadataViewModel right)
    {
        return string.Equals(left.Author, right.Author, StringComparison.Ordinal)
            && left.Upvotes == right.Upvotes
            && string.Equals(left.ProfileMode, right.ProfileMode, StringComparison.Ordinal)
            && string.Equals(left.Source, right.Source, StringComparison.Ordinal)
            && string.Equals(left.PublishedAt, right.PublishedAt, StringComparison.Ordinal)
            && string.Equals(left.ExpiresAt, right.ExpiresAt, StringComparison.Ordinal);
    }

    /// <summary>
    /// Covers the QR data and dimension as well as the code, so regenerating a QR image counts as a
    /// visible change.
    /// </summary>
    private static bool PairingEquals(
        PairingScreenViewModel left,
        PairingScreenViewModel right)
    {
        return left.State == right.State
            && left.Error == right.Error
            && string.Equals(left.PairingCode, right.PairingCode, StringComparison.Ordinal)
            && string.Equals(left.QrPngDataUri, right.QrPngDataUri, StringComparison.Ordinal)
            && string.Equals(left.QrImageName, right.QrImageName, StringComparison.Ordinal)
            && left.QrDimension == right.QrDimension
            && left.CanContinueWithoutPairing == right.CanContinueWithoutPairing;
    }

    /// <summary>
    /// Compares every layout field that is shown; nested members without a helper here use their
    /// own == operators.
    /// </summary>
    private static bool LayoutsEquals(
        LayoutsScreenViewModel left, LayoutsScreenViewModel right)
    {
        return string.Equals(left.Segment, right.Segment, StringComparison.Ordinal)
            && LayoutRowSequenceEquals(left.Mine, right.Mine)
            && LayoutRowSequenceEquals(left.Community, right.Community)
            && string.Equals(left.SyncState, right.SyncState, StringComparison.Ordinal)
            && OwnedPropertySequenceEquals(left.OwnedProperties, right.OwnedProperties)
            && string.Equals(left.TargetPropertyCode, right.TargetPropertyCode, StringComparison.Ordinal)
            && string.Equals(left.SelectedLayoutId, right.SelectedLayoutId, StringComparison.Ordinal)
            && left.SelectedLayoutDetail == right.SelectedLayoutDetail
            && left.IndicativeReadiness == right.IndicativeReadiness
            && left.ActiveApply == right.ActiveApply
            && left.PendingConfirm == right.PendingConfirm
            && string.Equals(left.ApplyError, right.ApplyError, StringComparison.Ordinal)
            && string.Equals(left.ApplyInstruction, right.ApplyInstruction, StringComparison.Ordinal)
            && left.LayoutMutation == right.LayoutMutation
            && left.LegacyPending.SequenceEqual(right.LegacyPending)
            && left.LegacyIntegrityError == right.LegacyIntegrityError
            && string.Equals(left.CaptureStatus, right.CaptureStatus, StringComparison.Ordinal)
            && string.Equals(left.CaptureMessage, right.CaptureMessage, StringComparison.Ordinal);
    }

    /// <summary>
    /// Row comparison by position; any differing field, including the cost in cents or the cloud
    /// flag, fails the match.
    /// </summary>
    private static bool LayoutRowSequenceEquals(
        IReadOnlyList<LayoutRowViewModel> left,
        IReadOnlyList<LayoutRowViewModel> right)
    {
        if (left.Count != right.Count)
            return false;
        for (var index = 0; index < left.Count; index++)
        {
            var a = left[index];
            var b = right[index];
            if (!string.Equals(a.Id, b.Id, StringComparison.Ordinal)
                || !string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                || !string.Equals(a.Source, b.Source, StringComparison.Ordinal)
                || !string.Equals(a.Summary, b.Summary, StringComparison.Ordinal)
                || a.EstCostCents != b.EstCostCents
                || !string.Equals(a.PropertyCode, b.PropertyCode, StringComparison.Ordinal)
                || a.IsCloudBacked != b.IsCloudBacked)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Owned properties are compared in order, including the host flag, the clear flag and the
    /// balance in cents.
    /// </summary>
    private static bool OwnedPropertySequenceEquals(
        IReadOnlyList<OwnedPropertyViewModel> left,
        IReadOnlyList<OwnedPropertyViewModel> right)
    {
        if (left.Count != right.Count)
            return false;
        for (var index = 0; index < left.Count; index++)
        {
            var a = left[index];
            var b = right[index];
            if (!string.Equals(a.Code, b.Code, StringComparison.Ordinal)
                || !string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                || a.IsOwnedHost != b.IsOwnedHost
                || a.IsClear != b.IsClear
                || a.BalanceCents != b.BalanceCents)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces only the query; the loaded rows stay until a new load arrives.
    /// </summary>
    private static RecipeCatalogViewModel WithQuery(
        RecipeCatalogViewModel catalog,
        RecipeCatalogQuery query)
    {
        return new RecipeCatalogViewModel(
            catalog.State,
            catalog.Error,
            catalog.Source,
            query,
            catalog.RecipeDetails,
            catalog.SaveGeneration,
            catalog.ActionStatus);
    }

    /// <summary>
    /// Keeps the source and query so the user's filters survive a save change. It empties the rows,
    /// error and action status and stamps the new generation.
    /// </summary>
    private static RecipeCatalogViewModel Idle(
        RecipeCatalogViewModel catalog,
        string generation)
    {
        return new RecipeCatalogViewModel(
            PhoneUiLoadState.Idle,
            error: null,
            catalog.Source,
            catalog.Query,
            Array.Empty<RecipeDetailViewModel>(),
            generation,
            null);
    }

    /// <summary>
    /// Returns the caller's instance when normalization changes no field, so the stored query keeps
    /// its identity.
    /// </summary>
    private static RecipeCatalogQuery NormalizeQuery(
        RecipeCatalogQuery query)
    {
        var normalized = RecipeCatalogQueryNormalizer.Normalize(query);
        return normalized.Sort != query.Sort
            || normalized.Base != query.Base
            || !normalized.Effects.SequenceEqual(
                query.Effects, StringComparer.Ordinal)
            ? normalized
            : query;
    }

    /// <summary>
    /// Keeps an open detail consistent with freshly applied data. If the return route is not a
    /// catalog, the detail falls back to Home. If the selected id is blank or missing from that
    /// catalog, the app returns to the catalog with the selection cleared. Otherwise RecipeDetail
    /// is replaced with the catalog's current row. For example, a recipe opened from SavedRecipes
    /// but missing from the new Saved rows sends the route back to SavedRecipes.
    /// </summary>
    private static PhoneAppViewModel ReconcileOpenRecipe(
        PhoneAppViewModel snapshot)
    {
        if (snapshot.Route != PhoneUiRoute.RecipeDetail)
            return snapshot;
        var returnRoute = SafeDetailReturnRoute(snapshot.DetailReturnRoute);
        var selectedId = snapshot.SelectedRecipeId;
        // Home is filtered out here because FindRecipe throws for any non-catalog route.
        var recipe = string.IsNullOrWhiteSpace(selectedId)
            || returnRoute == PhoneUiRoute.Home
            ? null
            : FindRecipe(snapshot, selectedId, returnRoute);
        return recipe is null
            ? snapshot with
            {
                Route = returnRoute,
                SelectedRecipeId = null,
                DetailReturnRoute = null,
                RecipeDetail = null
            }
            : snapshot with
            {
                SelectedRecipeId = recipe.Summary.Id,
                DetailReturnRoute = returnRoute,
                RecipeDetail = recipe
            };
    }

    /// <summary>
    /// Looks up the id in Current; the static overload does the work.
    /// </summary>
    private RecipeDetailViewModel? FindRecipe(
        string id,
        PhoneUiRoute returnRoute)
    {
        return FindRecipe(Current, id, returnRoute);
    }

    /// <summary>
    /// Only the four catalog routes have a recipe list. Any other route throws, which is why
    /// TryOpenRecipe rejects Home or Pairing with an ArgumentException. The first row whose id
    /// matches ordinally wins.
    /// </summary>
    private static RecipeDetailViewModel? FindRecipe(
        PhoneAppViewModel snapshot,
        string id,
        PhoneUiRoute returnRoute)
    {
        IReadOnlyList<RecipeDetailViewModel> details = returnRoute switch
        {
            PhoneUiRoute.Community => snapshot.Community.RecipeDetails,
            PhoneUiRoute.DiscoveredMixes => snapshot.Discovered.RecipeDetails,
            PhoneUiRoute.SavedRecipes => snapshot.Saved.RecipeDetails,
            PhoneUiRoute.PhoneRecipes => snapshot.Phone.RecipeDetails,
            _ => throw new ArgumentException(
                "Recipe detail must return to a recipe catalog.",
                nameof(returnRoute))
        };
        return details.FirstOrDefault(recipe =>
            string.Equals(recipe.Summary.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps null and every non-catalog route to Home, so reconciliation never feeds an unsearchable
    /// route to FindRecipe.
    /// </summary>
    private static PhoneUiRoute SafeDetailReturnRoute(
        PhoneUiRoute? route)
    {
        return route is PhoneUiRoute.Community
            or PhoneUiRoute.DiscoveredMixes
            or PhoneUiRoute.SavedRecipes
            or PhoneUiRoute.PhoneRecipes
            ? route.Value
            : PhoneUiRoute.Home;
    }

    /// <summary>
    /// Rejects values cast from integers that name no member, such as (PhoneUiRoute)99, before they
    /// reach a switch or the snapshot.
    /// </summary>
    private static void EnsureRoute(PhoneUiRoute route, string parameterName)
    {
        if (!Enum.IsDefined(typeof(PhoneUiRoute), route))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    /// <summary>
    /// Matches lowercase route words exactly and case-sensitively, so "Home" fails. On failure
    /// route is still set to Home, but the false result is what callers must check. RecipeDetail
    /// has no word and cannot be reached this way.
    /// </summary>
    private static bool TryParseRoute(string? value, out PhoneUiRoute route)
    {
        route = value switch
        {
            "home" => PhoneUiRoute.Home,
            "community" => PhoneUiRoute.Community,
            "discovered" => PhoneUiRoute.DiscoveredMixes,
            "saved" => PhoneUiRoute.SavedRecipes,
            "phone" => PhoneUiRoute.PhoneRecipes,
            "advisor" => PhoneUiRoute.AdvisorDispatches,
            "pairing" => PhoneUiRoute.Pairing,
            "layouts" => PhoneUiRoute.Layouts,
            _ => PhoneUiRoute.Home
        };
        return value is "home" or "community" or "discovered" or "saved"
            or "phone" or "advisor" or "pairing" or "layouts";
    }
}
