using System.Text.Json;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

/// <summary>
/// Reads the loaded save slot's files into the snapshot slices. Each slice is read on its own: a
/// missing or unreadable file leaves that slice partial or unavailable and the others untouched,
/// and a field the save lacks is never invented.
/// </summary>
internal sealed class SaveSnapshotParser
{
    /// <summary>
    /// 1 MiB. ReadJson treats a larger file as absent, so e.g. a 2 MiB Money.json is reported as
    /// missing.
    /// </summary>
    private const long MaxSaveJsonBytes = 1024 * 1024;
    /// <summary>
    /// Caps only the lists in the snapshot; the totals and counts go on past it, and Truncated is
    /// set.
    /// </summary>
    private const int MaxListEntries = 256;
    private const int LayoutManifestSchemaVersion = 1;
    // The reviewed layout geometry the tile applies (its runtime support profiles); the revision is
    // "g1-" followed by this digest.
    private const string LayoutDumpSha256 = "7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90";
    /// <summary>
    /// The disk-read slices. The fallback path marks exactly these unavailable, so a new disk slice
    /// must be added here as well as to the reads in Parse.
    /// </summary>
    private static readonly string[] DataSlices = { "inventory", "money", "rank", "time", "properties", "products", "layout" };

    private readonly MelonBridgeLogger _logger;
    private readonly Func<Dictionary<string, BridgeFeatureCapability>> _featureProvider;

    public SaveSnapshotParser(
        MelonBridgeLogger logger,
        Func<Dictionary<string, BridgeFeatureCapability>> featureProvider)
    {
        _logger = logger;
        _featureProvider = featureProvider;
    }

    /// <summary>
    /// Presence, profile and session are always filled in. The data slices are read only when a
    /// real slot folder exists.
    /// </summary>
    public ParsedSnapshot Parse(DetectedSave save, string capturedAt)
    {
        var parsed = new ParsedSnapshot
        {
            Snapshot = new BridgeSnapshot { CapturedAt = capturedAt },
            Capabilities = new BridgeCapabilities { Features = _featureProvider() },
        };
        var slices = parsed.Capabilities.Slices;
        slices["presence"] = new()
        {
            Status = save.IsFallback ? "degraded" : "present",
            Source = "runtime",
            Reason = save.IsFallback ? save.StatusLine : null,
        };
        slices["profile"] = new()
        {
            Status = save.IsFallback ? "degraded" : "partial",
            Source = "diskSave",
            Reason = "Current proof detects a save slot and fingerprint only.",
        };
        slices["session"] = new() { Reason = "Session events are sent on their own, not in snapshots." };
        // Presence is listed even when degraded. Profile and session are described in the
        // capabilities but never listed.
        parsed.Snapshot.Slices.Add("presence");

        var directory = save.SlotDirectory;
        // On a fallback or a missing folder, every data slice carries the same status line, and it
        // is warned about once.
        if (save.IsFallback || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            foreach (var name in DataSlices) slices[name] = Unavailable(save.StatusLine);
            parsed.Snapshot.Warnings.Add(save.StatusLine);
            return parsed;
        }

        // Order matters: money takes its cash from the inventory read first, and layout walks the
        // owned properties read before it.
        var snapshot = parsed.Snapshot;
        Capture(parsed, "inventory", () => ReadInventory(directory, snapshot));
        Capture(parsed, "money", () => ReadMoney(directory, snapshot));
        Capture(parsed, "rank", () => ReadRank(directory, snapshot));
        Capture(parsed, "time", () => ReadTime(directory, snapshot));
        Capture(parsed, "properties", () => ReadProperties(directory, snapshot));
        Capture(parsed, "products", () => ReadProducts(directory, snapshot));
        Capture(parsed, "layout", () => ReadLayout(directory, snapshot));
        return parsed;
    }

