// Stands in for the game's own types (Il2CppScheduleOne): singletons, save loading, properties with grids and built items, items, products and notifications.
namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The host creates the game's singletons and sets Instance.</summary>
    public abstract class Singleton<T> : UnityEngine.MonoBehaviour where T : Singleton<T>
    {
        public static T? Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }

    public abstract class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T? Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class SaveInfo : Il2CppSystem.Object
    {
        public SaveInfo(string savePath) => SavePath = savePath;
        public string SavePath { get; set; }
    }

    public sealed class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public SaveInfo? ActiveSaveInfo { get; set; }
        public string? LoadedGameFolderPath { get; set; }
        public bool IsGameLoaded { get; set; }
    }
}

namespace Il2CppScheduleOne.Property
{
    using Il2CppScheduleOne.EntityFramework;
    using Il2CppSystem.Collections.Generic;

    public class Property : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static List<Property> Properties { get; } = new();
        public static List<Property> OwnedProperties { get; } = new();

        public string PropertyCode { get; set; } = "";
        public string PropertyName { get; set; } = "";
        public bool IsContentCulled { get; set; }
        public List<Tiles.Grid> Grids { get; } = new();
        public List<BuildableItem> BuildableItems { get; } = new();
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public class Grid : UnityEngine.MonoBehaviour
    {
        public Guid GUID { get; set; } = Guid.NewGuid();
        public Property.Property? ParentProperty { get; set; }
    }

    public sealed class Coordinate : Il2CppSystem.Object
    {
        public int x, y;
        public Coordinate(int x, int y) { this.x = x; this.y = y; }
    }

    public sealed class CoordinateProceduralTilePair : Il2CppSystem.Object
    {
        public Coordinate? coord;
        public Il2CppFishNet.Object.NetworkObject? tileParent;
        public int tileIndex;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : Il2CppSystem.Object
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public ItemInstance GetDefaultInstance(int quantity = 1) => new(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; }
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        /// <summary>The item this definition builds (a GridItem, SurfaceItem or ProceduralGridItem).</summary>
        public EntityFramework.BuildableItem? BuiltItem { get; set; }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public string Name => Definition.Name;
        public int Quantity { get; set; }
    }
}

namespace Il2CppScheduleOne
{
    using Il2CppScheduleOne.ItemFramework;

    /// <summary>The game's item definitions by id; the host fills it.</summary>
    public sealed class Registry : DevUtilities.Singleton<Registry>
    {
        public System.Collections.Generic.Dictionary<string, ItemDefinition> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static ItemDefinition? GetItem(string id) => id is not null && Instance?.Items.TryGetValue(id, out var item) == true ? item : null;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    using Il2CppScheduleOne.ItemFramework;
    using Il2CppScheduleOne.Tiles;

    public abstract class BuildableItem : Il2CppFishNet.Object.NetworkBehaviour
    {
        public Guid GUID { get; set; }
        public ItemInstance? ItemInstance { get; set; }
        public Property.Property? ParentProperty { get; set; }

        /// <summary>Removes the item from its property and the world.</summary>
        public void Destroy_Server()
        {
            ParentProperty?.BuildableItems.Remove(this);
            Destroy(gameObject);
        }
    }

    public class GridItem : BuildableItem
    {
        public Grid? OwnerGrid { get; set; }
        public UnityEngine.Vector2 OriginCoordinate { get; set; }
        public int Rotation { get; set; }
    }

    public class SurfaceItem : BuildableItem { }

    public class ProceduralGridItem : BuildableItem
    {
        public int Rotation { get; set; }
        public Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> Footprint { get; private set; } = new();

        public void SetProceduralGridData(int rotation, Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> pairs)
        {
            Rotation = rotation;
            Footprint = pairs;
        }
    }
}

namespace Il2CppScheduleOne.Building
{
    using Il2CppScheduleOne.EntityFramework;
    using Il2CppScheduleOne.ItemFramework;
    using Il2CppScheduleOne.Tiles;
    using UnityEngine;

    public class Surface : MonoBehaviour
    {
        public Property.Property? ParentProperty { get; set; }
    }

    /// <summary>Creates built items in the world and registers them with their property.</summary>
    public sealed class BuildManager : DevUtilities.NetworkSingleton<BuildManager>
    {
        public GridItem CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid)
        {
            var built = Spawn<GridItem>(item, guid, grid.ParentProperty, grid.transform);
            built.OwnerGrid = grid;
            built.OriginCoordinate = originCoordinate;
            built.Rotation = rotation;
            return built;
        }

