/*
 * Checks that files and state written by the bridge assembly (reached through the extern alias as
 * B and BC) read back as expected in the phone tile's readers. It also covers the bridge's retry
 * state, save detection and snapshot parsing. Each test instance makes its own temp root in the
 * constructor, and xUnit calls Dispose after each test, so tests share no files. Cache tests write
 * with a bridge cache and read back with the fixed clock Now and a fingerprint. Save tests build a
 * fake slot under _root/Saves with MakeSave and give it to GameAdapter through delegates.
 */
extern alias bridge;

using System.Net;
using System.Text.Json;
using DraveVan.PhoneTile;
using MelonLoader;
using Xunit;
using B = bridge::DraveVan.BridgeMod;
using BC = bridge::DraveVan.BridgeContracts;

namespace DraveVan.Tests;

public sealed class BridgeTypesTests : IDisposable
{
    /// <summary>
    /// The two fingerprints differ only in their hex body. Tests use one as the save that wrote a
    /// cache and the other as a different save, to show that reads, offline marks and clears are
    /// scoped to the writer.
    /// </summary>
    private const string Fingerprint = "v2-0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string OtherFingerprint = "v2-fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
    /// <summary>
    /// Fixed clock passed to every Write, Read and MarkOffline call, so freshness and expiry do not
    /// depend on the real time. The helpers derive all their timestamps from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, which keeps the folder name unique per
    /// test instance.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-btypes-" + Guid.NewGuid().ToString("N"));

