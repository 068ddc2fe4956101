/*
 * Two state enums: a recipe's phone delivery, and whether observed effects are unavailable, empty
 * or observed.
 */
using System.Text.Json;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

public enum RecipePhoneDeliveryState
{
    None,
    Pending,
    Sent,
    Unavailable,
    Busy,
    AlreadySent,
    Unauthorized,
    CommandWriteFailed
}

public enum ObservedEffectsState
{
    Unavailable,
    Empty,
    Observed
}
