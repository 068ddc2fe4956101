/*
 * Turns bridge, save and phone data into the view models behind the tile's home, pairing, advisor
 * and recipe catalog screens. Each public projector checks its inputs, picks a PhoneUiLoadState,
 * and for catalogs runs the normalized query through RecipeCatalogQueryApplier after building one
 * RecipeDetailViewModel per recipe. Discovered and saved recipes share one economics path: a saved
 * recipe is first rebuilt as a LocalMix, so both use the same cache key and effect derivation.
 * Display text passes through SafeText and numeric fields through TryDecimal, so blanks get
 * fallbacks and unparseable numbers become null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal static class PhoneScreenProjectors
{
    /// <summary>
    /// Delegates entirely to the coordinator; no validation or state mapping happens here.
    /// </summary>
    internal static LayoutsScreenViewModel Layouts(Layouts.PhoneUiLayoutsCoordinator coordinator)
        => coordinator.Project();

    public static IReadOnlyList<RecipeDetailViewModel> Community(IReadOnlyList<CommunityMix> mixes)
    {
        if (mixes is null)
        {
            throw new ArgumentNullException(nameof(mixes));
        }

        // The array is built eagerly with ToArray, so a null entry throws during this call. The
        // message carries the zero-based index of the first null entry.
        return mixes.Select((mix, index) =>
        {
            if (mix is null)
            {
                throw new ArgumentException($"Community mix {index} is missing.", nameof(mixes));
            }

            return CommunityDetail(mix);
        }).ToArray();
    }

    public static HomeScreenViewModel Home(HomeProjectionInput input)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        if (input.ManualSync is null)
        {
            throw new ArgumentException("Manual sync state is required.", nameof(input));
        }

        if (input.LiveContext is null)
        {
            throw new ArgumentException("Live context is required.", nameof(input));
        }

        // A null bridge still yields a full view model instead of throwing. The counts and
        // manual-sync label are kept, but the request flag and the paired flag are forced false.
        var bridge = input.Bridge;
        if (bridge is null)
        {
            return new HomeScreenViewModel(
                PhoneUiLoadState.Unavailable,
                Error("BRIDGE_UNAVAILABLE", "DraveVan bridge is unavailable.", true),
                "DraveVan bridge unavailable",
                true,
                false,
                false,
                Count(input.CommunityCount),
                Count(input.DiscoveredCount),
                Count(input.SavedCount),
                Count(input.PhoneCount),
                Count(input.AdvisorUnread),
                input.ManualSync.State,
                input.ManualSync.Label,
                false,
                false,
                input.ActionMessage);
        }

        var paired = IsPaired(bridge);
        var state = HomeState(input, paired);
        // The summary is picked in order. If unpaired, it is the fixed "not connected" text. If
        // paired with no active save (state Empty), it is the bridge's save line. Otherwise it is
        // the bridge status, with a fallback when that text is blank.
        var summary = !paired ? "Mobile Phone not currently connected" : state == PhoneUiLoadState.Empty ? SafeText(bridge.SaveLine, "No active save is loaded.") : SafeText(bridge.Status, "Mobile Phone connected");
        return new HomeScreenViewModel(
            state,
            null,
            summary,
            true,
            false,
            !paired,
            Count(input.CommunityCount),
            Count(input.DiscoveredCount),
            Count(input.SavedCount),
            Count(input.PhoneCount),
            Count(input.AdvisorUnread),
            input.ManualSync.State,
            input.ManualSync.Label,
            input.ManualSync.CanRequest,
            paired,
            input.ActionMessage);
    }

    public static RecipeCatalogViewModel Discovered(IReadOnlyList<LocalMix> mixes, IReadOnlyDictionary<string, EconomicsResult> economics, RecipeCatalogQuery query, string saveGeneration)
    {
        if (mixes is null)
        {
            throw new ArgumentNullException(nameof(mixes));
        }

        if (economics is null)
        {
            throw new ArgumentNullException(nameof(economics));
        }

        // The query is normalized before any early return, so even an unavailable or empty result
        // echoes the normalized query back to the caller.
        var requested = RecipeCatalogQueryNormalizer.Normalize(query);
        // The save check comes before the empty check. With a blank generation the result is
        // NO_ACTIVE_SAVE even when mixes were supplied.
        if (!HasSave(saveGeneration))
        {
            return CatalogUnavailable(RecipeSource.Discovered, requested, saveGeneration, "NO_ACTIVE_SAVE", "Load a game save before viewing discovered mixes.");
        }

        if (mixes.Count == 0)
        {
            return new RecipeCatalogViewModel(
                PhoneUiLoadState.Empty,
                null,
                RecipeSource.Discovered,
                requested,
                Array.Empty<RecipeDetailViewModel>(),
                saveGeneration,
                "No discovered mixes found yet.\nMake a mix at the station, then check back.");
        }

        // Details are built for every mix before the query is applied. The status below is then
        // computed from the projected list, not the full one.
        var details = mixes.Select(mix => DiscoveredDetail(mix, economics)).ToArray();
        var projected = RecipeCatalogQueryApplier.Apply(details, requested);
        return new RecipeCatalogViewModel(
            PhoneUiLoadState.Ready,
            null,
            RecipeSource.Discovered,
            requested,
            projected,
            saveGeneration,
            DiscoveredStatus(projected.Select(detail => detail.Summary).ToArray()));
    }

    public static RecipeCatalogViewModel Saved(IReadOnlyList<LocalSavedRecipe> recipes, IReadOnlyDictionary<string, EconomicsResult> economics, RecipeCatalogQuery query, string saveGeneration)
    {
        if (recipes is null)
        {
            throw new ArgumentNullException(nameof(recipes));
        }

        if (economics is null)
        {
            throw new ArgumentNullException(nameof(economics));
        }

        var requested = RecipeCatalogQueryNormalizer.Normalize(query);
        if (!HasSave(saveGeneration))
        {
            return CatalogUnavailable(RecipeSource.Saved, requested, saveGeneration, "NO_ACTIVE_SAVE", "Load a game save before using saved recipes.");
        }

        if (recipes.Count == 0)
        {
            return new RecipeCatalogViewModel(
                PhoneUiLoadState.Empty,
                null,
                RecipeSource.Saved,
                requested,
                Array.Empty<RecipeDetailViewModel>(),
                saveGeneration,
                "No recipes saved in the tile yet.\nUse Save Recipe on a discovered in-game mix.");
        }

        // SavedDetail rebuilds each recipe as a LocalMix internally, so saved and discovered
        // recipes look up economics with the same kind of key.
        var details = recipes.Select(recipe => SavedDetail(recipe, economics)).ToArray();
        var projected = RecipeCatalogQueryApplier.Apply(details, requested);
        return new RecipeCatalogViewModel(
            PhoneUiLoadState.Ready,
            null,
            RecipeSource.Saved,
            requested,
            projected,
            saveGeneration,
            "Saved here");
    }

    public static RecipeCatalogViewModel Phone(PhoneRecipeAvailabilityRead availability, RecipeCatalogQuery query, string saveGeneration)
    {
        if (availability is null)
        {
            throw new ArgumentNullException(nameof(availability));
        }

        var requested = RecipeCatalogQueryNormalizer.Normalize(query);
        if (!HasSave(saveGeneration))
        {
            return CatalogUnavailable(RecipeSource.Phone, requested, saveGeneration, "NO_ACTIVE_SAVE", "Load a game save before viewing private phone recipes.");
        }

        // Expired and Empty are rejected before the snapshot is touched. This order matters
        // because PhoneDetail throws for those two states, so they must never reach the Select
        // below.
        if (availability.State == PhoneRecipeAvailabilityState.Expired)
        {
            return CatalogUnavailable(RecipeSource.Phone, requested, saveGeneration, "PHONE_RECIPES_EXPIRED", "Phone recipes expired. Open the app and send them again.");
        }

        if (availability.State == PhoneRecipeAvailabilityState.Empty)
        {
            return CatalogUnavailable(RecipeSource.Phone, requested, saveGeneration, "PHONE_RECIPES_UNAVAILABLE", "No private phone recipes are available yet. Send an individual saved recipe from the app.");
        }

        var snapshot = availability.Snapshot;
        // A displayable state can still lack a snapshot or its recipe list; that case is reported
        // the same way as Empty.
        if (snapshot?.Recipes is null)
        {
            return CatalogUnavailable(RecipeSource.Phone, requested, saveGeneration, "PHONE_RECIPES_UNAVAILABLE", "No private phone recipes are available yet. Send an individual saved recipe from the app.");
        }

        // PhoneDetail runs here, before the state switch. An undefined state with at least one
        // recipe throws inside it, so the fallback arm below is only reached when the list is
        // empty.
        var details = snapshot.Recipes.Select(recipe => PhoneDetail(recipe, availability.State)).ToArray();
        // Offline and Stale both map to Stale but keep their recipes. Only Fresh can become Ready,
        // and Fresh with zero recipes becomes Empty.
        var state = availability.State switch
        {
            PhoneRecipeAvailabilityState.Fresh => details.Length == 0 ? PhoneUiLoadState.Empty : PhoneUiLoadState.Ready,
            PhoneRecipeAvailabilityState.Offline => PhoneUiLoadState.Stale,
            PhoneRecipeAvailabilityState.Stale => PhoneUiLoadState.Stale,
            _ => PhoneUiLoadState.Unavailable
        };
        // The zero-length guard arm comes after the Offline and Stale arms. An offline or stale
        // snapshot with no recipes therefore still reports its offline or stale text.
        var status = availability.State switch
        {
            PhoneRecipeAvailabilityState.Offline => "Offline; showing the last fetched private snapshot.",
            PhoneRecipeAvailabilityState.Stale => "Showing stale recipes; reconnect the paired bridge to refresh.",
            _ when details.Length == 0 => "No private phone recipes are available yet. Send an individual saved recipe from the app.",
            _ => "Private recipes from your paired phone"
        };
        var projected = RecipeCatalogQueryApplier.Apply(details, requested);
        return new RecipeCatalogViewModel(
            state,
            null,
            RecipeSource.Phone,
            requested,
            state == PhoneUiLoadState.Unavailable ? Array.Empty<RecipeDetailViewModel>() : projected,
            saveGeneration,
            status);
    }

    public static RecipeDetailViewModel CommunityDetail(CommunityMix mix)
    {
        if (mix is null)
        {
            throw new ArgumentNullException(nameof(mix));
        }

        // Community numbers that do not convert to decimal become null instead of failing the
        // whole card.
        decimal? addiction = TryDecimal(mix.Addiction, out var value) ? value : null;
        decimal? profitMargin = TryDecimal(mix.ProfitMargin, out var margin) ? margin : null;
        // Community cards have no cost or profit, so economics is always Unavailable and the sell
        // price is passed through as given. Save and send are both disabled.
        return new RecipeDetailViewModel(
            new RecipeSummaryViewModel(
                id: CommunityRecipeId(mix),
                source: RecipeSource.Community,
                name: SafeText(RecipeCardPresentation.FriendlyRecipeTitle(mix.Name, mix.Product), "Custom Mix"),
                baseProduct: SafeText(GameDatasetIds.FriendlyName(mix.Product ?? ""), "Unknown product"),
                effects: ProjectEffects(mix.Effects),
                sellPrice: mix.SellPrice,
                cost: null,
                profit: null,
                addictionPercent: addiction,
                economics: EconomicsState.Unavailable),
            ProjectIngredients(mix.Ingredients),
            null,
            profitMargin,
            "Community recipe",
            canSave: false,
            canSend: false,
            actionStatus: null,
            new RecipeSourceMetadataViewModel(
                Author: OptionalText(mix.Author),
                Upvotes: mix.Upvotes,
                ProfileMode: null,
                Source: null,
                PublishedAt: null,
                ExpiresAt: null));
    }

    public static RecipeDetailViewModel DiscoveredDetail(LocalMix mix, IReadOnlyDictionary<string, EconomicsResult> economics)
    {
        if (mix is null)
        {
            throw new ArgumentNullException(nameof(mix));
        }

        if (economics is null)
        {
            throw new ArgumentNullException(nameof(economics));
        }

        // Saving is allowed only when the disabled reason is null or whitespace. Otherwise that
        // reason becomes the action status, with a fallback if it is blank.
        var saveAvailable = string.IsNullOrWhiteSpace(mix.SaveDisabledReason);
        return new RecipeDetailViewModel(
            ProjectLocalMix(mix, RecipeSource.Discovered, economics),
            ProjectIngredients(mix.Ingredients),
            null,
            ProjectEconomics(mix, economics).MarginPercent,
            "Found in this game save",
            saveAvailable,
            canSend: false,
            saveAvailable ? null : SafeText(mix.SaveDisabledReason, "Saving is unavailable."));
    }

    public static RecipeDetailViewModel SavedDetail(LocalSavedRecipe recipe, IReadOnlyDictionary<string, EconomicsResult> economics)
    {
        if (recipe is null)
        {
            throw new ArgumentNullException(nameof(recipe));
        }

        if (economics is null)
        {
            throw new ArgumentNullException(nameof(economics));
        }

        // Saved recipes can be sent but not saved again, and their action status is always "Saved
        // here".
        return new RecipeDetailViewModel(
            ProjectSavedRecipe(recipe, economics),
            ProjectIngredients(recipe.Ingredients),
            null,
            ProjectEconomics(SavedRecipeAsMix(recipe), economics).MarginPercent,
            "Saved locally",
            canSave: false,
            canSend: true,
            actionStatus: "Saved here");
    }

    /// <summary>
    /// The availability state must already be validated. Undefined values and Empty or Expired
    /// throw, because this method never builds a detail for a snapshot that can't be displayed.
    /// </summary>
    public static RecipeDetailViewModel PhoneDetail(BridgePhoneRecipe recipe, PhoneRecipeAvailabilityState availability)
    {
        if (recipe is null)
        {
            throw new ArgumentNullException(nameof(recipe));
        }

        if (!Enum.IsDefined(typeof(PhoneRecipeAvailabilityState), availability))
        {
            throw new ArgumentOutOfRangeException(nameof(availability));
        }

        if (availability is PhoneRecipeAvailabilityState.Empty or PhoneRecipeAvailabilityState.Expired)
        {
            throw new ArgumentException("Phone recipe detail requires a validated displayable snapshot.", nameof(availability));
        }

        // The margin comes back through the out parameter, because the summary view model carries
        // no margin field.
        var summary = ProjectPhoneRecipe(recipe, out var marginPercent);
        var ingredients = ProjectIngredients(recipe.IngredientIds);
        // The throwing arm cannot be reached after the two guards above. It keeps the switch
        // exhaustive for the compiler.
        var footnote = availability switch
        {
            PhoneRecipeAvailabilityState.Fresh => "Private from phone",
            PhoneRecipeAvailabilityState.Offline => "Offline snapshot",
            PhoneRecipeAvailabilityState.Stale => "Stale snapshot",
            _ => throw new ArgumentOutOfRangeException(nameof(availability))
        };
        return new RecipeDetailViewModel(
            summary,
            ingredients,
            null,
            marginPercent,
            footnote,
            canSave: false,
            canSend: false,
            actionStatus: null,
            new RecipeSourceMetadataViewModel(
                Author: null,
                Upvotes: null,
                ProfileMode: OptionalText(recipe.ProfileMode),
                Source: OptionalText(recipe.Source),
                PublishedAt: OptionalText(recipe.PublishedAt),
                ExpiresAt: OptionalText(recipe.ExpiresAt)));
    }

    /// <summary>
    /// nowTick defaults to 0. With a deadline above zero the QR then counts as unexpired, so
    /// callers that care about expiry must pass the current tick.
    /// </summary>
    public static PairingScreenViewModel Pairing(BridgeStatus bridge, long nowTick = 0L, string? qrPngDataUri = null, string? qrImageName = null, int? qrDimension = null)
    {
        if (bridge is null)
        {
            return new PairingScreenViewModel(
                PhoneUiLoadState.Unavailable,
                Error("PAIRING_UNAVAILABLE", "Phone pairing is unavailable right now.", true),
                null,
                null,
                CanContinueWithoutPairing: true,
                QrImageName: null,
                QrDimension: null);
        }

        // The code is trimmed before display; an all-whitespace code counts as no code and gives
        // the Idle state.
        var trimmedCode = string.IsNullOrWhiteSpace(bridge.PairingCode) ? null : bridge.PairingCode.Trim();
        // The QR shows only when a code exists, a deadline is set, and nowTick is strictly before
        // that deadline. Example: deadline 500 and now 500 hides the QR but still shows the code.
        var qrVisible = trimmedCode is not null
            && bridge.PairingQrDeadlineTick is long deadline
            && nowTick < deadline;
        return new PairingScreenViewModel(
            trimmedCode is null ? PhoneUiLoadState.Idle : PhoneUiLoadState.Ready,
            null,
            trimmedCode,
            qrVisible ? qrPngDataUri : null,
            CanContinueWithoutPairing: true,
            QrImageName: qrVisible ? qrImageName : null,
            QrDimension: qrVisible ? qrDimension : null);
    }

    public static AdvisorScreenViewModel Advisor(AdvisorDispatchesViewState snapshot, AdvisorDeliveryCapability capability)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        var messages = snapshot.Messages ?? Array.Empty<AdvisorDispatchMessage>();
        // Read ids are compared ordinally, so ids differing only in case count as different
        // messages.
        var readIds = snapshot.UiState?.ReadIds is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(snapshot.UiState.ReadIds, StringComparer.Ordinal);
        // The read flag is checked against the raw message id, not the displayed fallback id.
        var projected = messages.Select(message => new AdvisorDispatchViewModel(
            SafeText(message.Id, "advisor-dispatch"),
            SafeText(message.PersonaLabel, "Advisor"),
            SafeText(message.LocalTimestamp, ""),
            SafeText(message.Headline, ""),
            SafeText(message.Body, ""),
            readIds.Contains(message.Id))).ToArray();

        // Unavailable storage overrides the read state. Existing messages are shown as Stale with
        // a retryable error, and an empty list becomes Empty.
        if (!snapshot.StorageAvailable)
        {
            return new AdvisorScreenViewModel(
                projected.Length == 0 ? PhoneUiLoadState.Empty : PhoneUiLoadState.Stale,
                Error("ADVISOR_STORAGE_UNAVAILABLE", SafeText(snapshot.StatusText, "Advisor Dispatches unavailable right now."), true),
                projected,
                Count(snapshot.UnreadCount),
                capability);
        }

        // Missing maps to Empty even if messages were supplied, and Expired keeps its messages but
        // marks them Stale. Any other value becomes Unavailable.
        var state = snapshot.State switch
        {
            AdvisorDispatchesReadState.Fresh => projected.Length == 0 ? PhoneUiLoadState.Empty : PhoneUiLoadState.Ready,
            AdvisorDispatchesReadState.Missing => PhoneUiLoadState.Empty,
            AdvisorDispatchesReadState.Expired => PhoneUiLoadState.Stale,
            _ => PhoneUiLoadState.Unavailable
        };

        // An error is attached only for Stale and Unavailable. Ready and Empty carry none.
        var error = state switch
        {
            PhoneUiLoadState.Stale => Error("ADVISOR_DISPATCHES_STALE", SafeText(snapshot.StatusText, "Advisor Dispatches are stale."), true),
            PhoneUiLoadState.Unavailable => Error("ADVISOR_DISPATCHES_UNAVAILABLE", SafeText(snapshot.StatusText, "Advisor Dispatches unavailable right now."), true),
            _ => null
        };
        return new AdvisorScreenViewModel(state, error, projected, Count(snapshot.UnreadCount), capability);
    }

    /// <summary>
    /// The checks run in order, and the first match wins. Unpaired is always Ready, since the
    /// summary already says the phone is not connected. Paired with a queued or syncing manual sync
    /// is Loading. Paired without an active save is Empty. After that, an unavailable manual sync
    /// gives Stale and anything else gives Ready.
    /// </summary>
    private static PhoneUiLoadState HomeState(HomeProjectionInput input, bool paired)
    {
        if (!paired)
        {
            return PhoneUiLoadState.Ready;
        }

        if (input.ManualSync.State is ManualSyncState.Queued or ManualSyncState.Syncing)
        {
            return PhoneUiLoadState.Loading;
        }

        if (!HasActiveSave(input))
        {
            return PhoneUiLoadState.Empty;
        }

        return input.ManualSync.State == ManualSyncState.Unavailable ? PhoneUiLoadState.Stale : PhoneUiLoadState.Ready;
    }

    /// <summary>
    /// Any one signal counts as an active save. It can be a non-null field of live context, a
    /// positive discovered, saved or phone count, or a save line starting with "Save:" in any
    /// letter case.
    /// </summary>
    private static bool HasActiveSave(HomeProjectionInput input)
    {
        var live = input.LiveContext;
        if (live.RankName is not null || live.Tier is not null || live.ElapsedDays is not null || live.Weekday is not null)
        {
            return true;
        }

        if (input.DiscoveredCount > 0 || input.SavedCount > 0 || input.PhoneCount > 0)
        {
            return true;
        }

        return input.Bridge?.SaveLine?.StartsWith("Save:", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Pairing is treated as whatever the unlink check reports, so the home screen and unlink
    /// availability cannot disagree.
    /// </summary>
    private static bool IsPaired(BridgeStatus bridge) => UnlinkAvailability.IsAvailable(bridge);

    private static RecipeSummaryViewModel ProjectLocalMix(LocalMix mix, RecipeSource source, IReadOnlyDictionary<string, EconomicsResult> economics)
    {
        if (mix is null)
        {
            throw new ArgumentException("A discovered mix is missing.", nameof(mix));
        }

        var projectedEconomics = ProjectEconomics(mix, economics);
        // The id comes from the base and the ingredient list, with nulls replaced by empty values.
        // The addiction percent is always null for local mixes.
        return new RecipeSummaryViewModel(
            RecipeProjectionIdentity.SavedRecipeId(mix.Base ?? "", mix.Ingredients ?? new List<string>()),
            source,
            SafeText(RecipeCardPresentation.FriendlyRecipeTitle(mix.GameName, mix.Name), "Custom Mix"),
            SafeText(GameDatasetIds.FriendlyName(mix.Base ?? ""), "Unknown product"),
            ProjectEffects(mix),
            projectedEconomics.SellPrice,
            projectedEconomics.Cost,
            projectedEconomics.Profit,
            null,
            projectedEconomics.State);
    }

    private static RecipeSummaryViewModel ProjectSavedRecipe(LocalSavedRecipe recipe, IReadOnlyDictionary<string, EconomicsResult> economics)
    {
        if (recipe is null)
        {
            throw new ArgumentException("A saved recipe is missing.", nameof(recipe));
        }

        // The recipe is rebuilt as a LocalMix, so effects and the economics cache key are derived
        // exactly as for discovered mixes.
        var asMix = SavedRecipeAsMix(recipe);
        var projected = ProjectEconomics(asMix, economics);
        return new RecipeSummaryViewModel(
            RecipeProjectionIdentity.SavedRecipeId(recipe),
            RecipeSource.Saved,
            SafeText(RecipeCardPresentation.FriendlyRecipeTitle(recipe.Name, recipe.ProductId), "Custom Mix"),
            SafeText(GameDatasetIds.FriendlyName(recipe.Base ?? ""), "Unknown product"),
            ProjectEffects(asMix),
            projected.SellPrice,
            projected.Cost,
            projected.Profit,
            null,
            projected.State);
    }

    private static RecipeSummaryViewModel ProjectPhoneRecipe(BridgePhoneRecipe recipe, out decimal? marginPercent)
    {
        if (recipe is null)
        {
            throw new ArgumentException("A phone recipe is missing.", nameof(recipe));
        }

        var hasSellPrice = TryDecimal(recipe.SellPrice, out var sellPrice);
        var hasProfit = TryDecimal(recipe.Profit, out var profit);
        var hasMargin = TryDecimal(recipe.ProfitMargin, out var margin);
        // Economics is Ready only when all three numbers convert. Each value that does convert is
        // still shown individually.
        var complete = hasSellPrice && hasProfit && hasMargin;
        marginPercent = hasMargin ? margin : null;
        return new RecipeSummaryViewModel(
            recipe.RecipeId,
            RecipeSource.Phone,
            SafeText(RecipeCardPresentation.FriendlyRecipeTitle(recipe.Name, recipe.ProductId), "Custom Mix"),
            SafeText(GameDatasetIds.FriendlyName(recipe.ProductId ?? ""), "Unknown product"),
            recipe.EffectsAvailable ? ProjectEffects(recipe.Effects) : Array.Empty<string>(),
            hasSellPrice ? sellPrice : null,
            hasSellPrice && hasProfit ? sellPrice - profit : null,
            hasProfit ? profit : null,
            null,
            complete ? EconomicsState.Ready : EconomicsState.Unavailable);
    }

    private static ProjectedEconomics ProjectEconomics(LocalMix mix, IReadOnlyDictionary<string, EconomicsResult> economics)
    {
        var key = RecipeProjectionIdentity.EconomicsCacheKey(mix);
        // A missing or null cache entry means the result is still pending (Calculating), not
        // unavailable.
        if (!economics.TryGetValue(key, out var result) || result is null)
        {
            return ProjectedEconomics.Calculating;
        }

        // An entry that is present but not available, or whose sell price, cost or profit fails to
        // convert, is Unavailable. Only the margin is optional.
        if (!result.Available || !TryDecimal(result.SellPrice, out var sellPrice) || !TryDecimal(result.ProductionCost, out var cost) || !TryDecimal(result.Profit, out var profit))
        {
            return ProjectedEconomics.Unavailable;
        }

        decimal? marginPercent = TryDecimal(result.ProfitMargin, out var margin) ? margin : null;
        return new ProjectedEconomics(EconomicsState.Ready, sellPrice, cost, profit, marginPercent);
    }

    /// <summary>
    /// A mix without steps has no derivable effects, so it yields an empty list instead of calling
    /// ObservedEffects.
    /// </summary>
    private static IReadOnlyList<string> ProjectEffects(LocalMix mix)
        => mix.Steps is null
            ? Array.Empty<string>()
            : ObservedEffects.FromMix(mix).Effects.Select(effect => effect.Label).ToArray();

    /// <summary>
    /// Names are canonicalized and then deduplicated case-insensitively, keeping first-seen order.
    /// Two unrecognized names collapse into a single "Unknown game effect" entry.
    /// </summary>
    private static IReadOnlyList<string> ProjectEffects(IEnumerable<string>? effects)
    {
        if (effects is null)
        {
            return Array.Empty<string>();
        }

        var projected = new List<string>();
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var effect in effects)
        {
            var label = ObservedEffects.TryCanonicalizeEffectName(effect, out var canonical)
                ? canonical
                : "Unknown game effect";
            if (labels.Add(label))
            {
                projected.Add(label);
            }
        }

        return projected;
    }

    /// <summary>
    /// A null list yields no ingredients. A null entry is looked up as an empty id and falls back
    /// to "Unknown ingredient" when the friendly name is blank.
    /// </summary>
    private static IReadOnlyList<string> ProjectIngredients(IEnumerable<string>? ingredients)
        => (ingredients ?? Array.Empty<string>()).Select(ingredient => SafeText(GameDatasetIds.FriendlyName(ingredient ?? ""), "Unknown ingredient")).ToArray();

    /// <summary>
    /// Catalog errors are marked not retryable, and the status line is null because the error
    /// carries the message.
    /// </summary>
    private static RecipeCatalogViewModel CatalogUnavailable(RecipeSource source, RecipeCatalogQuery query, string? saveGeneration, string code, string message)
        => new(
            PhoneUiLoadState.Unavailable,
            Error(code, message, false),
            source,
            query,
            Array.Empty<RecipeDetailViewModel>(),
            saveGeneration,
            null);

    /// <summary>
    /// Calculating takes precedence over Unavailable, and both take precedence over the count line.
    /// An empty list reads "0 mixes from your save".
    /// </summary>
    private static string DiscoveredStatus(IReadOnlyList<RecipeSummaryViewModel> recipes)
    {
        if (recipes.Any(recipe => recipe.Economics == EconomicsState.Calculating))
        {
            return "Calculating sell price, cost, and margin...";
        }

        if (recipes.Any(recipe => recipe.Economics == EconomicsState.Unavailable))
        {
            return "Economics unavailable";
        }

        return recipes.Count == 1 ? "1 mix from your save" : $"{recipes.Count} mixes from your save";
    }

    /// <summary>
    /// The message also goes through SafeText, so a blank message becomes "Unavailable.".
    /// </summary>
    private static PhoneUiError Error(string code, string message, bool retryable)
        => new(code, SafeText(message, "Unavailable."), retryable);

    /// <summary>
    /// The fallback goes through the same replacements as the value. The output contains none of
    /// the ellipsis, middle-dot or check-mark characters, which are swapped for plain ASCII text.
    /// </summary>
    private static string SafeText(string? value, string fallback)
        => (string.IsNullOrWhiteSpace(value) ? fallback : value)
            .Replace("…", "...", StringComparison.Ordinal)
            .Replace(" · ", " - ", StringComparison.Ordinal)
            .Replace("·", "-", StringComparison.Ordinal)
            .Replace("✓", "[OK]", StringComparison.Ordinal);

    /// <summary>
    /// Whitespace-only text becomes null, but non-blank text is returned untrimmed.
    /// </summary>
    private static string? OptionalText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    /// <summary>
    /// The double is round-tripped through invariant "R" text and parsed with Float style, so
    /// exponent forms such as 1E-05 convert. NaN, infinities, and magnitudes beyond decimal's range
    /// (about 7.9e28) fail and return false.
    /// </summary>
    private static bool TryDecimal(double value, out decimal projected)
        => decimal.TryParse(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out projected);
    /// <summary>
    /// Fields are joined with NUL, and list items with U+001F, so values cannot run into each
    /// other. The SHA-256 of the UTF-8 text is lowercased to 64 hex digits after the "community:"
    /// prefix. Null and empty fields hash the same, and ingredient order changes the id.
    /// </summary>
    internal static string CommunityRecipeId(CommunityMix mix)
    {
        var source = string.Join(
            "\0",
            mix.Name ?? "",
            mix.Author ?? "",
            mix.Product ?? "",
            string.Join("\u001F", mix.Ingredients ?? new List<string>()),
            string.Join("\u001F", mix.Effects ?? new List<string>()));
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source));
        return "community:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }
    /// <summary>
    /// Only a null or whitespace generation counts as having no save; any other text is accepted.
    /// </summary>
    private static bool HasSave(string? saveGeneration) => !string.IsNullOrWhiteSpace(saveGeneration);

    /// <summary>
    /// Example: -3 becomes 0, while 7 stays 7.
    /// </summary>
    private static int Count(int value) => Math.Max(0, value);

    /// <summary>
    /// The lists are copied into new lists, so the mix never shares list instances with the recipe.
    /// Both Name and GameName take the recipe name.
    /// </summary>
    private static LocalMix SavedRecipeAsMix(LocalSavedRecipe recipe) => new()
    {
        Name = recipe.Name ?? "",
        GameName = recipe.Name ?? "",
        ProductId = recipe.ProductId ?? "",
        Base = recipe.Base ?? "",
        Ingredients = recipe.Ingredients is null ? new List<string>() : new List<string>(recipe.Ingredients),
        Steps = recipe.Steps is null ? new List<LocalMixStep>() : new List<LocalMixStep>(recipe.Steps)
    };

    /// <summary>
    /// Carries sell price, cost, profit and margin together, so a summary and its margin come from
    /// one cache lookup each time.
    /// </summary>
    private sealed record ProjectedEconomics(
        EconomicsState State,
        decimal? SellPrice,
        decimal? Cost,
        decimal? Profit,
        decimal? MarginPercent)
    {
        /// <summary>
        /// Shared instances for the two non-ready outcomes, with every number null.
        /// </summary>
        public static ProjectedEconomics Calculating { get; } = new(EconomicsState.Calculating, null, null, null, null);
        public static ProjectedEconomics Unavailable { get; } = new(EconomicsState.Unavailable, null, null, null, null);
    }
}
