/*
 * Names the two screens tracked for activity, with fixed numeric values.
 */
using UnityEngine;

namespace DraveVan.BridgeMod;

internal enum ScreenActivityScreen
{
    PhoneRecipes = 0,
    AdvisorDispatches = 1,
}
