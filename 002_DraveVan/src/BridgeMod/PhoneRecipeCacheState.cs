/*
 * Five cache states; Empty is zero, so an unset value reads as Empty.
 */
namespace DraveVan.BridgeMod;

public enum PhoneRecipeCacheState
{
    Empty,
    Fresh,
    Offline,
    Stale,
    Expired,
}
