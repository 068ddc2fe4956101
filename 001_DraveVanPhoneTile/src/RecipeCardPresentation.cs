/*
 * Holds the fixed labels for recipe cards and turns a card's saved flag and phone delivery state
 * into action visibility, action label and status text. Economics figures are rendered with
 * invariant culture. Card height is derived from the measured heights of the body and status text.
 * HasInvalidSteps checks that a mix's steps line up one-to-one with its ingredients.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DraveVan.PhoneTile;

public static class RecipeCardPresentation
{
    public const string CommunityTitle = "Community Recipes";
    public const string DiscoveredTitle = "Discovered Mixes";
    public const string SavedTitle = "Saved Recipes";
    public const string PhoneTitle = "Phone Recipes";
    public const string SaveAction = "Save Recipe";
    public const string SavedAction = "Saved [OK]";
    public const string SendToPhoneAction = "Send to phone";
    public const string RetryPhoneAction = "Retry phone";
    public const float ListHorizontalPadding = 44f;

    public static bool IsDeliveryInFlight(RecipePhoneDeliveryState phone)
        => phone == RecipePhoneDeliveryState.Pending;

    /// <summary>
    /// The phone action appears only for saved recipes, and it hides while a delivery is Pending.
    /// </summary>
    public static bool ShowsPhoneAction(
        bool saved,
        RecipePhoneDeliveryState phone)
        => saved && !IsDeliveryInFlight(phone);

    /// <summary>
    /// None, Sent and AlreadySent offer a fresh send; every other state is labelled as a retry.
    /// </summary>
    public static string PhoneActionLabel(RecipePhoneDeliveryState phone)
        => phone switch
        {
            RecipePhoneDeliveryState.None or RecipePhoneDeliveryState.Sent or RecipePhoneDeliveryState.AlreadySent => SendToPhoneAction,
            _ => RetryPhoneAction
        };

    public static string FormatEconomics(
        double sell,
        double cost,
        double profit,
        double margin)
        => $"Sell {Money(sell)} - Cost {Money(cost)} - Profit {Money(profit)} ({Number(margin)}%)";

    /// <summary>
    /// Cost is derived rather than passed: sell 100 and profit 35 give "Sell $100 - Cost $65 -
    /// Profit $35 (35%)" when the margin is 35.
    /// </summary>
    public static string FormatPhoneEconomics(
        double sell,
        double profit,
        double margin)
        => FormatEconomics(sell, sell - profit, profit, margin);

    public static string FormatEconomicsPending()
        => "Calculating sell price, cost, and margin...";

    public static string FormatEconomicsUnavailable()
        => "Economics unavailable";

    /// <summary>
    /// Unsaved recipes get an empty status whatever the phone state. Saved states without a listed
    /// message fall back to "Saved here".
    /// </summary>
    public static string FormatSaveStatus(
        bool saved,
        RecipePhoneDeliveryState phone)
        => saved
            ? phone switch
            {
                RecipePhoneDeliveryState.Pending => "Saved here - Sending to phone...",
                RecipePhoneDeliveryState.Sent => "Saved here - Sent to phone [OK]",
                RecipePhoneDeliveryState.Unavailable => "Saved here - Phone unavailable",
                RecipePhoneDeliveryState.Busy => "Saved here - Finish phone send first",
                RecipePhoneDeliveryState.AlreadySent => "already sent",
                RecipePhoneDeliveryState.Unauthorized => "Pairing required; check the bridge.",
                _ => "Saved here"
            }
            : "";

    /// <summary>
    /// A blank game name falls back to the supplied fallback. Only when both are blank is "Custom
    /// Mix" returned, without going through FriendlyName.
    /// </summary>
    public static string FriendlyRecipeTitle(string? gameName, string fallback)
    {
        var raw = string.IsNullOrWhiteSpace(gameName) ? fallback : gameName;
        return string.IsNullOrWhiteSpace(raw)
            ? "Custom Mix"
            : BridgeContracts.GameDatasetIds.FriendlyName(raw);
    }

    /// <summary>
    /// The card is at least 118 high and tall enough for both the body plus 28 and the status block
    /// plus 56. For example, body 60, status 30 and statusTop 52 give max(118, 88, 138) = 138.
    /// </summary>
    public static float RequiredCardHeight(
        float bodyPreferredHeight,
        float statusPreferredHeight,
        float statusTop = 52f)
        => Math.Max(
            118f,
            Math.Max(
                bodyPreferredHeight + 28f,
                statusTop + statusPreferredHeight + 56f));

    /// <summary>
    /// The mix is invalid if it is null, if its step count differs from its ingredient count, or if
    /// any step is null, names a different ingredient than the one at its index (ignoring case),
    /// lacks an output product or has no effects available. A mix with no steps and no ingredients
    /// passes.
    /// </summary>
    public static bool HasInvalidSteps(LocalMix mix)
    {
        if (mix == null || mix.Steps.Count != mix.Ingredients.Count)
            return true;
        for (var i = 0; i < mix.Steps.Count; i++)
        {
            var step = mix.Steps[i];
            if (step == null ||
                !string.Equals(step.IngredientId, mix.Ingredients[i], StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(step.OutputProductId) ||
                !step.EffectsAvailable)
                return true;
        }
        return false;
    }

    private static string Money(double value)
        => "$" + Number(value);

    /// <summary>
    /// Formats with up to two decimals, trailing zeros dropped and a dot separator, so 3.456 gives
    /// "3.46" and 12.5 gives "12.5".
    /// </summary>
    private static string Number(double value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);
}