    /// <summary>
    /// Stamps the reviewed layout manifest on a layout slice; a game version outside the reviewed
    /// set gets no manifest and degrades the slice.
    /// </summary>
    public static void ApplyLayoutManifestIdentity(ParsedSnapshot parsed, string gameVersion)
    {
        var layout = parsed.Snapshot.Layout;
        // Without a layout slice there is nothing to stamp.
        if (layout is null) return;
        // Exact, case-sensitive match on the version string.
        if (!GeneratedLayoutManifestCompatibility.SaveGameVersions.Contains(gameVersion, StringComparer.Ordinal))
        {
            layout.Manifest = null;
            if (parsed.Capabilities.Slices.TryGetValue("layout", out var slice))
            {
                slice.Status = "degraded";
                slice.Reason = $"No reviewed layout manifest for game version '{gameVersion}'.";
            }
            return;
        }

        layout.Manifest = new BridgeLayoutManifest
        {
            SchemaVersion = LayoutManifestSchemaVersion,
            GameVersion = gameVersion,
            DumpSha256 = LayoutDumpSha256,
            LayoutRevision = "g1-" + LayoutDumpSha256,
        };
    }

    /// <summary>
    /// Only these exception types turn into an unavailable slice; any other type propagates out of
    /// Parse.
    /// </summary>
    private void Capture(ParsedSnapshot parsed, string name, Func<BridgeCapabilitySlice> read)
    {
        BridgeCapabilitySlice slice;
        try
        {
            slice = read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException)
        {
            // Throttled, since the same unreadable file would otherwise warn on every capture.
            _logger.WarningThrottled($"Snapshot slice '{name}' unreadable.", ex);
            slice = Unavailable("The save file could not be read.");
        }

        parsed.Capabilities.Slices[name] = slice;
        // A slice goes either into the snapshot's list or into its warnings, never both.
        if (slice.Status is "present" or "partial") parsed.Snapshot.Slices.Add(name);
        else parsed.Snapshot.Warnings.Add($"{name}: {slice.Reason}");
    }

