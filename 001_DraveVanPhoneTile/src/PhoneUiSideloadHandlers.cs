/*
 * Takes a handler name and a string argument from the phone frontend, checks the argument and
 * forwards the request to the shared context. The context is used for navigation, catalog queries,
 * the action queue and optional layout callbacks. Each path returns an envelope string stamped
 * with the current state revision. Accepted changes request a publication before the
 * acknowledgement is built. page.ready and state.get do not request one. Bad input becomes a
 * non-retryable INVALID_ARGUMENT. A full queue or any thrown exception becomes a retryable
 * APPLICATION_ERROR.
 */
namespace DraveVan.PhoneTile;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using DraveVan.PhoneTile.Layouts.Engine;

internal sealed class PhoneUiSideloadHandlers
{
    /// <summary>
    /// Counted in UTF-16 characters of the raw argument, before any JSON parsing. It applies only
    /// to catalog.query and layout.legacy.dismiss.
    /// </summary>
    private const int MaximumQueryLength = 2048;
    /// <summary>
    /// Applies to layout ids checked through IsBounded, both in layout.rename and layout.delete.
    /// </summary>
    private const int MaximumLayoutIdLength = 64;
    private const int MaximumLayoutNameLength = 80;
    private readonly PhoneUiSideloadHandlerContext _context;
    /// <summary>
    /// Lists the same twenty names that Handle dispatches, so a name added to one must be added to
    /// the other. Any name missing from the switch falls through to Invalid.
    /// </summary>
    internal static readonly IReadOnlyList<string> HandlerNames =
    [
        "state.get", "navigate", "recipe.open", "catalog.query",
        "action", "back", "retry", "page.ready",
        "layout.library.refresh", "layout.select", "layout.setTarget",
        "layout.rename", "layout.delete", "layout.capture",
        "layout.preflight", "layout.confirm", "layout.cancel",
        "layout.recovery.retry", "layout.recovery.export", "layout.legacy.dismiss"
    ];