        public SurfaceItem CreateSurfaceItem(ItemInstance item, Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string guid)
        {
            var built = Spawn<SurfaceItem>(item, guid, parentSurface.ParentProperty, parentSurface.transform);
            built.transform.localPosition = relativePosition;
            built.transform.localRotation = relativeRotation;
            return built;
        }

        /// <summary>The item belongs to the property of the item its tiles sit on.</summary>
        public ProceduralGridItem CreateProceduralGridItem(ItemInstance item, int rotation, Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> pairs, string guid)
        {
            var host = pairs.Count > 0 ? pairs[0].tileParent?.GetComponent<BuildableItem>() : null;
            if (host is null) throw new ArgumentException("Procedural item needs tiles on a built item.", nameof(pairs));
            var built = Spawn<ProceduralGridItem>(item, guid, host.ParentProperty, host.transform);
            built.SetProceduralGridData(rotation, pairs);
            return built;
        }

        /// <summary>
        /// Unlike the game, this stub builds a new empty GameObject with only a NetworkObject and
        /// the T component, and adds it to the property's list. It never uses the definition's
        /// BuiltItem and spawns nothing over the network.
        /// </summary>
        private static T Spawn<T>(ItemInstance item, string guid, Property.Property? property, Transform parent) where T : BuildableItem
        {
            var gameObject = new GameObject(item.Name);
            gameObject.transform.SetParent(parent);
            gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var built = gameObject.AddComponent<T>();
            built.GUID = Guid.Parse(guid);
            built.ItemInstance = item;
            built.ParentProperty = property;
            property?.BuildableItems.Add(built);
            return built;
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    using Il2CppScheduleOne.ItemFramework;
    using Il2CppSystem.Collections.Generic;

    public class ProductDefinition : ItemDefinition
    {
        /// <summary>Effect ids.</summary>
        public List<string> Properties { get; } = new();
    }

    /// <summary>Mixing Mixer into Product gives Output.</summary>
    public sealed class MixRecipe : Il2CppSystem.Object
    {
        public MixRecipe(ProductDefinition product, ItemDefinition mixer, ProductDefinition output)
        {
            Product = product;
            Mixer = mixer;
            Output = output;
        }

        public ProductDefinition Product { get; }
        public ItemDefinition Mixer { get; }
        public ProductDefinition Output { get; }
    }

    public sealed class ProductManager : DevUtilities.NetworkSingleton<ProductManager>
    {
        public List<MixRecipe> mixRecipes = new();
        public List<ProductDefinition> DiscoveredProducts = new();
        public List<ProductDefinition> AllProducts = new();
        public Il2CppSystem.Action<MixRecipe>? onMixRecipeAdded;
        public Il2CppSystem.Action<ProductDefinition>? onProductDiscovered;

        public void AddMixRecipe(MixRecipe recipe)
        {
            mixRecipes.Add(recipe);
            onMixRecipeAdded?.Invoke(recipe);
        }

        public void DiscoverProduct(ProductDefinition product)
        {
            if (!AllProducts.Contains(product)) AllProducts.Add(product);
            if (DiscoveredProducts.Contains(product)) return;
            DiscoveredProducts.Add(product);
            onProductDiscovered?.Invoke(product);
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : DevUtilities.Singleton<NotificationsManager>
    {
        public sealed record Notification(string Title, string Subtitle, UnityEngine.Sprite? Icon, float Duration, bool PlaySound);

        /// <summary>Every notification shown, oldest first.</summary>
        public System.Collections.Generic.List<Notification> Shown { get; } = new();

        /// <summary>
        /// Unlike the game, which shows the notification on screen, this stub only appends it to
        /// Shown, so icon, duration and sound have no effect.
        /// </summary>
        public void SendNotification(string title, string subtitle, UnityEngine.Sprite? icon, float duration = 5f, bool playSound = true) =>
            Shown.Add(new Notification(title, subtitle, icon, duration, playSound));
    }
}

namespace Il2CppScheduleOne.Messaging
{
    /// <summary>Nothing here is called; the tile imports the namespace.</summary>
    internal static class NamespaceAnchor { }
}