    /// <summary>
    /// Players/&lt;player&gt;/Inventory.json: Items holds item documents (or their JSON strings) with
    /// ID, Quantity, DataType, Quality and PackagingID; CashData items add their CashBalance.
    /// </summary>
    private static BridgeCapabilitySlice ReadInventory(string directory, BridgeSnapshot snapshot)
    {
        var players = Path.Combine(directory, "Players");
        if (!Directory.Exists(players)) return Unavailable("The save holds no player inventory.");

        var inventory = new BridgeInventorySnapshot();
        var unreadable = 0;
        // Keeps the last readable player document, so its DataType and DataVersion label the
        // slice.
        JsonElement root = default;
        // Ordinal ordering keeps the stack order and the "last" player the same from run to run.
        foreach (var playerDirectory in Directory.EnumerateDirectories(players).Order(StringComparer.Ordinal))
        {
            var container = Path.GetFileName(playerDirectory);
            using var document = ReadJson(Path.Combine(playerDirectory, "Inventory.json"));
            if (document is null || !TryGet(document.RootElement, "Items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                unreadable++;
                continue;
            }

            // Cloned because the document is disposed at the end of each iteration.
            root = document.RootElement.Clone();
            var source = new BridgeInventorySourceSummary { Container = container, Source = "playerInventory" };
            foreach (var entry in items.EnumerateArray())
            {
                // An item may itself be a JSON string. One that does not parse throws
                // JsonException, and Capture then marks the whole inventory slice unavailable.
                using var itemDocument = entry.ValueKind == JsonValueKind.String
                    ? JsonDocument.Parse(entry.GetString() ?? "{}")
                    : null;
                var item = itemDocument?.RootElement ?? entry;
                var id = Str(item, "ID");
                // Entries without an ID are skipped and left out of every count.
                if (string.IsNullOrWhiteSpace(id)) continue;
                // A stack with no quantity counts as one item.
                var quantity = Decimal(item, "Quantity") ?? 1;
                var dataType = Str(item, "DataType");
                // Cash and the totals are added before the cap check. For example, 300 stacks give
                // TotalStacks 300 but only 256 Items, with Truncated set.
                if (dataType == "CashData") source.CashOnHand += Decimal(item, "CashBalance") ?? 0;
                source.ItemStacks++;
                inventory.TotalStacks++;
                inventory.TotalQuantity += quantity;
                if (inventory.Items.Count >= MaxListEntries)
                {
                    inventory.Truncated = true;
                    continue;
                }
                inventory.Items.Add(new BridgeInventoryItemStack
                {
                    Id = id,
                    Quantity = quantity,
                    Source = source.Source,
                    Container = container,
                    DataType = dataType,
                    Quality = Str(item, "Quality"),
                    PackagingId = Str(item, "PackagingID"),
                });
            }
            inventory.CashOnHandTotal += source.CashOnHand;
            inventory.Sources.Add(source);
        }

        // This covers both no player folders at all and every file being unreadable.
        if (inventory.Sources.Count == 0) return Unavailable("No player inventory could be read.");
        snapshot.Inventory = inventory;
        return Slice(root, unreadable == 0 ? null : $"{unreadable} player inventory file(s) unreadable.");
    }

    /// <summary>
    /// Money.json: OnlineBalance, Networth and LifetimeEarnings; cash on hand comes from the player
    /// inventories read before it.
    /// </summary>
    private static BridgeCapabilitySlice ReadMoney(string directory, BridgeSnapshot snapshot)
    {
        using var document = ReadJson(Path.Combine(directory, "Money.json"));
        if (document is null) return Unavailable("Money.json is missing.");
        var root = document.RootElement;
        var online = Decimal(root, "OnlineBalance");
        var networth = Decimal(root, "Networth");
        var lifetime = Decimal(root, "LifetimeEarnings");
        // Only all three missing makes the slice unavailable; one or two missing give a partial
        // slice that names them.
        if (online is null && networth is null && lifetime is null)
            return Unavailable("Money.json holds no balances.");

        var inventory = snapshot.Inventory;
        // Without an inventory, cash is 0 and MissingContainers records why.
        var cash = inventory?.CashOnHandTotal ?? 0;
        snapshot.Money = new BridgeMoneySnapshot
        {
            OnlineBalance = online ?? 0,
            Networth = networth ?? 0,
            LifetimeEarnings = lifetime ?? 0,
            CashOnHandTotal = cash,
            AppProfileCash = cash,
            CashAggregation = new BridgeCashAggregation
            {
                IncludesPlayerInventory = inventory is not null,
                IncludesStorage = false,
                MissingContainers = inventory is null ? ["playerInventory"] : [],
            },
        };
        // cashOnHandTotal appears among the missing fields only when the inventory slice produced
        // nothing.
        return Slice(root, Missing(("onlineBalance", online), ("networth", networth), ("lifetimeEarnings", lifetime),
            ("cashOnHandTotal", inventory?.CashOnHandTotal)));
    }

    /// <summary>
    /// Rank.json: Rank (the rank name, or its index from StreetRat = 0), Tier, XP, TotalXP and
    /// UnlockedRegions. The label is the canonical one the live overlay also uses.
    /// </summary>
    private static BridgeCapabilitySlice ReadRank(string directory, BridgeSnapshot snapshot)
    {
        using var document = ReadJson(Path.Combine(directory, "Rank.json"));
        if (document is null) return Unavailable("Rank.json is missing.");
        var root = document.RootElement;
        // A tier is required; without one the label, and so the slice, is unavailable.
        var tier = Int(root, "Tier");
        string? name = null;
        if (TryGet(root, "Rank", out var rank))
        {
            // Rank may be a name or an index, e.g. Rank 2 with Tier 3 gives the label "Peddler".
            // An index outside the array gives null.
            name = rank.ValueKind == JsonValueKind.String ? rank.GetString()
                : rank.ValueKind == JsonValueKind.Number && rank.TryGetInt32(out var index)
                    && index >= 0 && index < RankLabelNormalizer.Ranks.Length ? RankLabelNormalizer.Ranks[index]
                : null;
        }
        var label = tier is { } t ? RankLabelNormalizer.Normalize(name, t) : null;
        if (label is null) return Unavailable("Rank.json holds no known rank and tier.");

        var xp = Decimal(root, "XP");
        var totalXp = Decimal(root, "TotalXP");
        snapshot.Rank = new BridgeRankSnapshot
        {
            Rank = label,
            Tier = tier,
            Xp = xp,
            TotalXp = totalXp,
            UnlockedRegions = Strings(root, "UnlockedRegions", out _, canonicalize: false),
        };
        return Slice(root, Missing(("xp", xp), ("totalXp", totalXp)));
    }

    /// <summary>
    /// Time.json: TimeOfDay, ElapsedDays and PlaytimeSeconds.
    /// </summary>
    private static BridgeCapabilitySlice ReadTime(string directory, BridgeSnapshot snapshot)
    {
        using var document = ReadJson(Path.Combine(directory, "Time.json"));
        if (document is null) return Unavailable("Time.json is missing.");
        var root = document.RootElement;
        var time = new BridgeTimeSnapshot
        {
            TimeOfDay = Decimal(root, "TimeOfDay"),
            ElapsedDays = Int(root, "ElapsedDays"),
            PlaytimeSeconds = Decimal(root, "PlaytimeSeconds"),
        };
        if (time.TimeOfDay is null && time.ElapsedDays is null && time.PlaytimeSeconds is null)
            return Unavailable("Time.json holds no time.");
        snapshot.Time = time;
        return Slice(root, Missing(("timeOfDay", time.TimeOfDay), ("elapsedDays", time.ElapsedDays),
            ("playtimeSeconds", time.PlaytimeSeconds)));
    }

    /// <summary>
    /// Properties/*.json (PropertyData, ManorData) and Businesses/*.json (BusinessData): code,
    /// IsOwned and the Objects, Employees and LaunderingOperations counts.
    /// </summary>
    private static BridgeCapabilitySlice ReadProperties(string directory, BridgeSnapshot snapshot)
    {
        // Each folder accepts only its own DataType values; a file of any other type counts as
        // unreadable.
        var sources = new[]
        {
            (Folder: "Properties", Kind: "property", DataTypes: new[] { "PropertyData", "ManorData" }),
            (Folder: "Businesses", Kind: "business", DataTypes: new[] { "BusinessData" }),
        };
        // Unavailable only when neither folder exists. Existing but empty folders give a present
        // slice with zero properties.
        if (!sources.Any(source => Directory.Exists(Path.Combine(directory, source.Folder))))
            return Unavailable("The save holds no properties.");

        var properties = new BridgePropertiesSnapshot();
        var unreadable = 0;
        foreach (var source in sources)
        {
            var folder = Path.Combine(directory, source.Folder);
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal))
            {
                JsonDocument? document;
                // Caught here so one malformed file counts as unreadable instead of failing the
                // whole slice. IO errors still reach Capture.
                try { document = ReadJson(path); }
                catch (JsonException) { document = null; }
                // A null document is allowed in using and is simply not disposed.
                using (document)
                {
                    if (document is null || !source.DataTypes.Contains(Str(document.RootElement, "DataType") ?? ""))
                    {
                        unreadable++;
                        continue;
                    }
                    var root = document.RootElement;
                    var code = Str(root, "PropertyCode");
                    var summary = new BridgePropertySummary
                    {
                        Code = string.IsNullOrWhiteSpace(code) ? Path.GetFileNameWithoutExtension(path) : code,
                        Kind = source.Kind,
                        IsOwned = TryGet(root, "IsOwned", out var owned) && owned.ValueKind == JsonValueKind.True,
                        ObjectCount = Count(root, "Objects"),
                        EmployeeCount = Count(root, "Employees"),
                        LaunderingOperationCount = Count(root, "LaunderingOperations"),
                    };
                    properties.TotalCount++;
                    if (summary.IsOwned) properties.OwnedCount++;
                    properties.Properties.Add(summary);
                }
            }
        }

