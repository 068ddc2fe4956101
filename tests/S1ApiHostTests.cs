using DraveVan.PhoneTile;
using DraveVan.PhoneTile.Layouts.Engine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using Xunit;
using Property = Il2CppScheduleOne.Property.Property;

namespace DraveVan.Tests;

[Collection("GameStatics")]
public sealed class S1ApiHostTests : IDisposable
{
    public void Dispose()
    {
        Property.OwnedProperties.Clear();
        Registry.Instance = null;
        BuildManager.Instance = null;
    }

    [Fact]
    public void Recipe_card_built_through_the_ui_factory_answers_its_buttons()
    {
        int primary = 0, retry = 0, details = 0;
        var card = RecipeCardUiFactory.Create(new GameObject("List").transform, "Card", "Sour Kush", true,
            RecipeCardPresentation.SaveAction, () => primary++, () => retry++, () => details++);

        card.PrimaryButton!.onClick.Invoke();
        card.DetailsButton!.onClick.Invoke();
        Assert.False(card.RetryRoot!.activeInHierarchy);
        card.ShowPhoneAction(true, RecipeCardPresentation.RetryPhoneAction);
        Assert.True(card.RetryRoot.activeInHierarchy);
        card.RetryButton!.onClick.Invoke();
        card.SetSaved(true);

        Assert.Equal((1, 1, 1), (primary, retry, details));
        Assert.False(card.PrimaryButton.interactable);
        Assert.Equal(RecipeCardPresentation.SavedAction, card.PrimaryLabel!.text);
    }

    [Fact]
    public void Layout_runtime_places_reads_back_and_removes_an_item_and_posts_exact_cents()
    {
        Il2CppFishNet.InstanceFinder.IsServer = true;
        Registry.Instance = new GameObject("Registry").AddComponent<Registry>();
        Registry.Instance.Items["mixingstation"] = new BuildableItemDefinition
        {
            ID = "mixingstation", Name = "Mixing Station", BasePurchasePrice = 500,
            BuiltItem = new GameObject("prefab").AddComponent<GridItem>(),
        };
        BuildManager.Instance = new GameObject("Build").AddComponent<BuildManager>();
        var property = new GameObject("barn").AddComponent<Property>();
        property.PropertyCode = "barn";
        property.IsContentCulled = true;
        var grid = new GameObject("grid").AddComponent<Grid>();
        grid.ParentProperty = property;
        property.Grids.Add(grid);
        Property.OwnedProperties.Add(property);
        var runtime = new S1ApiLayoutGameRuntime();
        var operation = new LayoutPrimitiveOperation(Guid.NewGuid(), "o1", LayoutPlacementClass.Grid, null)
        {
            GameItemId = "mixingstation", GridOrSurfaceId = grid.GUID.ToString().ToUpperInvariant(), NativeX = 2, NativeY = 3, NativeRotation = 90,
        };

        Assert.Equal(new LayoutLiveItem("mixingstation", "mixingstation", LayoutPlacementClass.Grid, 500), runtime.FindItem("mixingstation"));
        Assert.Equal(operation.OperationGuid, runtime.PlaceGridItem(operation, "barn"));
        Assert.True(property.IsContentCulled);
        Assert.True(runtime.TryReadPlacedGuids("barn", out var placed));
        Assert.Equal(new[] { operation.OperationGuid }, placed);
        Assert.True(runtime.RemovePlacedGuid(operation.OperationGuid, "barn"));
        Assert.Empty(property.BuildableItems);

        S1API.Money.Money.CreateOnlineTransaction("deposit", 100f, 1f, "test");
        Assert.True(LayoutPreflight.TryToCents(runtime.OnlineBalance, out long before));
        runtime.CreateLayoutDebit("job", 1250);
        Assert.True(runtime.HasOnlineBalanceCents(before - 1250));
        runtime.CreateLayoutRefund("job", 1250);
        Assert.True(runtime.HasOnlineBalanceCents(before));
    }
}
