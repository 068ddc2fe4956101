using System.Text.Json;
using System.Text.Json.Nodes;
using Il2CppScheduleOne.EntityFramework;
using S1API.GameTime;
using S1API.Leveling;
using S1API.Money;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Business = Il2CppScheduleOne.Property.Business;
using Property = Il2CppScheduleOne.Property.Property;

namespace DraveVan.Example;

/// <summary>The game's save: writes what the game holds into the save slot's files.</summary>
internal static class SaveWriter
{
    /// <summary>
    /// Writes one file per part of the save and returns the paths relative to the slot, in the
    /// order written; files already there are overwritten. Only owned properties get a file.
    /// </summary>
    internal static IReadOnlyList<string> Write(string slot, World world)
    {
        var version = Application.version;
        var written = new List<string>();
        // Every file starts with DataType, then DataVersion 0 and the running GameVersion, then
        // the rest of the body in its own order. A body without DataType throws.
        void Put(string relative, JsonObject body)
        {
            var document = new JsonObject { ["DataType"] = body["DataType"]!.DeepClone(), ["DataVersion"] = 0, ["GameVersion"] = version };
            // Nodes are cloned because a System.Text.Json node can have only one parent, and these
            // still belong to the body.
            foreach (var (key, value) in body.Where(p => p.Key != "DataType").ToList()) document[key] = value?.DeepClone();
            var path = Path.Combine(slot, relative);
            // Creates nested folders such as Players/Player_0 on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, document.ToJsonString(World.Json));
            written.Add(relative);
        }

        Put("Metadata.json", new JsonObject
        {
            ["DataType"] = "MetaData", ["CreationVersion"] = world.GameVersion,
            ["CreationDate"] = Date(world.Created, version), ["LastPlayedDate"] = Date(DateTime.Now, version),
        });
        Put("Game.json", new JsonObject { ["DataType"] = "GameData", ["Seed"] = world.Seed });
        Put("Money.json", new JsonObject { ["DataType"] = "MoneyData", ["OnlineBalance"] = Money.GetOnlineBalance() });
        // Cash is saved as a single inventory item of quantity 1 that carries the whole cash
        // balance.
        Put(Path.Combine("Players", "Player_0", "Inventory.json"), new JsonObject
        {
            ["DataType"] = "InventoryData",
            ["Items"] = new JsonArray(new JsonObject { ["DataType"] = "CashData", ["ID"] = "cash", ["Quantity"] = 1, ["CashBalance"] = Money.GetCashBalance() }),
        });
        Put("Rank.json", new JsonObject
            { ["DataType"] = "RankData", ["Rank"] = LevelManager.Rank.ToString(), ["Tier"] = LevelManager.Tier, ["XP"] = LevelManager.XP, ["TotalXP"] = LevelManager.TotalXP });
        Put("Time.json", new JsonObject { ["DataType"] = "TimeData", ["TimeOfDay"] = TimeManager.CurrentTime, ["ElapsedDays"] = TimeManager.ElapsedDays });

        foreach (var property in Property.OwnedProperties)
        {
            var business = property is Business;
            // A Business goes under Businesses, any other property under Properties, named by its
            // property code.
            Put(Path.Combine(business ? "Businesses" : "Properties", property.PropertyCode + ".json"), new JsonObject
            {
                ["DataType"] = business ? "BusinessData" : "PropertyData", ["PropertyCode"] = property.PropertyCode, ["IsOwned"] = true,
                ["Objects"] = new JsonArray(property.BuildableItems.Select(Built).ToArray<JsonNode?>()),
            });
        }

        var products = ProductManager.Instance!;
        var kinds = world.ProductKinds;
        // The Created* lists come from distinct mix outputs, not from the discovered products.
        var created = products.mixRecipes.Select(r => r.Output).Distinct().ToList();
        var productsFile = new JsonObject
        {
            ["DataType"] = "ProductManagerData",
            ["DiscoveredProducts"] = new JsonArray(products.DiscoveredProducts.Select(p => (JsonNode?)p.ID).ToArray()),
            ["MixRecipes"] = new JsonArray(products.mixRecipes.Select(r => (JsonNode?)new JsonObject
                { ["Product"] = r.Product.ID, ["Mixer"] = r.Mixer.ID, ["Output"] = r.Output.ID }).ToArray()),
        };
        // A product with no kind in the world counts as "weed", and the key is capitalized, so
        // "weed" gives "CreatedWeed". An empty kind string throws here.
        foreach (var group in created.GroupBy(p => kinds.GetValueOrDefault(p.ID, "weed")))
            productsFile["Created" + char.ToUpperInvariant(group.Key[0]) + group.Key[1..]] = new JsonArray(group.Select(p => (JsonNode?)new JsonObject
                { ["ID"] = p.ID, ["Name"] = p.Name, ["Properties"] = new JsonArray(p.Properties.Select(e => (JsonNode?)e).ToArray()) }).ToArray());
        Put("Products.json", productsFile);
        return written;
    }

    private static JsonObject Date(DateTime at, string version) => new()
    {
        ["DataType"] = "DateTimeData", ["DataVersion"] = 0, ["GameVersion"] = version,
        ["Year"] = at.Year, ["Month"] = at.Month, ["Day"] = at.Day, ["Hour"] = at.Hour, ["Minute"] = at.Minute, ["Second"] = at.Second,
    };

    /// <summary>A built item as the property file lists it: its type and its BaseData document as a string.</summary>
    private static JsonObject Built(BuildableItem item)
    {
        // ItemString and BaseData are JSON text nested as strings, not objects. With no item
        // instance the ID is null and the quantity is 1.
        var data = new JsonObject
        {
            ["GUID"] = item.GUID.ToString(),
            ["ItemString"] = new JsonObject { ["DataType"] = "ItemData", ["ID"] = item.ItemInstance?.ID, ["Quantity"] = item.ItemInstance?.Quantity ?? 1 }.ToJsonString(),
        };
        string type;
        switch (item)
        {
            case GridItem grid:
                type = "GridItemData";
                data["GridGUID"] = grid.OwnerGrid?.GUID.ToString();
                // Origin coordinates are truncated to whole numbers.
                data["OriginCoordinate"] = new JsonObject { ["x"] = (int)grid.OriginCoordinate.x, ["y"] = (int)grid.OriginCoordinate.y };
                data["Rotation"] = grid.Rotation;
                break;
            case ProceduralGridItem procedural:
                type = "ProceduralGridItemData";
                data["Rotation"] = procedural.Rotation;
                data["FootprintMatches"] = new JsonArray(procedural.Footprint.Select(pair => (JsonNode?)new JsonObject
                {
                    // Null when the tile parent has no BuildableItem.
                    ["TileOwnerGUID"] = pair.tileParent?.GetComponent<BuildableItem>()?.GUID.ToString(),
                    ["TileIndex"] = pair.tileIndex,
                    ["FootprintCoordinate"] = new JsonObject { ["x"] = pair.coord?.x, ["y"] = pair.coord?.y },
                }).ToArray());
                break;
            default:
                // Anything not matched above is saved as a surface item.
                type = "SurfaceItemData";
                break;
        }
        // Set after the switch so the chosen type appears both inside BaseData and on the wrapper.
        data["DataType"] = type;
        return new JsonObject { ["DataType"] = type, ["BaseData"] = data.ToJsonString() };
    }
}
