/*
 * Bundles shared state objects and callbacks into one immutable value, so code that receives it
 * can read state and trigger actions without holding references to each owner.
 */
using System;

namespace DraveVan.PhoneTile;

/// <summary>
/// The eight trailing layout callbacks default to null when omitted, so each must be null-checked
/// before invoking; the required members come first because optional positional parameters must
/// follow them.
/// </summary>
internal sealed record PhoneUiSideloadHandlerContext(
    Func<string> CachedEnvelope,
    PhoneUiStateCoordinator State,
    PhoneUiActionQueue Actions,
    PhoneUiPageReadiness Readiness,
    Action RequestPublication,
    Action<PhoneUiRoute> Navigate,
    Func<string, PhoneUiRoute, bool> OpenRecipe,
    Action ReturnFromRecipe,
    Action<RecipeSource, RecipeCatalogQuery> SetCatalogQuery,
    Action RefreshLibrary,
    Action<string> SelectLayout,
    Action<string> SetTargetProperty,
    Action<string, string>? RenameLayout = null,
    Action<string>? DeleteLayout = null,
    Action<string>? CaptureLayout = null,
    Action<string, string>? PreflightLayout = null,
    Action<string>? ConfirmLayout = null,
    Action? RetryLayoutRecovery = null,
    Action? ExportLayoutDiagnostics = null,
    Action? CancelLayout = null);
