namespace DraveVan.PhoneTile;

/// <summary>
/// One method per route; PhoneUiRenderer.Dispatch passes each the sub-state of the active route.
/// </summary>
internal interface IPhoneUiRenderSink
{
    void ShowHome(HomeScreenViewModel model);
    void ShowCommunity(CommunityScreenViewModel model);
    void ShowCatalog(PhoneUiRoute route, RecipeCatalogViewModel model);
    void ShowAdvisor(AdvisorScreenViewModel model);
    void ShowRecipe(RecipeDetailViewModel model);
    void ShowPairing(PairingScreenViewModel model);
    void ShowLayouts(LayoutsScreenViewModel model);
}