    public BridgeTypesTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Cleanup errors are swallowed so they cannot fail a test, and a leftover temp folder is
        // accepted.
        try { Directory.Delete(_root, true); } catch { }
    }

    // ---- phone recipe cache ----

    [Fact]
    public void Phone_recipe_cache_written_by_the_bridge_reads_fresh_in_the_tile()
    {
        var path = Path.Combine(_root, "phone-recipes-cache.json");
        Assert.True(new B.PhoneRecipeCache(path).Write(PhoneSnapshot(), Now, Fingerprint));

        var read = new PhoneRecipeAvailabilityReader(path).Read(Now, Fingerprint);

        Assert.Equal(PhoneRecipeAvailabilityState.Fresh, read.State);
        var recipe = Assert.Single(read.Snapshot!.Recipes);
        Assert.Equal("r1", recipe.RecipeId);
        Assert.Equal(new[] { "cuke", "banana" }, recipe.IngredientIds);
        // Reading the same file with the other fingerprint gives Empty rather than Fresh, so the
        // tile only shows a cache written for its own save.
        Assert.Equal(PhoneRecipeAvailabilityState.Empty, new PhoneRecipeAvailabilityReader(path).Read(Now, OtherFingerprint).State);
    }

    [Fact]
    public void Mark_offline_turns_the_tile_read_offline_only_for_the_cached_save()
    {
        var path = Path.Combine(_root, "phone-recipes-cache.json");
        var cache = new B.PhoneRecipeCache(path);
        cache.Write(PhoneSnapshot(), Now, Fingerprint);

        // A mark for a save that did not write the cache returns false and leaves the file Fresh
        // for the real owner.
        Assert.False(cache.MarkOffline(Now, OtherFingerprint));
        Assert.Equal(PhoneRecipeAvailabilityState.Fresh, new PhoneRecipeAvailabilityReader(path).Read(Now, Fingerprint).State);

        Assert.True(cache.MarkOffline(Now, Fingerprint));
        Assert.True(cache.MarkOffline(Now.AddMinutes(5), Fingerprint));
        var read = new PhoneRecipeAvailabilityReader(path).Read(Now.AddMinutes(10), Fingerprint);
        Assert.Equal(PhoneRecipeAvailabilityState.Offline, read.State);
        Assert.Equal(Now, read.OfflineSince);

        // A fresh Write after the offline marks brings the read back to Fresh.
        cache.Write(PhoneSnapshot(), Now.AddMinutes(20), Fingerprint);
        Assert.Equal(PhoneRecipeAvailabilityState.Fresh, new PhoneRecipeAvailabilityReader(path).Read(Now.AddMinutes(20), Fingerprint).State);
    }

    /// <summary>
    /// Runs once with an existing cache file and once with none, so the checkpoint must also record
    /// that the file was absent.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Restoring_a_checkpoint_puts_the_old_file_back(bool existedBefore)
    {
        var path = Path.Combine(_root, "phone-recipes-cache.json");
        var cache = new B.PhoneRecipeCache(path);
        if (existedBefore) cache.Write(PhoneSnapshot(), Now, Fingerprint);
        // Raw bytes are kept so the restore can be checked byte for byte, not just by content.
        var before = existedBefore ? File.ReadAllBytes(path) : null;

        Assert.True(cache.TryCapture(out var checkpoint));
        var replacement = PhoneSnapshot();
        // A different SnapshotId makes the replacement file differ from the original, so a skipped
        // restore would show up.
        replacement.SnapshotId = "s2";
        Assert.True(cache.Write(replacement, Now.AddMinutes(1), Fingerprint));
        Assert.True(cache.Restore(checkpoint));

        // When no file existed before, Restore has to delete the file the Write created.
        Assert.Equal(existedBefore, File.Exists(path));
        if (existedBefore) Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void Clear_for_scope_removes_only_the_cache_of_that_save()
    {
        var path = Path.Combine(_root, "phone-recipes-cache.json");
        var cache = new B.PhoneRecipeCache(path);
        cache.Write(PhoneSnapshot(), Now, OtherFingerprint);

        // A clear for a save that does not own the cache still returns true but leaves the file in
        // place.
        Assert.True(cache.ClearForScope(Fingerprint));
        Assert.True(File.Exists(path));
        Assert.True(cache.ClearForScope(OtherFingerprint));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Coordinator_applies_both_downlinks_into_files_the_tile_shows()
    {
        var settings = new B.BridgeLocalSettings();
        var phonePath = Path.Combine(_root, "phone-recipes-cache.json");
        var advisorPath = Path.Combine(_root, "advisor-dispatches-cache.json");
        // The coordinator gets both caches, a settings store under _root/settings, the shared
        // settings object and the fixed clock.
        var coordinator = new B.BridgeDownlinkCoordinator(
            new B.PhoneRecipeCache(phonePath), Store(Path.Combine(_root, "settings")), settings, () => Now,
            new B.AdvisorDispatchCache(advisorPath));

        var phone = coordinator.ApplyPhoneRecipes(
            new BC.BridgePhoneRecipeExchangeSlice { State = "changed", Revision = "p-1", Payload = PhoneSnapshot() }, Fingerprint);
        var advisor = coordinator.ApplyAdvisorDispatches(
            new BC.BridgeAdvisorDispatchExchangeSlice { State = "changed", Revision = "a-1", Payload = AdvisorPayload() }, Fingerprint);

        Assert.Equal(B.BridgeDownlinkApplyOutcome.Applied, phone);
        Assert.Equal(B.BridgeDownlinkApplyOutcome.Applied, advisor);
        Assert.Equal(PhoneRecipeAvailabilityState.Fresh, new PhoneRecipeAvailabilityReader(phonePath).Read(Now, Fingerprint).State);
        Assert.Equal(AdvisorDispatchesReadState.Fresh, new AdvisorDispatchesReader(advisorPath).Read(Now, Fingerprint).State);
        // The advisor revision has to reach the persisted settings file, not just the in-memory
        // settings.
        Assert.Contains("\"a-1\"", File.ReadAllText(Path.Combine(_root, "settings", "bridge-settings.json")));
        // An "unchanged" slice with the known revision and no payload gives Unchanged.
        Assert.Equal(B.BridgeDownlinkApplyOutcome.Unchanged, coordinator.ApplyPhoneRecipes(
            new BC.BridgePhoneRecipeExchangeSlice { State = "unchanged", Revision = "p-1" }, Fingerprint));
    }

    [Fact]
    public void A_failed_settings_save_rolls_the_phone_cache_back()
    {
        var phonePath = Path.Combine(_root, "phone-recipes-cache.json");
        var cache = new B.PhoneRecipeCache(phonePath);
        cache.Write(PhoneSnapshot(), Now, Fingerprint);
        // A plain file is used as the settings store directory, so saving settings under it fails.
        var blocked = Path.Combine(_root, "blocked");
        File.WriteAllText(blocked, "");
        var settings = new B.BridgeLocalSettings { PhoneRecipesRevision = "p-0" };
        var coordinator = new B.BridgeDownlinkCoordinator(cache, Store(blocked), settings, () => Now);
        var replacement = PhoneSnapshot();
        replacement.SnapshotId = "s2";

        var outcome = coordinator.ApplyPhoneRecipes(
            new BC.BridgePhoneRecipeExchangeSlice { State = "changed", Revision = "p-1", Payload = replacement }, Fingerprint);

        Assert.Equal(B.BridgeDownlinkApplyOutcome.PersistenceFailed, outcome);
        // After the failed save, both the in-memory revision (still p-0) and the phone cache
        // (still s1 rather than s2) are back to their earlier values.
        Assert.Equal("p-0", settings.PhoneRecipesRevision);
        Assert.Equal("s1", new PhoneRecipeAvailabilityReader(phonePath).Read(Now, Fingerprint).Snapshot!.SnapshotId);
    }

    [Fact]
    public void Clearing_token_scoped_state_forgets_both_revisions()
    {
        var settings = new B.BridgeLocalSettings { PhoneRecipesRevision = "p1", AdvisorDispatchesRevision = "a1" };
        // No settings store is supplied, so this test covers only the in-memory revisions.
        var coordinator = new B.BridgeDownlinkCoordinator(
            new B.PhoneRecipeCache(Path.Combine(_root, "p.json")), null!, settings, () => Now,
            new B.AdvisorDispatchCache(Path.Combine(_root, "a.json")));

        coordinator.ClearTokenScopedState();
        var downlink = new BC.BridgeExchangeRequestDownlink();
        coordinator.PopulateKnownRevisions(downlink);

        // After the clear, PopulateKnownRevisions leaves both downlink entries null, so no
        // revision is reported as known.
        Assert.Null(downlink.PhoneRecipes);
        Assert.Null(downlink.AdvisorDispatches);
    }

    // ---- advisor dispatch cache ----

    [Fact]
    public void Advisor_cache_written_by_the_bridge_reads_fresh_in_the_tile()
    {
        var path = Path.Combine(_root, "advisor-dispatches-cache.json");
        var payload = AdvisorPayload();
        // The static CanWrite check passes for the same payload, revision and clock that Write
        // then accepts.
        Assert.True(B.AdvisorDispatchCache.CanWrite(payload, "rev-1", Now));
        Assert.True(new B.AdvisorDispatchCache(path).Write(payload, "rev-1", Now, Fingerprint));

        var read = new AdvisorDispatchesReader(path).Read(Now, Fingerprint);

        Assert.Equal(AdvisorDispatchesReadState.Fresh, read.State);
        Assert.Equal("rev-1", read.Revision);
        Assert.Equal(new[] { "d1", "d2" }, read.Messages.Select(message => message.Id));
        // The same file read eight days later reports Expired instead of Fresh.
        Assert.Equal(AdvisorDispatchesReadState.Expired, new AdvisorDispatchesReader(path).Read(Now.AddDays(8), Fingerprint).State);
    }

    /// <summary>
    /// Each case breaks exactly one field of the otherwise valid AdvisorPayload, so a refusal can
    /// only come from that field.
    /// </summary>
    [Theory]
    [InlineData("duplicateId")]
    [InlineData("createdAfterCapture")]
    [InlineData("olderThanSevenDays")]
    [InlineData("longHeadline")]
    [InlineData("blankPersona")]
    [InlineData("tooMany")]
    [InlineData("longRevision")]
    [InlineData("badCapturedAt")]
    public void Can_write_refuses_what_the_tile_would_call_malformed(string fault)
    {
        var payload = AdvisorPayload();
        var revision = "rev-1";
        var first = payload.Dispatches[0];
        switch (fault)
        {
            case "duplicateId": payload.Dispatches[1].Id = first.Id; break;
            // One minute after CapturedAt, which AdvisorPayload sets to Now.
            case "createdAfterCapture": first.CreatedAt = Now.AddMinutes(1).ToString("O"); break;
            // Seven days and one second before Now. The default d2, at six days old, passes, so
            // this places the limit between those two ages.
            case "olderThanSevenDays": first.CreatedAt = Now.AddDays(-7).AddSeconds(-1).ToString("O"); break;
            // 61 characters, while the default headline "Margins are up" has 14.
            case "longHeadline": first.Headline = new string('h', 61); break;
            case "blankPersona": first.PersonaId = " "; break;
            case "tooMany":
                // 19 added to the two defaults makes 21 dispatches.
                for (var i = 0; i < 19; i++) payload.Dispatches.Add(Dispatch("x" + i, Now.AddHours(-1)));
                break;
            // 129 characters, against the valid "rev-1".
            case "longRevision": revision = new string('r', 129); break;
            // A value that cannot be parsed as a round-trip timestamp.
            case "badCapturedAt": payload.CapturedAt = "yesterday"; break;
        }

        Assert.False(B.AdvisorDispatchCache.CanWrite(payload, revision, Now));
        var path = Path.Combine(_root, "advisor-dispatches-cache.json");
        Assert.False(new B.AdvisorDispatchCache(path).Write(payload, revision, Now, Fingerprint));
        // A refused Write leaves no file behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Advisor_restore_puts_the_previous_dispatches_back()
    {
        var path = Path.Combine(_root, "advisor-dispatches-cache.json");
        var cache = new B.AdvisorDispatchCache(path);
        cache.Write(AdvisorPayload(), "rev-1", Now, Fingerprint);
        Assert.True(cache.TryCapture(out var checkpoint));

        Assert.True(cache.ClearForScope(Fingerprint));
        // ClearForScope with the owning fingerprint removes the file, so the reader reports
        // Missing.
        Assert.Equal(AdvisorDispatchesReadState.Missing, new AdvisorDispatchesReader(path).Read(Now, Fingerprint).State);
        Assert.True(cache.Restore(checkpoint));

        Assert.Equal("rev-1", new AdvisorDispatchesReader(path).Read(Now, Fingerprint).Revision);
    }

    // ---- retry policy ----

    [Fact]
    public void Exchange_state_follows_the_policy_from_a_fresh_start()
    {
        var policy = new B.BridgeRetryPolicy(() => 1);
        var state = new B.BridgeExchangeState();
        Assert.Equal(B.BridgeExchangeMode.Negotiating, state.Mode);
        Assert.True(state.CanAttemptExchange(Now));

        // A 409 carrying a 30-second Retry-After gives exactly that delay. Attempts are blocked at
        // 29 seconds and allowed again at 30.
        var conflict = state.ApplyFailure(
            new B.BridgeClientException(HttpStatusCode.Conflict, retryAfter: TimeSpan.FromSeconds(30)), policy, Now);
        Assert.Equal(TimeSpan.FromSeconds(30), conflict.Delay);
        Assert.False(state.CanAttemptExchange(Now.AddSeconds(29)));
        Assert.True(state.CanAttemptExchange(Now.AddSeconds(30)));

        // A 404 switches the state to Legacy mode, and exchange stays blocked even a day later.
        state.ApplyFailure(new B.BridgeClientException(HttpStatusCode.NotFound), policy, Now);
        Assert.Equal(B.BridgeExchangeMode.Legacy, state.Mode);
        Assert.False(state.CanAttemptExchange(Now.AddDays(1)));

        // A malformed response body gives Retry as the action.
        Assert.Equal(B.BridgeRetryAction.Retry,
            state.ApplyFailure(new B.BridgePayloadException("bad body"), policy, Now).Action);
    }

    // ---- save snapshot ----

    [Fact]
    public void Build_snapshot_reads_the_loaded_save()
    {
        var slot = MakeSave();
        var adapter = Adapter(slot);

        var save = adapter.DetectCurrentSave();
        Assert.Equal(B.DetectedSaveState.Validated, save.State);
        // The status line names the slot folder, SaveGame_1.
        Assert.Equal("Save: SaveGame_1", save.StatusLine);
        var envelope = adapter.BuildSnapshot(save, 7);
        var snapshot = envelope.Snapshot!;

        // OnlineBalance comes from Money.json. The cash total of 40 comes from the CashData entry
        // inside the player inventory.
        Assert.Equal(1250.5m, snapshot.Money!.OnlineBalance);
        Assert.Equal(40m, snapshot.Money.CashOnHandTotal);
        Assert.Equal("Hustler", snapshot.Rank!.Rank);
        Assert.Equal(3, snapshot.Rank.Tier);
        Assert.Equal(12, snapshot.Time!.ElapsedDays);
        Assert.Equal(1, snapshot.Properties!.OwnedCount);
        Assert.Equal(2, snapshot.Properties.TotalCount);
        // Barn lists two empty employee entries, and only their count is used.
        Assert.Equal(2, snapshot.Properties.Properties.Single(property => property.Code == "barn").EmployeeCount);
        // The save stores "OGKush", which comes back as "og_kush", while "baby_blue" is unchanged.
        Assert.Equal(new[] { "og_kush", "baby_blue" }, snapshot.Products!.DiscoveredProducts);
        Assert.Equal("og_kush", snapshot.Products.Recipes.Single().Product);
        // Only barn has placed objects, so motel gets no layout entry.
        Assert.Equal("barn", Assert.Single(snapshot.Layout!.Properties).PropertyCode);
        Assert.Equal("0.4.7f12", snapshot.Layout.Manifest!.GameVersion);
        foreach (var slice in new[] { "money", "rank", "time", "inventory", "properties", "products", "layout" })
            Assert.Equal("present", envelope.Capabilities.Slices[slice].Status);
        // GameDataType carries the DataType written in Money.json.
        Assert.Equal("MoneyData", envelope.Capabilities.Slices["money"].GameDataType);
    }

    /// <summary>
    /// Each row deletes or overwrites one save file and names the slice and status expected. For
    /// example, Rank "Nobody" makes rank unavailable, Time holding only ElapsedDays is partial, and
    /// a missing inventory makes money partial.
    /// </summary>
    [Theory]
    [InlineData("Money.json", "missing", "money", "unavailable")]
    [InlineData("Rank.json", "garbage", "rank", "unavailable")]
    [InlineData("Rank.json", "{\"Rank\":\"Nobody\",\"Tier\":1}", "rank", "unavailable")]
    [InlineData("Time.json", "{\"ElapsedDays\":4}", "time", "partial")]
    [InlineData("Properties/motel.json", "garbage", "properties", "partial")]
    [InlineData("Players/p1/Inventory.json", "missing", "money", "partial")]
    public void A_bad_save_file_degrades_only_its_slice(string file, string content, string slice, string status)
    {
        var slot = MakeSave();
        var path = Path.Combine(slot, file);
        // The word "missing" is a marker meaning delete the file instead of writing content.
        if (content == "missing") File.Delete(path);
        else File.WriteAllText(path, content);
        var adapter = Adapter(slot);

        var envelope = adapter.BuildSnapshot(adapter.DetectCurrentSave(), 1);

        Assert.Equal(status, envelope.Capabilities.Slices[slice].Status);
        // Money, inventory and properties are left out of this list, because bad rows can touch
        // them.
        foreach (var other in new[] { "rank", "time", "products", "layout" }.Where(name => name != slice))
            Assert.Equal("present", envelope.Capabilities.Slices[other].Status);
    }

    [Fact]
    public void Detect_refuses_a_folder_outside_the_saves_tree()
    {
        // The same files copied under Elsewhere, outside the Saves root that the adapter is given.
        var outside = Path.Combine(_root, "Elsewhere", "acct", "SaveGame_1");
        CopyDirectory(MakeSave(), outside);
        var adapter = Adapter(outside);

        var save = adapter.DetectCurrentSave();

        Assert.True(save.IsFallback);
        // The refused folder yields a fallback with slot id "active-save-invalid", and its
        // snapshot has no money data.
        Assert.Equal("active-save-invalid", save.Fingerprint.SlotId);
        Assert.Null(adapter.BuildSnapshot(save, 1).Snapshot!.Money);
    }

    [Fact]
    public void Layout_manifest_is_withheld_for_an_unreviewed_game_version()
    {
        // The parsed snapshot is built in memory with a present layout, so only the version check
        // is tested.
        var parsed = new B.ParsedSnapshot();
        parsed.Snapshot.Layout = new BC.BridgeLayoutSnapshot();
        parsed.Capabilities.Slices["layout"] = new BC.BridgeCapabilitySlice { Status = "present" };

        // With "0.9.9" instead of the save's version, the manifest is dropped and the layout slice
        // becomes degraded.
        B.SaveSnapshotParser.ApplyLayoutManifestIdentity(parsed, "0.9.9");

        Assert.Null(parsed.Snapshot.Layout.Manifest);
        Assert.Equal("degraded", parsed.Capabilities.Slices["layout"].Status);
    }

    // ---- helpers ----

    private static B.MelonBridgeLogger Logger() => new(new MelonLogger.Instance("test"));

    /// <summary>
    /// Settings store over the given directory, using the Windows token protector.
    /// </summary>
    private static B.BridgeSettingsStore Store(string directory)
        => new(Logger(), new B.WindowsBridgeTokenProtector(), directory);

    /// <summary>
    /// The adapter reads the active save, the saves root and the game version from delegates. The
    /// version matches the one written into MakeSave's files.
    /// </summary>
    private B.GameAdapter Adapter(string slot) => new(
        Logger(),
        activeSaveReader: () => new B.RuntimeActiveSave(slot),
        savesRootProvider: () => Path.Combine(_root, "Saves"),
        runtimeGameVersionReader: () => "0.4.7f12");

    /// <summary>
    /// Builds a complete slot in which every slice parses as present. The tests then damage single
    /// files from this baseline.
    /// </summary>
    private string MakeSave()
    {
        var slot = Path.Combine(_root, "Saves", "account", "SaveGame_1");
        Directory.CreateDirectory(Path.Combine(slot, "Properties"));
        Directory.CreateDirectory(Path.Combine(slot, "Players", "p1"));
        Write(slot, "Metadata.json", new
        {
            DataType = "MetaData", DataVersion = 0, GameVersion = "0.4.7f12", CreationVersion = "0.4.7f12",
            CreationDate = new
            {
                DataType = "DateTimeData", DataVersion = 0, GameVersion = "0.4.7f12",
                Year = 2026, Month = 1, Day = 2, Hour = 3, Minute = 4, Second = 5,
            },
        });
        Write(slot, "Game.json", new { DataType = "GameData", DataVersion = 0, GameVersion = "0.4.7f12", Seed = 4242 });
        Write(slot, "Money.json", new { DataType = "MoneyData", DataVersion = 0, OnlineBalance = 1250.5, Networth = 9000, LifetimeEarnings = 20000 });
        Write(slot, "Rank.json", new { DataType = "RankData", DataVersion = 0, Rank = "Hustler", Tier = 3, XP = 120, TotalXP = 5400 });
        Write(slot, "Time.json", new { DataType = "TimeData", DataVersion = 0, TimeOfDay = 1330, ElapsedDays = 12, PlaytimeSeconds = 3600 });
        // Each inventory item is its own serialized JSON string inside the array, not a nested
        // object.
        Write(slot, "Players/p1/Inventory.json", new
        {
            DataType = "InventoryData",
            Items = new[]
            {
                JsonSerializer.Serialize(new { DataType = "CashData", ID = "cash", Quantity = 1, CashBalance = 40 }),
                JsonSerializer.Serialize(new { DataType = "ItemData", ID = "cuke", Quantity = 3 }),
            },
        });
        Write(slot, "Products.json", new
        {
            DataType = "ProductManagerData",
            DiscoveredProducts = new[] { "OGKush", "baby_blue" },
            MixRecipes = new[] { new { Product = "OGKush", Mixer = "cuke", Output = "baby_blue" } },
        });
        // BaseData is a serialized string whose ItemString is itself a serialized string, so it is
        // nested two levels deep.
        var baseData = JsonSerializer.Serialize(new
        {
            GUID = Guid.NewGuid().ToString(), GridGUID = Guid.NewGuid().ToString(), Rotation = 90,
            OriginCoordinate = new { x = 1, y = 2 }, ItemString = JsonSerializer.Serialize(new { ID = "mixingstation" }),
        });
        Write(slot, "Properties/barn.json", new
        {
            DataType = "PropertyData", PropertyCode = "barn", IsOwned = true,
            Objects = new[] { new { DataType = "GridItemData", BaseData = baseData } },
            Employees = new[] { new { }, new { } },
        });
        // Motel is not owned and has no objects, giving OwnedCount 1 of TotalCount 2.
        Write(slot, "Properties/motel.json", new { DataType = "PropertyData", PropertyCode = "motel", IsOwned = false });
        return slot;
    }

    private static void Write(string slot, string file, object value)
        => File.WriteAllText(Path.Combine(slot, file), JsonSerializer.Serialize(value));

    /// <summary>
    /// Copies files only, so empty directories are not recreated at the target.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Published an hour before Now and expiring a day after it, so a read at Now is Fresh.
    /// </summary>
    private static BC.BridgePhoneRecipeSnapshot PhoneSnapshot() => new()
    {
        SchemaVersion = 1,
        SnapshotId = "s1",
        PublishedAt = Now.AddHours(-1).ToString("O"),
        ExpiresAt = Now.AddDays(1).ToString("O"),
        Recipes =
        {
            new BC.BridgePhoneRecipe
            {
                RecipeId = "r1", Name = "Blue Cuke", ProductId = "baby_blue", IngredientIds = ["cuke", "banana"],
                EffectsAvailable = true, Effects = ["Energizing"], SellPrice = 60, Profit = 25, ProfitMargin = 41.6,
                ProfileMode = "standard", Source = "app-saved",
                PublishedAt = Now.AddHours(-1).ToString("O"), ExpiresAt = Now.AddDays(1).ToString("O"),
            },
        },
    };

    /// <summary>
    /// Dispatches two and six days old, both inside the age window, so the payload passes CanWrite
    /// as it is.
    /// </summary>
    private static BC.BridgeAdvisorDispatchPayload AdvisorPayload() => new()
    {
        ScopeGeneration = "gen-1",
        CapturedAt = Now.ToString("O"),
        Dispatches = { Dispatch("d1", Now.AddHours(-2)), Dispatch("d2", Now.AddDays(-6)) },
    };

    /// <summary>
    /// TriggerId is derived from the id, so every dispatch built here has a distinct trigger.
    /// </summary>
    private static BC.BridgeAdvisorDispatchRecord Dispatch(string id, DateTimeOffset createdAt) => new()
    {
        Id = id, CreatedAt = createdAt.ToString("O"), Headline = "Margins are up", Body = "Sell the blue batch.",
        PersonaId = "accountant", VoiceVersion = "v1", TriggerId = "trigger-" + id,
    };
}
