/*
 * Three transition outcomes; None is zero, so an unset value means no transition.
 */
namespace DraveVan.BridgeMod;

internal enum TileChallengeTransition
{
    None,
    BecameReady,
    Withdrawn,
}
