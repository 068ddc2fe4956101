/*
 * Holds a fixed table of physical objects that can go into a layout. Each entry pairs a
 * layout-side identifier with an in-game item identifier, and adds its footprint, whether it may
 * rotate, its placement class, and whether it blocks placement. Nothing here looks anything up:
 * callers read PhysicalObjects directly and search it themselves. CatalogRevision labels this
 * table. It is the same string that each entry in GeneratedLayoutRuntimeSupportProfiles carries as
 * its second argument, so the two are tied only by value.
 */
namespace DraveVan.PhoneTile.Layouts.Catalog;

/// <summary>
/// One catalog entry. Every property has a public setter, and the strings start non-null (empty, or
/// "grid" for PlacementClass). An object initializer therefore only needs to name the values that
/// differ from those defaults. Integers left out stay 0 and booleans stay false.
/// </summary>
public sealed class GeneratedLayoutApplyObjectDefinition
{
    /// <summary>
    /// Layout-side identifier, lowercase with underscores in every entry. It can't be turned into
    /// GameItemId by dropping the underscores: supply_shelf maps to smallstoragerack,
    /// packing_station to packagingstation, and spore_spawn_station to mushroomspawnstation. Only
    /// the table itself gives the mapping.
    /// </summary>
    public string LayoutObjectId { get; set; } = string.Empty;
    /// <summary>
    /// Game-side item identifier. In the table as given, no two entries share a GameItemId or a
    /// LayoutObjectId, but nothing in this type or array enforces that. A duplicate would leave any
    /// search over PhysicalObjects with two candidates.
    /// </summary>
    public string GameItemId { get; set; } = string.Empty;
    /// <summary>
    /// Entries that don't set this keep "grid" from the initializer. Only the three grow lights
    /// (full_spectrum_grow_light, led_grow_light and halogen_grow_light) set it, to "dependent".
    /// </summary>
    public string PlacementClass { get; set; } = "grid";
    /// <summary>
    /// Width ranges from 1 to 4 across the table. floor_lamp is the only 1 by 1 entry. Example:
    /// drying_rack is 3 wide and 2 high.
    /// </summary>
    public int Width { get; set; }
    /// <summary>
    /// Height ranges from 1 to 5. bed (3 by 5) is the only entry taller than it is wide; every
    /// other entry has Width at least equal to Height.
    /// </summary>
    public int Height { get; set; }
    /// <summary>
    /// In the table, every entry whose Width and Height differ has this set true, and square
    /// entries have it false. The single exception is cauldron, which is 4 by 4 and rotatable.
    /// </summary>
    public bool CanRotate { get; set; }
    /// <summary>
    /// False for suspension_rack and the three dependent grow lights, and true for every other
    /// entry. suspension_rack is the only "grid" entry that doesn't block placement.
    /// </summary>
    public bool BlocksPlacement { get; set; }
}

/// <summary>
/// Contains only a constant and one shared array, with no methods. Nothing here indexes the entries
/// by either identifier, so finding one means scanning PhysicalObjects.
/// </summary>
public static class GeneratedLayoutApplyCatalog
{
    /// <summary>
    /// Opaque label for this table's contents. Because it is a const, assemblies that reference it
    /// get the value copied in when they are built. A change here reaches them only after they are
    /// rebuilt.
    /// </summary>
    public const string CatalogRevision = "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9";

