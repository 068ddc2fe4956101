using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Business = Il2CppScheduleOne.Property.Business;
using Property = Il2CppScheduleOne.Property.Property;

namespace DraveVan.Example;

internal sealed record WorldItem(string Id, string Name, float Price, string? Placement);
internal sealed record WorldTile(int TileIndex, int X, int Y);
internal sealed record WorldBuilt(string Guid, string Item, string? Grid, int X, int Y, int Rotation, string? Host, List<WorldTile>? Tiles);
internal sealed record WorldProperty(string Code, string? Name, bool Business, List<string> Grids, List<WorldBuilt> Built);
internal sealed record WorldProduct(string Id, string Name, string Kind, List<string> Effects, bool Discovered);
internal sealed record WorldMix(string Product, string Mixer, string Output);

/// <summary>What the running game holds; read from the world file and put into the game's objects.</summary>
internal sealed record World(
    string GameVersion, long Seed, DateTime Created, float CashBalance, float OnlineBalance,
    string Rank, int Tier, int Xp, int TotalXp, int ElapsedDays, string Weekday, int TimeOfDay,
    List<WorldItem> Items, List<WorldProperty> Properties, List<WorldProduct> Products, List<WorldMix> Mixes)
{
    /// <summary>
    /// Web defaults use camelCase names and match property names case-insensitively. The same
    /// options read the world file and write the save files.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Reads the world file; a missing one is written from the sample first.</summary>
    internal static World Load(string path)
    {
        if (!File.Exists(path))
        {
            using var sample = typeof(World).Assembly.GetManifestResourceStream("world.sample.json")!;
            // The full path is taken so a bare file name still has a directory; an empty directory
            // name would make CreateDirectory throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using (var file = File.Create(path)) sample.CopyTo(file);
            Console.WriteLine($"[host] wrote a default world file: {path}");
        }
        // A file holding only null deserializes to null, which the ! does not catch.
        return JsonSerializer.Deserialize<World>(File.ReadAllText(path), Json)!;
    }

    /// <summary>Product kind by id, for the save's Created* lists.</summary>
    internal Dictionary<string, string> ProductKinds => Products.ToDictionary(p => p.Id, p => p.Kind);

    /// <summary>Creates the game's singletons and objects from the world, with savePath as the loaded save.</summary>
    internal void Apply(string savePath)
    {
        // SaveWriter reads Application.version, so the saved GameVersion is the world's.
        Application.version = GameVersion;
        Il2CppFishNet.InstanceFinder.IsServer = true;
        var load = Create<LoadManager>();
        load.ActiveSaveInfo = new SaveInfo(savePath);
        load.LoadedGameFolderPath = savePath;
        load.IsGameLoaded = true;
        Singleton<LoadManager>.Instance = load;
        Singleton<NotificationsManager>.Instance = Create<NotificationsManager>();
        S1API.Money.Money.CashBalance = CashBalance;
        S1API.Money.Money.OnlineBalance = OnlineBalance;
        // Enum.Parse is case-sensitive here and throws on an unknown rank or weekday.
        S1API.Leveling.LevelManager.Rank = Enum.Parse<S1API.Leveling.Rank>(Rank);
        S1API.Leveling.LevelManager.Tier = Tier;
        S1API.Leveling.LevelManager.XP = Xp;
        S1API.Leveling.LevelManager.TotalXP = TotalXp;
        S1API.Leveling.LevelManager.Exists = true;
        S1API.GameTime.TimeManager.ElapsedDays = ElapsedDays;
        S1API.GameTime.TimeManager.CurrentDay = Enum.Parse<S1API.GameTime.Day>(Weekday);
        S1API.GameTime.TimeManager.CurrentTime = TimeOfDay;

        var registry = Create<Registry>();
        Singleton<Registry>.Instance = registry;
        // An item without a placement becomes a storable item, and any other item a buildable one
        // with a prefab. A repeated id replaces the earlier one.
        foreach (var item in Items)
            registry.Items[item.Id] = item.Placement is null
                ? new StorableItemDefinition { ID = item.Id, Name = item.Name, BasePurchasePrice = item.Price }
                : new BuildableItemDefinition { ID = item.Id, Name = item.Name, BasePurchasePrice = item.Price, BuiltItem = Prefab(item) };

        var build = Create<BuildManager>();
        NetworkSingleton<BuildManager>.Instance = build;
        foreach (var owned in Properties)
        {
            // Created as a Business component so that the is-Business check below and in
            // SaveWriter holds.
            var property = owned.Business ? Create<Business>(owned.Code) : Create<Property>(owned.Code);
            property.PropertyCode = owned.Code;
            property.PropertyName = owned.Name ?? owned.Code;
            Property.Properties.Add(property);
            Property.OwnedProperties.Add(property);
            if (property is Business business) Business.OwnedBusinesses.Add(business);
            foreach (var id in owned.Grids)
            {
                var grid = Create<Grid>("Grid");
                grid.transform.SetParent(property.transform);
                grid.GUID = System.Guid.Parse(id);
                grid.ParentProperty = property;
                property.Grids.Add(grid);
            }
            // Items without a host come first, and OrderBy keeps file order otherwise. A host
            // listed in the file is therefore built before the items that sit on it.
            foreach (var built in owned.Built.OrderBy(b => b.Host is not null))
            {
                // An item id missing from the registry throws.
                var instance = Registry.GetItem(built.Item)!.GetDefaultInstance(1);
                if (built.Host is null)
                {
                    // Throws if the GUID is malformed or names none of this property's grids.
                    build.CreateGridItem(instance, property.Grids.First(g => g.GUID == System.Guid.Parse(built.Grid!)),
                        new Vector2(built.X, built.Y), built.Rotation, built.Guid);
                    continue;
                }
                var host = property.BuildableItems.First(b => b.GUID == System.Guid.Parse(built.Host)).NetworkObject;
                var pairs = new Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair>();
                // Tiles must be present whenever Host is set.
                foreach (var tile in built.Tiles!)
                    pairs.Add(new CoordinateProceduralTilePair { coord = new Coordinate(tile.X, tile.Y), tileParent = host, tileIndex = tile.TileIndex });
                build.CreateProceduralGridItem(instance, built.Rotation, pairs, built.Guid);
            }
        }

        var products = Create<ProductManager>();
        NetworkSingleton<ProductManager>.Instance = products;
        var definitions = new Dictionary<string, ProductDefinition>();
        // Definitions are built before the mixes, which look them up by id. An unknown product or
        // output id in a mix throws.
        foreach (var product in Products)
        {
            var definition = new ProductDefinition { ID = product.Id, Name = product.Name };
            foreach (var effect in product.Effects) definition.Properties.Add(effect);
            definitions[product.Id] = definition;
            products.AllProducts.Add(definition);
            if (product.Discovered) products.DiscoveredProducts.Add(definition);
        }
        // A mixer not in the registry gets a bare definition whose name is its id.
        foreach (var mix in Mixes)
            products.mixRecipes.Add(new MixRecipe(definitions[mix.Product],
                Registry.GetItem(mix.Mixer) ?? new ItemDefinition { ID = mix.Mixer, Name = mix.Mixer }, definitions[mix.Output]));
    }

    private static BuildableItem Prefab(WorldItem item)
    {
        var prefab = new GameObject(item.Name + " (prefab)");
        // An unknown placement throws and stops Apply while the registry is being filled.
        return item.Placement switch
        {
            "grid" => prefab.AddComponent<GridItem>(),
            "surface" => prefab.AddComponent<SurfaceItem>(),
            "procedural" => prefab.AddComponent<ProceduralGridItem>(),
            _ => throw new InvalidDataException($"Item '{item.Id}': unknown placement '{item.Placement}'.")
        };
    }

    /// <summary>
    /// Without a name, the GameObject is named after the component type.
    /// </summary>
    private static T Create<T>(string? name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();
}
