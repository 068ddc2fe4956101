/*
 * Holds one immutable snapshot of the phone UI: the current route, the selected recipe, the
 * revision and the view model for each screen.
 */
using System.Collections.Generic;

namespace DraveVan.PhoneTile
{
    internal sealed record PhoneAppViewModel(PhoneUiRoute Route, string SelectedRecipeId, PhoneUiRoute? DetailReturnRoute, string SaveGeneration, long Revision, HomeScreenViewModel Home, CommunityScreenViewModel Community, RecipeCatalogViewModel Discovered, RecipeCatalogViewModel Saved, RecipeCatalogViewModel Phone, AdvisorScreenViewModel Advisor, RecipeDetailViewModel RecipeDetail, PairingScreenViewModel Pairing, LayoutsScreenViewModel Layouts)
    {
        /// <summary>
        /// Read once when the record is constructed; a with-expression copies this value rather
        /// than reading it again.
        /// </summary>
        public IReadOnlyList<string> EffectVocabulary { get; } = ObservedEffects.GetCanonicalEffectNames();
    }
}