        snapshot.Properties = properties;
        // No DataType or DataVersion is carried, since the slice spans many files.
        return new BridgeCapabilitySlice
        {
            Status = unreadable == 0 ? "present" : "partial",
            Source = "diskSave",
            Reason = unreadable == 0 ? null : $"{unreadable} property file(s) unreadable.",
        };
    }

    /// <summary>
    /// Products.json, at its root or under ProductManagerData: DiscoveredProducts, ListedProducts,
    /// MixRecipes (Product, Mixer, Output), ActiveMixOperation (ProductID, IngredientID) and
    /// IsMixComplete. Ids are canonicalized.
    /// </summary>
    private static BridgeCapabilitySlice ReadProducts(string directory, BridgeSnapshot snapshot)
    {
        using var document = ReadJson(Path.Combine(directory, "Products.json"));
        if (document is null) return Unavailable("Products.json is missing.");
        var root = document.RootElement;
        // Some saves nest everything under ProductManagerData; all reads below use whichever
        // object holds it.
        if (TryGet(root, "ProductManagerData", out var manager) && manager.ValueKind == JsonValueKind.Object)
            root = manager;

        var products = new BridgeProductsSnapshot
        {
            DiscoveredProducts = Strings(root, "DiscoveredProducts", out var discoveredTotal),
            ListedProducts = Strings(root, "ListedProducts", out var listedTotal),
        };
        // DiscoveredCount includes entries past the cap. The listed total only feeds Truncated.
        products.DiscoveredCount = discoveredTotal;
        products.Truncated = discoveredTotal > products.DiscoveredProducts.Count
            || listedTotal > products.ListedProducts.Count;
        var hasRecipes = TryGet(root, "MixRecipes", out var recipes) && recipes.ValueKind == JsonValueKind.Array;
        if (hasRecipes)
        {
            foreach (var recipe in recipes.EnumerateArray())
            {
                var product = Str(recipe, "Product");
                var mixer = Str(recipe, "Mixer");
                var output = Str(recipe, "Output");
                // A recipe missing any of its three ids is skipped and not counted.
                if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(mixer) || string.IsNullOrWhiteSpace(output))
                    continue;
                products.RecipeCount++;
                // RecipeCount keeps counting past the cap; only the list stops growing.
                if (products.Recipes.Count >= MaxListEntries)
                {
                    products.Truncated = true;
                    continue;
                }
                products.Recipes.Add(new BridgeMixRecipeSummary
                {
                    Product = GameDatasetIds.Canonicalize(product),
                    Mixer = GameDatasetIds.Canonicalize(mixer),
                    Output = GameDatasetIds.Canonicalize(output),
                });
            }
        }
        if (TryGet(root, "ActiveMixOperation", out var active) && active.ValueKind == JsonValueKind.Object)
        {
            var productId = Str(active, "ProductID");
            var ingredientId = Str(active, "IngredientID");
            products.ActiveMixOperation = new BridgeActiveMixOperation
            {
                ProductId = productId is null ? null : GameDatasetIds.Canonicalize(productId),
                IngredientId = ingredientId is null ? null : GameDatasetIds.Canonicalize(ingredientId),
            };
        }
        // Set only from a JSON boolean; any other value leaves the default.
        if (TryGet(root, "IsMixComplete", out var complete) && complete.ValueKind is JsonValueKind.True or JsonValueKind.False)
            products.IsMixComplete = complete.GetBoolean();

        // This checks only that the key exists, whatever its type; it is looked up in the nested
        // object when there is one.
        var hasDiscovered = TryGet(root, "DiscoveredProducts", out _);
        if (!hasDiscovered && !hasRecipes) return Unavailable("Products.json holds no products.");
        snapshot.Products = products;
        // The file's own root supplies DataType and DataVersion, not the nested
        // ProductManagerData.
        return Slice(document.RootElement, hasDiscovered && hasRecipes ? null : "Products.json lacks "
            + (hasDiscovered ? "mix recipes." : "discovered products."));
    }

    /// <summary>
    /// The layout of every owned property, read by BridgeLayoutSaveCapture; a property with
    /// nothing built adds nothing.
    /// </summary>
    private static BridgeCapabilitySlice ReadLayout(string directory, BridgeSnapshot snapshot)
    {
        // This depends on ReadProperties having run. With no properties there is no Layout, and
        // ApplyLayoutManifestIdentity then does nothing.
        if (snapshot.Properties is null) return Unavailable("Properties are unavailable.");
        var layout = new BridgeLayoutSnapshot();
        var failed = 0;
        foreach (var property in snapshot.Properties.Properties.Where(property => property.IsOwned))
        {
            var result = BridgeLayoutSaveCapture.ReadOwnedProperty(directory, property.Code);
            if (result.Succeeded && result.Property is not null)
            {
                layout.Properties.Add(result.Property);
                layout.Truncated |= result.Property.Truncated;
            }
            else if (result.Outcome is not (BridgeLayoutCaptureOutcome.NothingBuilt
                or BridgeLayoutCaptureOutcome.NoSupportedObjects))
            {
                failed++;
                // A failed property also marks the layout truncated, so the status is partial
                // either way.
                layout.Truncated = true;
            }
        }

        snapshot.Layout = layout;
        return new BridgeCapabilitySlice
        {
            Status = failed == 0 && !layout.Truncated ? "present" : "partial",
            Source = "diskSave",
            Reason = failed == 0 ? layout.Truncated ? "Some layout objects were skipped." : null
                : $"{failed} owned property layout(s) unreadable.",
        };
    }

    private static BridgeCapabilitySlice Unavailable(string reason)
        => new() { Status = "unavailable", Source = "diskSave", Reason = reason };

    /// <summary>
    /// Present without a reason, partial with one; the save file's DataType and DataVersion are
    /// carried when it has them.
    /// </summary>
    private static BridgeCapabilitySlice Slice(JsonElement root, string? partialReason) => new()
    {
        Status = partialReason is null ? "present" : "partial",
        Source = "diskSave",
        Reason = partialReason,
        GameDataType = root.ValueKind == JsonValueKind.Object ? Str(root, "DataType") : null,
        GameDataVersion = root.ValueKind == JsonValueKind.Object ? Int(root, "DataVersion") : null,
    };

    /// <summary>
    /// For example, with only onlineBalance missing: "Missing from the save: onlineBalance."
    /// </summary>
    private static string? Missing(params (string Name, object? Value)[] fields)
    {
        var missing = fields.Where(field => field.Value is null).Select(field => field.Name).ToList();
        return missing.Count == 0 ? null : "Missing from the save: " + string.Join(", ", missing) + ".";
    }

    /// <summary>
    /// Null for a missing or oversized file; a file that is not JSON throws JsonException.
    /// </summary>
    private static JsonDocument? ReadJson(string path)
    {
        var info = new FileInfo(path);
        // A missing file and an oversized one both give null; callers report either as missing.
        if (!info.Exists || info.Length > MaxSaveJsonBytes) return null;
        // Write and Delete sharing lets the game keep writing or replacing the file while it is
        // read. A half-written file then fails to parse.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        return JsonDocument.Parse(stream);
    }

    /// <summary>
    /// Save keys are matched ignoring case.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        // Linear scan: if the keys differ only in case, the first one wins.
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        return false;
    }

    private static string? Str(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static decimal? Decimal(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out var number) ? number : null;

    private static int? Int(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : null;

    private static int Count(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Array ? value.GetArrayLength() : 0;

    /// <summary>
    /// The first MaxListEntries non-blank strings, product ids canonicalized; total counts all of them.
    /// </summary>
    private static List<string> Strings(JsonElement element, string name, out int total, bool canonicalize = true)
    {
        total = 0;
        var values = new List<string>();
        if (!TryGet(element, name, out var array) || array.ValueKind != JsonValueKind.Array) return values;
        foreach (var entry in array.EnumerateArray())
        {
            // Non-strings and blank strings are skipped and left out of the total.
            if (entry.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(entry.GetString())) continue;
            total++;
            if (values.Count < MaxListEntries)
                values.Add(canonicalize ? GameDatasetIds.Canonicalize(entry.GetString()!) : entry.GetString()!);
        }
        return values;
    }
}
