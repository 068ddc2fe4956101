using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

// The Recipes-to-iPhone publication lifecycle: Empty before the first
// persisted catalog, Fresh while the live publication is current, Offline
// while a catalog is held but no live publication has been evaluated, Stale
// once that publication ages out, Expired after the stored expiry.
public enum PhoneRecipeAvailabilityState
{
    Empty,
    Fresh,
    Offline,
    Stale,
    Expired
}
