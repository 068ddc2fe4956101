/*
 * Exercises the mod's game-facing adapters against in-process game types: the live mix source
 * reading discovered recipes and hearing game events, the notification sink, and the pairing QR
 * overlay. Each test installs singletons such as ProductManager.Instance or reads
 * GUI.DrawnThisFrame. Dispose resets all three after every test so the next one starts empty.
 * Because that state is process-wide, the shared collection keeps these tests from overlapping.
 */
extern alias bridge;

using DraveVan.PhoneTile;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Xunit;
using BM = bridge::DraveVan.BridgeMod;
using BP = bridge::DraveVan.BridgeContracts.Pairing;

namespace DraveVan.Tests;

/// <summary>The game's singletons and the IMGUI record are process-wide, so these tests run alone.</summary>
[CollectionDefinition("GameStatics", DisableParallelization = true)]
public sealed class GameStaticsCollection { }

[Collection("GameStatics")]
public sealed class GameHostTests : IDisposable
{
    public void Dispose()
    {
        ProductManager.Instance = null;
        NotificationsManager.Instance = null;
        GUI.DrawnThisFrame.Clear();
    }

    /// <summary>
    /// Builds a product whose Properties hold the given effect names in order; the mix test
    /// compares them with the snapshot's Effects.
    /// </summary>
    private static ProductDefinition Product(string id, string name, params string[] effects)
    {
        var product = new ProductDefinition { ID = id, Name = name };
        product.Properties.AddRange(effects);
        return product;
    }

    [Fact]
    public void LiveMixSource_ReadsDiscoveredMixes_AndHearsTheGameUntilDisposed()
    {
        var og = Product("ogkush", "OG Kush");
        var sour = Product("sourkush", "Sour Kush", "Calming", "Energizing");
        var hidden = Product("hidden", "Hidden");
        var banana = new ItemDefinition { ID = "banana", Name = "Banana" };
        var manager = new GameObject("Products").AddComponent<ProductManager>();
        ProductManager.Instance = manager;
        manager.AllProducts.AddRange(new[] { og, sour, hidden });
        manager.DiscoveredProducts.AddRange(new[] { og, sour });
        // The snapshot asserted below holds one row, so the second recipe, whose output was never
        // discovered, is left out.
        manager.mixRecipes.Add(new MixRecipe(og, banana, sour));
        manager.mixRecipes.Add(new MixRecipe(og, banana, hidden));
        int dirty = 0;
        // The callback counts change signals; each game event heard while subscribed adds one.
        var source = new S1ApiLiveMixSource(() => dirty++);

        Assert.True(source.TryRead(out var snapshot), source.Diagnostic.ToString());
        var row = Assert.Single(snapshot.Rows);
        Assert.Equal(("ogkush", "banana", "sourkush"), (row.Product, row.Mixer, row.Output));
        Assert.Equal("Sour Kush", snapshot.ProductsById["sourkush"].Name);
        Assert.Equal(new[] { "Calming", "Energizing" }, snapshot.ProductsById["sourkush"].Effects);

        // One added recipe and one discovered product give exactly two signals, so each event
        // reaches the callback once.
        manager.AddMixRecipe(new MixRecipe(sour, banana, og));
        manager.DiscoverProduct(hidden);
        Assert.Equal(2, dirty);

        // Dispose must unhook both game delegates; a recipe added afterwards leaves the count at
        // 2.
        source.Dispose();
        Assert.Null(manager.onMixRecipeAdded);
        Assert.Null(manager.onProductDiscovered);
        manager.AddMixRecipe(new MixRecipe(hidden, banana, og));
        Assert.Equal(2, dirty);
    }

    [Fact]
    public void NotificationSink_ShowsThroughTheGame_OnlyWhenItsManagerExists()
    {
        var sink = new ScheduleINotificationSink();
        // With no NotificationsManager.Instance the sink reports false and shows nothing.
        Assert.False(sink.TryShow("New advisor dispatch"));

        var manager = new GameObject("Notifications").AddComponent<NotificationsManager>();
        NotificationsManager.Instance = manager;
        Assert.True(sink.TryShow("New advisor dispatch"));
        Assert.Equal("New advisor dispatch", Assert.Single(manager.Shown).Title);
    }

    [Fact]
    public void PairingQr_TextureOfTheRaster_IsDrawnByTheOverlay()
    {
        // A 4×4 raster of 16 ARGB pixels, all white except the first, which is black.
        const uint black = 0xFF000000, white = 0xFFFFFFFF;
        var argb = new uint[16];
        Array.Fill(argb, white);
        argb[0] = black;
        using var qr = new BP.PairingQrTexture();
        qr.Set(new BP.QrRaster(4, argb));

        var state = new BM.OverlayState();
        long deadline = Environment.TickCount64 + 60_000;
        state.SetPairing("ABC123", DateTimeOffset.UtcNow.AddMinutes(1), deadline);
        // The draw records into GUI.DrawnThisFrame; the single texture entry is 4 wide, the
        // raster's side, and the code appears as a label.
        BM.OverlayRenderer.Draw(state, qr.Texture, "ABC123", deadline);

        var drawn = GUI.DrawnThisFrame;
        Assert.Equal(4f, Assert.Single(drawn, d => d.Kind == "Texture").Position.width);
        Assert.Contains(drawn, d => d.Text == "Pairing code: ABC123");
    }
}