    internal PhoneUiSideloadHandlers(
        PhoneUiSideloadHandlerContext context)
    {
        _context = context
            ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively. The try block covers both the handlers and
    /// the context calls they make, so a throwing context call reaches the caller only as a
    /// retryable APPLICATION_ERROR. That is the same code Busy returns.
    /// </summary>
    internal string Handle(string name, string argument)
    {
        try
        {
            switch (name)
            {
                case "state.get":
                    // Ignores the argument and returns the cached envelope as it is, without
                    // requesting a publication.
                    return _context.CachedEnvelope();
                case "navigate":
                    return Navigate(argument);
                case "recipe.open":
                    return OpenRecipe(argument);
                case "catalog.query":
                    return CatalogQuery(argument);
                case "action":
                    return Action(argument);
                case "back":
                    return Back(argument);
                case "retry":
                    return Retry(argument);
                case "page.ready":
                    return PageReady(argument);
                case "layout.library.refresh":
                    return LayoutRefresh(argument);
                case "layout.select":
                    return LayoutSelect(argument);
                case "layout.setTarget":
                    return LayoutSetTarget(argument);
                case "layout.rename":
                    return LayoutRename(argument);
                case "layout.delete":
                    return LayoutDelete(argument);
                case "layout.capture":
                    return LayoutCapture(argument);
                case "layout.preflight":
                    return LayoutPreflight(argument);
                case "layout.confirm":
                    return LayoutConfirm(argument);
                case "layout.cancel":
                    return LayoutCancel(argument);
                case "layout.recovery.retry":
                    return LayoutRecoveryRetry(argument);
                case "layout.recovery.export":
                    return LayoutRecoveryExport(argument);
                case "layout.legacy.dismiss":
                    return LayoutLegacyDismiss(argument);
                default:
                    return Invalid();
            }
        }
        catch (Exception)
        {
            return Failure("APPLICATION_ERROR", retryable: true);
        }
    }

    private string Navigate(string argument)
    {
        // A null or unknown route name fails here, so Navigate is never called with the fallback
        // Home that TryParseRoute puts in its out value.
        if (!TryParseRoute(argument, out var route))
        {
            return Invalid();
        }

        _context.Navigate(route);
        return Published();
    }

    private string OpenRecipe(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        // A recipe can only be opened from one of the four catalog lists. The list in use is
        // passed along with the id, and Back later calls ReturnFromRecipe when the route is
        // RecipeDetail.
        var current = _context.State.Current.Route;
        if (!IsCatalogRoute(current))
        {
            return Invalid();
        }

        if (!_context.OpenRecipe(argument, current))
        {
            return Invalid();
        }

        return Published();
    }

    private string CatalogQuery(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        // Rejecting long input before JsonDocument.Parse keeps parsing bounded. For example, a
        // 2049-character argument is refused without being parsed.
        if (argument.Length > MaximumQueryLength)
        {
            return Invalid();
        }

        RecipeSource source;
        RecipeCatalogQuery query;
        try
        {
            // The document is disposed when the try block ends. Every value needed later is copied
            // out as a string or enum first. Malformed JSON throws JsonException, which is caught
            // below.
            using var document = JsonDocument.Parse(argument);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Invalid();
            }

            // Source is required. A missing, non-string or unrecognised value fails. When this
            // check passes, sourceText is not null.
            if (!TryReadString(root, "source", required: true, out var sourceText)
                || !TryParseSource(sourceText!, out source))
            {
                return Invalid();
            }

            // Sort defaults to Name when absent. For example, {"source":"saved","sort":"profit"}
            // gives Profit, while "sort":5 or "sort":"price" is rejected.
            var sort = RecipeSortMode.Name;
            if (!TryReadString(root, "sort", required: false, out var sortText))
            {
                return Invalid();
            }

            if (sortText is not null && !TryParseSort(sortText, out sort))
            {
                return Invalid();
            }

            // The base filter defaults to All when absent. A present value must be one of the five
            // known names.
            var filter = RecipeBaseFilter.All;
            if (!TryReadString(root, "base", required: false, out var filterText))
            {
                return Invalid();
            }

            if (filterText is not null && !TryParseBase(filterText, out filter))
            {
                return Invalid();
            }

            if (!TryParseEffects(root, out var effects))
            {
                return Invalid();
            }

            // The query is built only after every field has passed. Any bad field therefore leaves
            // the catalog state unchanged.
            query = new RecipeCatalogQuery(sort, filter, effects);
        }
        catch (JsonException)
        {
            return Invalid();
        }

        _context.SetCatalogQuery(source, query);
        return Published();
    }

    private string Action(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        // The save generation is read from the current state now. Only the save and send actions
        // carry it, and ManualSync and Unlink pass nulls.
        var current = _context.State.Current;
        var generation = current.SaveGeneration;
        PhoneUiQueuedAction action;
        // Matching is exact. For example, "save-discovered:abc" queues SaveDiscovered with
        // RecipeId "abc", while "save-discovered:" alone fails both prefixes and ends as Invalid.
        if (argument == "manual-sync")
        {
            action = new(PhoneUiActionKind.ManualSync, null, null);
        }
        else if (argument == "unlink")
        {
            action = new(PhoneUiActionKind.Unlink, null, null);
        }
        else if (TryParseRecipeAction(argument, "save-discovered:", out var recipeId))
        {
            action = new(
                PhoneUiActionKind.SaveDiscovered,
                RecipeId: recipeId,
                SaveGeneration: generation);
        }
        else if (TryParseRecipeAction(argument, "send-saved:", out recipeId))
        {
            action = new(
                PhoneUiActionKind.SendSaved,
                RecipeId: recipeId,
                SaveGeneration: generation);
        }
        else
        {
            return Invalid();
        }

        // A refused enqueue is reported as retryable rather than invalid, so the frontend can send
        // the same action again.
        if (!_context.Actions.TryEnqueue(action))
        {
            return Busy();
        }

        return Published();
    }