    /// <summary>
    /// readonly fixes only the array reference. Elements can still be replaced, and each
    /// definition's setters stay public, so a write through this array changes that entry for every
    /// reader in the process. Entries keep the order written here; nothing sorts them.
    /// </summary>
    public static readonly GeneratedLayoutApplyObjectDefinition[] PhysicalObjects = new[] {
        new GeneratedLayoutApplyObjectDefinition {
            // Each entry gives its layout id, then its game id, then its footprint and flags.
            // PlacementClass is written only where it differs from the default. Example: pot maps
            // to airpot, takes a 2 by 2 footprint, cannot rotate, and blocks placement.
            LayoutObjectId = "pot",
            GameItemId = "airpot",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "suspension_rack",
            GameItemId = "suspensionrack",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = false
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "full_spectrum_grow_light",
            GameItemId = "fullspectrumgrowlight",
            PlacementClass = "dependent",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = false
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "led_grow_light",
            GameItemId = "ledgrowlight",
            PlacementClass = "dependent",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = false
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "halogen_grow_light",
            GameItemId = "halogengrowlight",
            PlacementClass = "dependent",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = false
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "mushroom_bed",
            GameItemId = "mushroombed",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "spore_spawn_station",
            GameItemId = "mushroomspawnstation",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "drying_rack",
            GameItemId = "dryingrack",
            Width = 3,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "chemistry_station",
            GameItemId = "chemistrystation",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "lab_oven",
            GameItemId = "laboven",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "mixing_station",
            GameItemId = "mixingstation",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "mixing_station_mk2",
            GameItemId = "mixingstationmk2",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "cauldron",
            GameItemId = "cauldron",
            Width = 4,
            Height = 4,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "brick_press",
            GameItemId = "brickpress",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "ac_unit",
            GameItemId = "acunit",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "pot_sprinkler",
            GameItemId = "potsprinkler",
            Width = 2,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "big_sprinkler",
            GameItemId = "bigsprinkler",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "soil_pourer",
            GameItemId = "soilpourer",
            Width = 2,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "plastic_pot",
            GameItemId = "plasticpot",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "moisture_preserving_pot",
            GameItemId = "moisturepreservingpot",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "grow_tent",
            GameItemId = "growtent",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "floor_lamp",
            GameItemId = "floorlamp",
            Width = 1,
            Height = 1,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "garbage_throne",
            GameItemId = "garbagethrone",
            Width = 4,
            Height = 3,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "plastic_table",
            GameItemId = "plastictable",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "trash_can",
            GameItemId = "trashcan",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "toilet",
            GameItemId = "toilet",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "supply_shelf",
            GameItemId = "smallstoragerack",
            Width = 2,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "medium_storage_rack",
            GameItemId = "mediumstoragerack",
            Width = 3,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "large_storage_rack",
            GameItemId = "largestoragerack",
            Width = 4,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "locker",
            GameItemId = "locker",
            Width = 3,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "bed",
            GameItemId = "bed",
            Width = 3,
            Height = 5,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "small_storage_closet",
            GameItemId = "smallstoragecloset",
            Width = 2,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "medium_storage_closet",
            GameItemId = "mediumstoragecloset",
            Width = 3,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "large_storage_closet",
            GameItemId = "largestoragecloset",
            Width = 4,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "huge_storage_closet",
            GameItemId = "hugestoragecloset",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "display_cabinet",
            GameItemId = "displaycabinet",
            Width = 3,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "filing_cabinet",
            GameItemId = "filingcabinet",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "safe",
            GameItemId = "safe",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "packing_station",
            GameItemId = "packagingstation",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "packing_station_mk2",
            GameItemId = "packagingstationmk2",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "laundering_station",
            GameItemId = "launderingstation",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "tv",
            GameItemId = "tv",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "jukebox",
            GameItemId = "jukebox",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "coffee_table",
            GameItemId = "coffeetable",
            Width = 4,
            Height = 2,
            CanRotate = true,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "wooden_square_table",
            GameItemId = "woodensquaretable",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "metal_square_table",
            GameItemId = "metalsquaretable",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "golden_toilet",
            GameItemId = "goldentoilet",
            Width = 2,
            Height = 2,
            CanRotate = false,
            BlocksPlacement = true
        },
        new GeneratedLayoutApplyObjectDefinition {
            LayoutObjectId = "grandfather_clock",
            GameItemId = "grandfatherclock",
            Width = 2,
            Height = 1,
            CanRotate = true,
            BlocksPlacement = true
        }
    };
}
