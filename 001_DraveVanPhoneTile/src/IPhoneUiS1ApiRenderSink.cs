/*
 * Adds to the render sink one call receiving a save generation, discovered mixes, saved recipes
 * and phone recipe availability.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal interface IPhoneUiS1ApiRenderSink : IPhoneUiRenderSink
{
    void SetPhoneUiCatalogSnapshot(
        string saveGeneration,
        IReadOnlyList<LocalMix> discovered,
        IReadOnlyList<LocalSavedRecipe> saved,
        PhoneRecipeAvailabilityRead phone);
}
