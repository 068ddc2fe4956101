/*
 * Two separate enums; Immediate and PhoneRecipes are zero, so each is its enum's default.
 */
namespace DraveVan.BridgeMod;

internal enum SnapshotSendKind
{
    Immediate,
    Cadence,
}

internal enum ScreenActivityScreen
{
    PhoneRecipes,
    AdvisorDispatches,
}
