/*
 * Reports a recipe action's status, whether it was accepted or saved, and delivery state.
 */
namespace DraveVan.PhoneTile;

internal sealed record PhoneRecipeActionOutcome(
    string RecipeId,
    string ActionStatus,
    bool Accepted,
    bool Saved,
    RecipePhoneDeliveryState Delivery);