    private string Back(string argument)
    {
        // Only a null or empty argument is accepted.
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }

        // From a recipe detail the context chooses where to return. Every other route goes to
        // Home, including Home itself.
        if (_context.State.Current.Route == PhoneUiRoute.RecipeDetail)
        {
            _context.ReturnFromRecipe();
        }
        else
        {
            _context.Navigate(PhoneUiRoute.Home);
        }

        return Published();
    }

    private string Retry(string argument)
    {
        // A null argument also matches the discard arm and is rejected.
        var action = argument switch
        {
            "community" => PhoneUiActionKind.RetryCommunity,
            "phone" => PhoneUiActionKind.RetryPhone,
            "advisor" => PhoneUiActionKind.RetryAdvisor,
            _ => (PhoneUiActionKind?)null
        };
        if (action is null)
        {
            return Invalid();
        }

        if (!_context.Actions.TryEnqueue(new(action.Value, null, null)))
        {
            return Busy();
        }

        return Published();
    }

    private string PageReady(string argument)
    {
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }

        _context.Readiness.MarkReady();
        // Marks the page ready and acknowledges without requesting a publication.
        return Success();
    }

    private string LayoutRefresh(string argument)
    {
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }

        _context.RefreshLibrary();
        return Published();
    }

    private string LayoutSelect(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        // Only a blank check is made here. Length and existence of the id are left to the context.
        _context.SelectLayout(argument);
        return Published();
    }

    private string LayoutSetTarget(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        _context.SetTargetProperty(argument);
        return Published();
    }

    private string LayoutRename(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        try
        {
            using var document = JsonDocument.Parse(argument);
            var root = document.RootElement;
            // The layout id must be non-blank and at most 64 characters. The name may be empty or
            // whitespace but at most 80 characters, so {"layoutId":"a","name":""} passes.
            if (root.ValueKind != JsonValueKind.Object
                || !TryReadBoundedString(
                    root,
                    "layoutId",
                    MaximumLayoutIdLength,
                    allowWhitespace: false,
                    required: true,
                    out var layoutId)
                || !TryReadBoundedString(
                    root,
                    "name",
                    MaximumLayoutNameLength,
                    allowWhitespace: true,
                    required: true,
                    out var name))
            {
                return Invalid();
            }

            // When no rename callback is set, the request still succeeds and a publication is
            // still requested.
            _context.RenameLayout?.Invoke(layoutId!, name!);
            return Published();
        }
        catch (JsonException)
        {
            return Invalid();
        }
    }

    private string LayoutDelete(string argument)
    {
        // A null, empty, whitespace-only or longer-than-64 argument is rejected.
        if (!IsBounded(argument, MaximumLayoutIdLength, allowWhitespace: false))
        {
            return Invalid();
        }

        _context.DeleteLayout?.Invoke(argument);
        return Published();
    }

    private string LayoutCapture(string argument)
    {
        // Any non-null string, including an empty one, is handed to the capture callback
        // unchanged.
        if (argument is null)
        {
            return Invalid();
        }

        _context.CaptureLayout?.Invoke(argument);
        return Published();
    }

    private string LayoutPreflight(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        try
        {
            using var document = JsonDocument.Parse(argument);
            var root = document.RootElement;
            // Both fields must be present JSON strings. No length limit applies to them here.
            if (root.ValueKind != JsonValueKind.Object
                || !TryReadString(root, "layoutId", true, out var layoutId)
                || !TryReadString(root, "propertyCode", true, out var code))
            {
                return Invalid();
            }

            _context.PreflightLayout?.Invoke(layoutId!, code!);
            return Published();
        }
        catch (JsonException)
        {
            return Invalid();
        }
    }

    private string LayoutConfirm(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return Invalid();
        }

        _context.ConfirmLayout?.Invoke(argument);
        return Published();
    }

    private string LayoutCancel(string argument)
    {
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }

        // This handler and the two below accept only an empty argument. Each calls its callback
        // when the callback is set.
        _context.CancelLayout?.Invoke();
        return Published();
    }

    private string LayoutRecoveryRetry(string argument)
    {
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }
        _context.RetryLayoutRecovery?.Invoke();
        return Published();
    }

    private string LayoutRecoveryExport(string argument)
    {
        if (!string.IsNullOrEmpty(argument))
        {
            return Invalid();
        }
        _context.ExportLayoutDiagnostics?.Invoke();
        return Published();
    }

    private string LayoutLegacyDismiss(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument) || argument.Length > MaximumQueryLength)
        {
            return Invalid();
        }
        try
        {
            using var document = JsonDocument.Parse(argument);
            var root = document.RootElement;
            // acknowledged must be the JSON literal true. The string "true" or the number 1 is
            // rejected.
            if (root.ValueKind != JsonValueKind.Object
                || !TryReadString(root, "jobId", true, out var jobId)
                || !TryReadString(root, "sourceJournalSha256", true, out var hash)
                || !TryReadString(root, "saveFingerprint", true, out var save)
                || !TryReadString(root, "propertyCode", true, out var property)
                || !root.TryGetProperty("acknowledged", out var acknowledged)
                || acknowledged.ValueKind != JsonValueKind.True)
            {
                return Invalid();
            }
            var layouts = _context.State.Current.Layouts;
            // All four fields must exactly match an entry the state currently lists as pending.
            // The first such entry is used.
            var selected = layouts.LegacyPending.FirstOrDefault(item =>
                item.JobId == jobId
                && item.SourceJournalSha256 == hash
                && item.SaveFingerprint == save
                && item.PropertyCode == property);
            if (selected is null)
            {
                return Invalid();
            }
            // The visible pending list and the current save generation are passed with the match.
            // A null result is treated as invalid input.
            var action = PhoneUiLegacyDismissalAction.CreateConfirmed(
                selected,
                acknowledged: true,
                saveGeneration: _context.State.Current.SaveGeneration,
                visible: layouts.LegacyPending);
            // Unlike Action, a refused enqueue here yields a non-retryable INVALID_ARGUMENT rather
            // than Busy.
            if (action is null || !_context.Actions.TryEnqueue(action))
            {
                return Invalid();
            }
            return Published();
        }
        catch (JsonException)
        {
            return Invalid();
        }
    }

    private string Published()
    {
        // The publication request runs before Success reads the revision for the acknowledgement.
        _context.RequestPublication();
        return Success();
    }

    private string Success()
    {
        return PhoneUiEnvelope.Success(
            _context.State.Current.Revision,
            new PhoneUiAck(true));
    }

    private string Invalid()
    {
        return Failure("INVALID_ARGUMENT", retryable: false);
    }

    private string Busy()
    {
        return Failure("APPLICATION_ERROR", retryable: true);
    }

    /// <summary>
    /// Every failure code carries the same fixed message. Only the code and the retryable flag tell
    /// cases apart.
    /// </summary>
    private string Failure(string code, bool retryable)
    {
        return PhoneUiEnvelope.Failure(
            _context.State.Current.Revision,
            new PhoneUiError(
                code,
                "The request is invalid.",
                retryable));
    }

    private static bool TryParseRecipeAction(
        string argument,
        string prefix,
        out string id)
    {
        id = string.Empty;
        if (!argument.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Everything after the prefix is the id. For example, "send-saved: " leaves a single space
        // and returns false.
        id = argument[prefix.Length..];
        return !string.IsNullOrWhiteSpace(id);
    }

    /// <summary>
    /// A missing property succeeds with null unless it is required. A present property that is not
    /// a JSON string fails, and this includes JSON null.
    /// </summary>
    private static bool TryReadString(
        JsonElement root,
        string name,
        bool required,
        out string? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out var property))
        {
            return !required;
        }

        if (property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString();
        return value is not null;
    }

    /// <summary>
    /// An absent optional property passes with null. A present value must also satisfy IsBounded.
    /// </summary>
    private static bool TryReadBoundedString(
        JsonElement root,
        string name,
        int maximumLength,
        bool allowWhitespace,
        bool required,
        out string? value)
    {
        if (!TryReadString(root, name, required, out value))
        {
            return false;
        }
        return value is null || IsBounded(value, maximumLength, allowWhitespace);
    }

    /// <summary>
    /// Null always fails. An empty string passes only when whitespace is allowed. Otherwise the
    /// value must fit the limit and, unless whitespace is allowed, contain a non-whitespace
    /// character.
    /// </summary>
    private static bool IsBounded(
        string value,
        int maximumLength,
        bool allowWhitespace)
    {
        if (string.IsNullOrEmpty(value))
        {
            return allowWhitespace && value is not null;
        }

        return value.Length <= maximumLength
            && (allowWhitespace || !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// A missing effects property means no effect filter. A present one must be an array of
    /// strings, each of which canonicalises to a known effect.
    /// </summary>
    private static bool TryParseEffects(
        JsonElement root,
        out IReadOnlyList<string> effects)
    {
        effects = [];
        if (!root.TryGetProperty("effects", out var property))
        {
            return true;
        }

        if (property.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // An array with more entries than there are canonical effect names is rejected before any
        // element is read. Duplicates are not removed, so repeated names still count toward that
        // limit.
        var canonicalEffects = ObservedEffects.GetCanonicalEffectNames();
        if (property.GetArrayLength() > canonicalEffects.Count)
        {
            return false;
        }

        var values = new List<string>(property.GetArrayLength());
        foreach (var element in property.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            if (!ObservedEffects.TryCanonicalizeEffectName(
                    element.GetString(),
                    out var canonical))
            {
                return false;
            }

            values.Add(canonical!);
        }

        effects = values;
        return true;
    }

    private static bool IsCatalogRoute(PhoneUiRoute route)
    {
        // Only these four list routes can open a recipe. Advisor, pairing, layouts and home
        // cannot.
        return route is PhoneUiRoute.Community
            or PhoneUiRoute.DiscoveredMixes
            or PhoneUiRoute.SavedRecipes
            or PhoneUiRoute.PhoneRecipes;
    }

    /// <summary>
    /// Unknown text, and null, sets the out value to Home but returns false. Callers must check the
    /// result before using the route.
    /// </summary>
    private static bool TryParseRoute(string value, out PhoneUiRoute route)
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
        return value is "home"
            or "community"
            or "discovered"
            or "saved"
            or "phone"
            or "advisor"
            or "pairing"
            or "layouts";
    }

    private static bool TryParseSource(
        string value,
        out RecipeSource source)
    {
        source = value switch
        {
            "community" => RecipeSource.Community,
            "discovered" => RecipeSource.Discovered,
            "saved" => RecipeSource.Saved,
            "phone" => RecipeSource.Phone,
            _ => RecipeSource.Community
        };
        return value is "community" or "discovered" or "saved" or "phone";
    }

    private static bool TryParseSort(
        string value,
        out RecipeSortMode sort)
    {
        // Any text other than "profit" maps to Name, but only "name" and "profit" return true.
        sort = value == "profit"
            ? RecipeSortMode.Profit
            : RecipeSortMode.Name;
        return value is "name" or "profit";
    }

    private static bool TryParseBase(
        string value,
        out RecipeBaseFilter filter)
    {
        filter = value switch
        {
            "weed" => RecipeBaseFilter.Weed,
            "meth" => RecipeBaseFilter.Meth,
            "cocaine" => RecipeBaseFilter.Cocaine,
            "shrooms" => RecipeBaseFilter.Shrooms,
            _ => RecipeBaseFilter.All
        };
        return value is "all" or "weed" or "meth" or "cocaine" or "shrooms";
    }

    /// <summary>
    /// Payload of every success envelope. Accepted is always true here.
    /// </summary>
    private sealed record PhoneUiAck(bool Accepted);
}
