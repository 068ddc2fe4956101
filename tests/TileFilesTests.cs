/*
 * Round-trip tests of the files the phone tile and the bridge mod pass between each other, all
 * inside a fresh temporary folder per test instance. The bridge side writes status and command
 * results that the tile reads and consumes. The tile writes commands and a live overlay that the
 * bridge accepts. The tile also keeps saved recipes, advisor dispatch caches and live mixes on
 * disk. Bridge types come through the extern alias (B, BC). Bridge readers and writers that find
 * their own folder are built inside WithHome, so they resolve to the same _folder the tile-side
 * types are given directly.
 */
extern alias bridge;

using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using DraveVan.BridgeMod;
using DraveVan.PhoneTile;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Xunit;
using B = bridge::DraveVan.BridgeMod;
using BC = bridge::DraveVan.BridgeContracts;

namespace DraveVan.Tests;

/// <summary>
/// The bridge's command reader and result writer take their folder from the user profile when they
/// are built, so these tests point HOME at a folder of their own and run alone.
/// </summary>
[CollectionDefinition("UserProfileHome", DisableParallelization = true)]
public sealed class UserProfileHomeCollection { }

[Collection("UserProfileHome")]
public sealed class TileFilesTests : IDisposable
{
    /// <summary>
    /// Two distinct fingerprints of the same shape. The first is the active save throughout, and
    /// the second stands for a save that is not active.
    /// </summary>
    private static readonly string Fingerprint = "v2-" + new string('a', 64);
    private static readonly string OtherFingerprint = "v2-" + new string('b', 64);
    /// <summary>
    /// The "N" Guid makes the root unique per test instance, so files from one test never appear in
    /// another.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-tile-files-" + Guid.NewGuid().ToString("N"));
    private readonly string _folder;

    public TileFilesTests()
    {
        // This path under _root is where the bridge components look once HOME is _root. The result
        // test below shows the bridge writer landing in _folder.
        _folder = Path.Combine(_root, "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");
        Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
        // Delete errors are swallowed, so a file still open at teardown does not fail a test that
        // already passed.
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// HOME is changed only while create runs, because the bridge types read it when they are
    /// constructed. The finally block restores the old value even if the constructor throws; when
    /// that value is null, the variable is removed.
    /// </summary>
    private T WithHome<T>(Func<T> create)
    {
        var previous = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", _root);
        try { return create(); }
        finally { Environment.SetEnvironmentVariable("HOME", previous); }
    }

    private static B.MelonBridgeLogger Logger() => new(new MelonLoader.MelonLogger.Instance("test"));

    private string StatusPath => Path.Combine(_folder, "bridge-status.json");

    // ── the bridge status the tile reads ────────────────────────────────────

    [Fact]
    public void Status_written_by_the_bridge_is_read_with_every_field_and_again_when_unchanged()
    {
        // The session id passed here reappears as RuntimeSession on read, because the status also
        // records this process's id (see the next test).
        var writer = new B.BridgeStatusWriter(Logger(), StatusPath, "session-1");
        writer.Write(new B.OverlaySnapshot(
            "Paired. Synced.", "ABC123", "Save: Slot 1", "Latest: sold 3", 7,
            new B.TileChallengeStatus(1, "challenge-1", 1), CanUnlink: true,
            PairingExpiresAt: DateTimeOffset.UtcNow.AddMinutes(5), PairingQrDeadlineTick: 123456));
        var reader = new BridgeStatusFileReader(StatusPath);

        // Both reads use the same moment, and both still return every field. Only the first
        // reports Changed, so an unchanged file re-yields the last parsed status rather than
        // nothing.
        var first = reader.ReadIfDue(DateTimeOffset.UtcNow);
        var second = reader.ReadIfDue(DateTimeOffset.UtcNow);

        foreach (var read in new[] { first, second })
        {
            Assert.NotNull(read.Status);
            Assert.Equal("Paired. Synced.", read.Status!.Status);
            Assert.Equal("ABC123", read.Status.PairingCode);
            Assert.Equal(123456, read.Status.PairingQrDeadlineTick);
            Assert.Equal("Save: Slot 1", read.Status.SaveLine);
            Assert.Equal("Latest: sold 3", read.Status.LatestLine);
            Assert.Equal(7, read.Status.Sequence);
            Assert.True(read.Status.CanUnlink);
            Assert.Equal("session-1", read.RuntimeSession);
            Assert.Equal("challenge-1", read.TileChallenge);
            Assert.True(read.Signature.Exists);
        }
        Assert.True(first.Changed);
        Assert.False(second.Changed);
    }

    [Fact]
    public void Status_of_another_process_gives_no_runtime_session()
    {
        // The JSON is edited so runtimeProcessId names another process, and then the status is
        // still read but without a session. The Replace depends on the exact compact form
        // "runtimeProcessId":<pid>. If the writer's formatting differed, nothing would be replaced
        // and the null-session assertion would fail.
        var json = B.BridgeStatusWriter.Build(new B.OverlaySnapshot("Paired", null, "", "", 1), "session-1")
            .Replace("\"runtimeProcessId\":" + Environment.ProcessId, "\"runtimeProcessId\":" + (Environment.ProcessId + 1));
        File.WriteAllText(StatusPath, json);

        var read = new BridgeStatusFileReader(StatusPath).ReadIfDue(DateTimeOffset.UtcNow);

        Assert.Equal("Paired", read.Status!.Status);
        Assert.Null(read.RuntimeSession);
    }

    [Fact]
    public void Unparsable_status_keeps_the_last_good_read_and_a_missing_file_clears_it()
    {
        // Written without a session argument; sequence 4 is the marker tracked through the next
        // two reads.
        File.WriteAllText(StatusPath, B.BridgeStatusWriter.Build(new B.OverlaySnapshot("Paired", null, "", "", 4)));
        var reader = new BridgeStatusFileReader(StatusPath);
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(4, reader.ReadIfDue(now).Status!.Sequence);

        // Truncated JSON one second later does not replace the last good read, so sequence 4
        // survives. Removing the file one second after that clears the status to null.
        File.WriteAllText(StatusPath, "{\"status\":");
        Assert.Equal(4, reader.ReadIfDue(now.AddSeconds(1)).Status!.Sequence);

        File.Delete(StatusPath);
        Assert.Null(reader.ReadIfDue(now.AddSeconds(2)).Status);
    }

    // ── command results the bridge writes for the tile ──────────────────────

    [Fact]
    public void Result_written_by_the_bridge_is_taken_once()
    {
        // The writer is built under HOME so it writes into _folder. The poller is given _folder
        // directly and only returns ids passed to Track.
        var writer = WithHome(() => new B.BridgeCommandResultWriter(Logger()));
        writer.Write("req-1", "sent", Fingerprint);
        var poller = new PendingBridgeCommandResultPoller(_folder);
        poller.Track("req-1");

        // Take consumes the result. The first call yields it, the second yields nothing, and the
        // file is gone afterwards.
        var first = poller.Take(Fingerprint, DateTimeOffset.UtcNow);
        var second = poller.Take(Fingerprint, DateTimeOffset.UtcNow);

        Assert.Equal(new BridgeCommandResult("req-1", "sent"), Assert.Single(first));
        Assert.Empty(second);
        Assert.False(File.Exists(Path.Combine(_folder, "bridge-command-result-req-1.json")));
    }

    /// <summary>
    /// Four cases for a file named for req-2. The first is for another save, and only that file is
    /// kept, presumably because it belongs to a different save. The other three are a version-2
    /// body, a body naming req-9 and unparsable text; all of them are consumed and deleted without
    /// producing a result.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":1,\"requestId\":\"req-2\",\"status\":\"sent\",\"saveFingerprint\":\"OTHER\"}", true)]
    [InlineData("{\"version\":2,\"requestId\":\"req-2\",\"status\":\"sent\",\"saveFingerprint\":\"ACTIVE\"}", false)]
    [InlineData("{\"version\":1,\"requestId\":\"req-9\",\"status\":\"sent\",\"saveFingerprint\":\"ACTIVE\"}", false)]
    [InlineData("not json", false)]
    public void Result_not_for_the_active_save_is_not_taken(string json, bool kept)
    {
        var path = Path.Combine(_folder, "bridge-command-result-req-2.json");
        // The OTHER and ACTIVE markers in the inline data are replaced with the real fingerprints
        // here. This keeps the 67-character values out of the attribute.
        File.WriteAllText(path, json.Replace("OTHER", OtherFingerprint).Replace("ACTIVE", Fingerprint));

        // Only ids in the known set are considered, and the active fingerprint is what a result
        // must carry to be returned.
        var results = BridgeCommandResultReader.TakeKnown(_folder, new HashSet<string> { "req-2" }, Fingerprint);

        Assert.Empty(results);
        Assert.Equal(kept, File.Exists(path));
    }

    // ── commands the tile writes and the bridge accepts ─────────────────────

    [Fact]
    public void Sync_now_written_by_the_tile_is_accepted_by_the_bridge()
    {
        var reader = WithHome(() => new B.BridgeCommandReader(Logger()));
        var sync = new SaveCompleteSyncCoordinator(
            new BridgeCommandFileWriter(Path.Combine(_folder, "bridge-command.json")),
            () => DateTimeOffset.UtcNow,
            TimeSpan.FromSeconds(2));
        // A manual request is made and flushed at once. TryFlush succeeds without waiting for the
        // two-second span the coordinator was given, and it is what writes bridge-command.json.
        Assert.True(sync.TryRequestManual(Fingerprint, out var requestId));
        Assert.True(sync.TryFlush(Fingerprint, out _));

        // The bridge reads the file the tile wrote and gets back the manual request's id and the
        // active fingerprint.
        var command = reader.TakeCommand();

        Assert.NotNull(command);
        Assert.Equal("syncNow", command!.Command);
        Assert.Equal(requestId, command.RequestId);
        Assert.Equal(Fingerprint, command.SaveFingerprint);
    }

    [Fact]
    public void Save_mix_written_by_the_tile_is_accepted_by_the_bridge()
    {
        var reader = WithHome(() => new B.BridgeCommandReader(Logger()));
        var commandWriter = new BridgeCommandFileWriter(Path.Combine(_folder, "bridge-command.json"));
        var mix = new LocalMix
        {
            Name = "Green Wake",
            ProductId = "green-wake",
            GameName = "Green Wake",
            Base = "ogkush",
            Ingredients = ["cuke", "banana"],
            Steps =
            [
                new LocalMixStep { IngredientId = "cuke", OutputProductId = "mix-1", OutputEffects = ["Energizing"], EffectsAvailable = true },
                new LocalMixStep { IngredientId = "banana", OutputProductId = "green-wake", OutputEffects = ["Energizing", "Gingeritis"], EffectsAvailable = true },
            ],
        };
        // The coordinator writes through commandWriter.TryWrite. The delegate returning the fixed
        // 32-character string supplies the request id asserted on the command below.
        var actions = new PhoneRecipeActionCoordinator(new PhoneRecipeActionEnvironment(
            _ => null, _ => mix, _ => true, () => Fingerprint, () => false,
            commandWriter.TryWrite, () => "0123456789abcdef0123456789abcdef", () => DateTimeOffset.UtcNow));
        actions.SetSaveGeneration(Fingerprint);

        var outcome = actions.SendSaved("recipe-1", Fingerprint);
        // Sending only writes the command file; nothing has acknowledged it yet, so delivery stays
        // Pending.
        Assert.Equal(RecipePhoneDeliveryState.Pending, outcome!.Delivery);

        // The command file carries saveMix, so the bridge finds no unlink request in it.
        Assert.False(reader.TakeUnlink());
        var command = reader.TakeCommand();
        Assert.NotNull(command);
        Assert.Equal("saveMix", command!.Command);
        Assert.Equal("0123456789abcdef0123456789abcdef", command.RequestId);
        Assert.Equal("green-wake", command.Mix!.ProductId);
        // The mix's Ingredients arrive as IngredientIds in the same order, and the second step
        // keeps its product id and both effects.
        Assert.Equal(new[] { "cuke", "banana" }, command.Mix.IngredientIds);
        Assert.Equal("green-wake", command.Mix.Steps![1].OutputProductId);
        Assert.Equal(new[] { "Energizing", "Gingeritis" }, command.Mix.Steps[1].OutputEffects);
    }

    [Fact]
    public void Saved_recipes_are_kept_when_the_file_is_locked_during_a_save()
    {
        var path = Path.Combine(_folder, "saved-recipes.json");
        var store = new LocalSavedRecipeStore(path);
        LocalMix Mix(string ingredient) => new()
        {
            Name = ingredient, Base = "ogkush", Ingredients = [ingredient],
            Steps = [new LocalMixStep { IngredientId = ingredient, OutputProductId = "mix-" + ingredient }],
        };
        // The first two saves succeed normally and give the baseline of 2 stored recipes.
        Assert.True(store.Save(Mix("cuke")).Accepted);
        Assert.True(store.Save(Mix("banana")).Accepted);

        // FileShare.None keeps the store from opening the file, so the third save reports it was
        // not accepted.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(store.Save(Mix("donut")).Accepted);

        // After the lock is released the two earlier recipes are still readable, so the failed
        // save neither truncated the file nor left a partial write.
        Assert.Equal(2, store.Read().Count);
    }

    // ── advisor dispatches: inbox, unread badge, notifications ──────────────

    private sealed class RecordingSink : IAdvisorDispatchNotificationSink
    {
        /// <summary>
        /// Records every notification text and always reports success, so the tests can count what
        /// was shown.
        /// </summary>
        public List<string> Shown { get; } = [];
        public bool TryShow(string text) { Shown.Add(text); return true; }
    }

    private string CachePath => Path.Combine(_folder, "advisor-dispatches-cache.json");
    private string UiPath => Path.Combine(_folder, "advisor-dispatches-ui.json");

    /// <summary>
    /// Writes a version-2 cache with dispatches d-1 and d-2 from persona "chemist". Both share the
    /// createdAt stamp in round-trip "O" format, and the fingerprint decides which save the cache
    /// claims.
    /// </summary>
    private void WriteCache(string fingerprint, DateTimeOffset createdAt)
    {
        var stamp = createdAt.ToString("O");
        var dispatches = new[] { "d-1", "d-2" }.Select(id => new
        {
            id, createdAt = stamp, headline = "Headline " + id, body = "Body " + id,
            personaId = "chemist", voiceVersion = "v1", triggerId = "t-" + id,
        });
        File.WriteAllText(CachePath, JsonSerializer.Serialize(new
        {
            version = 2, saveFingerprint = fingerprint, scopeGeneration = "scope-1",
            revision = "r-1", capturedAt = stamp, dispatches,
        }));
    }

    /// <summary>
    /// Each call builds a new host over the same cache and UI-state files. A second call therefore
    /// behaves like the tile after a restart, with read marks loaded from UiPath.
    /// </summary>
    private (AdvisorDispatchesHostCoordinator Host, RecordingSink Sink) Host()
    {
        var sink = new RecordingSink();
        var reader = new AdvisorDispatchesReader(CachePath);
        var host = new AdvisorDispatchesHostCoordinator(
            (now, save) => reader.Read(now, save),
            new AdvisorDispatchesUiState(UiPath),
            new AdvisorDispatchesNotificationCoordinator(sink));
        // The host is scoped to the active save, so a cache for OtherFingerprint does not match.
        host.ObserveSaveScope(Fingerprint);
        return (host, sink);
    }

    /// <summary>
    /// Rebuilds the view state the Advisor projector takes from the host view's cache, UI state,
    /// unread count and storage flag.
    /// </summary>
    private static AdvisorDispatchesViewState View(AdvisorDispatchesHostView view) =>
        new(view.Cache.State, view.Cache.Messages, view.UiState, view.UnreadCount, view.Cache.StatusText, view.StorageAvailable);

    [Fact]
    public void Dispatches_count_unread_notify_once_and_stay_read_after_a_restart()
    {
        WriteCache(Fingerprint, DateTimeOffset.UtcNow.AddMinutes(-5));
        var (host, sink) = Host();

        // Two polls show each dispatch once. The second poll neither adds notifications nor
        // changes the count of 2.
        var polled = host.Poll(DateTimeOffset.UtcNow);
        host.Poll(DateTimeOffset.UtcNow);
        Assert.Equal(2, polled.UnreadCount);
        // The persona id "chemist" is shown as "Shady Chemist", placed before each headline.
        Assert.Equal(new[] { "Shady Chemist: Headline d-1", "Shady Chemist: Headline d-2" }, sink.Shown);
        var screen = PhoneScreenProjectors.Advisor(View(polled), AdvisorDeliveryCapability.TileInboxOnly);
        Assert.Equal(PhoneUiLoadState.Ready, screen.State);
        Assert.Equal(2, screen.Dispatches.Count);

        // Opening the inbox marks both dispatches read at once.
        Assert.Equal(0, host.OpenInbox(DateTimeOffset.UtcNow).UnreadCount);

        // The restarted host keeps both messages but finds them already read in the UI-state file,
        // so it reports 0 unread and notifies nothing.
        var (restarted, restartedSink) = Host();
        var afterRestart = restarted.Poll(DateTimeOffset.UtcNow);
        Assert.Equal(0, afterRestart.UnreadCount);
        Assert.Equal(2, afterRestart.Cache.Messages.Count);
        Assert.Empty(restartedSink.Shown);
    }

    /// <summary>
    /// A cache for another save reads as Malformed. A cache stamped 8 days ago (-8*24*60 = -11520
    /// minutes) reads as Expired. Either way nothing is listed, counted or notified.
    /// </summary>
    [Theory]
    [InlineData(false, -5, AdvisorDispatchesReadState.Malformed)]
    [InlineData(true, -8 * 24 * 60, AdvisorDispatchesReadState.Expired)]
    public void Dispatches_for_another_save_or_expired_show_nothing_unread(bool activeSave, int ageMinutes, AdvisorDispatchesReadState state)
    {
        WriteCache(activeSave ? Fingerprint : OtherFingerprint, DateTimeOffset.UtcNow.AddMinutes(ageMinutes));
        var (host, sink) = Host();

        var view = host.Poll(DateTimeOffset.UtcNow);

        Assert.Equal(state, view.Cache.State);
        Assert.Empty(view.Cache.Messages);
        Assert.Equal(0, view.UnreadCount);
        Assert.Empty(sink.Shown);
    }

    // ── live mixes and live overlay of a running game ───────────────────────

    [Fact]
    public void Mix_the_game_reports_is_written_live_and_read_for_the_active_save()
    {
        // A ProductManager component is installed as the singleton and cleared in finally, so no
        // later test sees this one.
        var manager = new UnityEngine.GameObject("ProductManager").AddComponent<ProductManager>();
        ProductManager.Instance = manager;
        try
        {
            // Each product is discovered on the manager with its effects as properties. It then
            // serves as a mix base or output below.
            ProductDefinition Product(string id, string name, params string[] effects)
            {
                var product = new ProductDefinition { ID = id, Name = name };
                foreach (var effect in effects) product.Properties.Add(effect);
                manager.DiscoverProduct(product);
                return product;
            }
            var ogKush = Product("ogkush", "OG Kush");
            manager.AddMixRecipe(new MixRecipe(ogKush, new ItemDefinition { ID = "cuke", Name = "Cuke" }, Product("green-wake", "Green Wake", "Energizing")));
            // The source's callback captures the writer variable rather than its value. Changes
            // the source reports after the next line reach the writer, even though the writer did
            // not exist when the source was built.
            LiveMixesWriter? writer = null;
            using var source = new S1ApiLiveMixSource(() => writer?.NotifyDirty());
            writer = new LiveMixesWriter(source, _folder);
            // The explicit NotifyDirty makes the first Tick write.
            writer.NotifyDirty();
            Assert.Equal(LiveMixesWriteResult.Written, writer.Tick(Fingerprint));

            // No NotifyDirty is called before this Tick, so the Written result shows the source's
            // own callback marked the writer dirty when the recipe was added.
            manager.AddMixRecipe(new MixRecipe(ogKush, new ItemDefinition { ID = "banana", Name = "Banana" }, Product("gold-rush", "Gold Rush", "Gingeritis")));
            Assert.Equal(LiveMixesWriteResult.Written, writer.Tick(Fingerprint));

            var mixes = LocalMixesService.Read(Fingerprint, _folder);
            // Order() makes the check independent of the order the mixes were written in. A read
            // for another save returns none.
            Assert.Equal(new[] { "gold-rush", "green-wake" }, mixes.Select(mix => mix.ProductId).Order());
            Assert.Equal(new[] { "cuke" }, mixes.Single(mix => mix.ProductId == "green-wake").Ingredients);
            Assert.Empty(LocalMixesService.Read(OtherFingerprint, _folder));
        }
        finally
        {
            ProductManager.Instance = null;
        }
    }

    [Fact]
    public void Live_mix_detach_retries_an_older_manager_even_when_the_current_one_throws()
    {
        var failing = new HashSet<object>();
        var attached = new Dictionary<object, int>();
        // Each manager's counter goes up on attach. Because the coordinator is given the same pair
        // twice, an armed manager counts 2.
        void Combine(object manager, Action handler) => attached[manager] = attached.GetValueOrDefault(manager) + 1;
        void Remove(object manager, Action handler)
        {
            // Detaching throws for any manager in failing and otherwise decrements its count.
            if (failing.Contains(manager)) throw new InvalidOperationException("busy");
            attached[manager]--;
        }
        using var coordinator = new LiveMixSubscriptionCoordinator<object>(Combine, Remove, Combine, Remove, () => { });
        object older = new(), current = new();

        coordinator.Arm(older);
        failing.Add(older);
        // Older's detach throws, so it is still attached when current is armed.
        Assert.Throws<InvalidOperationException>(coordinator.Reset);
        coordinator.Arm(current);
        failing.Clear();
        failing.Add(current);
        // This time current throws. Older is detached anyway, since its failed detach is retried
        // and not blocked by the failure on the current manager: older ends at 0 and current stays
        // at 2.
        Assert.Throws<InvalidOperationException>(coordinator.Reset);

        Assert.Equal(0, attached[older]);
        Assert.Equal(2, attached[current]);
        // Cleared before the using disposes the coordinator, so any detach done then does not
        // throw.
        failing.Clear();
    }

    /// <summary>
    /// Fixed facts whose values (Hoodlum, tier 2, 12 days, "barn") are what the overlay tests look
    /// for after the bridge reads them.
    /// </summary>
    private sealed class FixedFactSource : ILiveFactSource
    {
        public LiveRankReading ReadRank() => new("Hoodlum", 2, 150, 900);
        public LiveMoneyReading ReadMoney() => new(120.5, 3000, 4500);
        public LivePropertiesReading ReadProperties() => new(["barn"], []);
        public int ReadElapsedDays() => 12;
    }

    private string OverlayPath => Path.Combine(_folder, "live-context-overlay.json");

    private void WriteOverlay(DateTimeOffset observedAt)
    {
        var observer = new LiveFactObserver(new FixedFactSource());
        // Load completion is signalled before any tick, which the writer's observer receives
        // first.
        observer.NotifyLoadComplete();
        var writer = new LiveOverlayWriter(observer, () => "session-1", () => Fingerprint, "0.4.0", "2.0.0", OverlayPath);
        writer.Tick(observedAt);
        // The second tick is one CoalesceWindow later, so any write being held for coalescing is
        // due by then.
        writer.Tick(observedAt + LiveOverlayWriter.CoalesceWindow);
    }

    /// <summary>
    /// Writing under the invariant culture and under th-TH must give the same accepted file. th-TH
    /// defaults to the Thai Buddhist calendar, where years shift by 543, so culture-dependent
    /// formatting would change the overlay.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("th-TH")]
    public void Live_overlay_is_accepted_by_the_bridge_and_its_rank_merged(string userCulture)
    {
        var now = DateTimeOffset.UtcNow;
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(userCulture);
        try { WriteOverlay(now); }
        finally { CultureInfo.CurrentCulture = previousCulture; }
        var reader = new B.LiveOverlayReader(() => Fingerprint, () => "session-1", OverlayPath);

        // Read 3 seconds after the write with the same fingerprint and session, and marked dirty
        // so the reader looks at the file.
        var read = reader.ReadIfDue(now + TimeSpan.FromSeconds(3), dirty: true);

        Assert.Equal(B.LiveOverlayReadStatus.Accepted, read.Status);
        Assert.True(reader.TryGetCurrent(now + TimeSpan.FromSeconds(3), out var document));
        Assert.Equal("Hoodlum", document!.Facts.Rank!.RankName);
        Assert.Equal(12, document.Facts.ElapsedDays!.Value);
        Assert.Equal(new[] { "barn" }, document.Facts.Properties!.Codes);
        var parsed = new B.ParsedSnapshot
        {
            Snapshot = new BC.BridgeSnapshot { Rank = new BC.BridgeRankSnapshot { Rank = "StreetRat", Tier = 1, Xp = 0, TotalXp = 0 } },
        };
        // The merger replaces the bridge snapshot's StreetRat tier 1 with the overlay's Hoodlum
        // tier 2.
        new B.LiveFactMerger(new B.LiveFactBaseline()).Merge(parsed, document);
        Assert.Equal("Hoodlum", parsed.Snapshot.Rank!.Rank);
        Assert.Equal(2, parsed.Snapshot.Rank.Tier);
    }

    /// <summary>
    /// Same session but read 200 seconds later counts as stale. Another session read after only 3
    /// seconds is refused for not matching. Both end Rejected.
    /// </summary>
    [Theory]
    [InlineData("session-1", 200)]
    [InlineData("session-2", 3)]
    public void Live_overlay_stale_or_of_another_session_is_refused(string bridgeSession, int readAfterSeconds)
    {
        var now = DateTimeOffset.UtcNow;
        WriteOverlay(now);
        var reader = new B.LiveOverlayReader(() => Fingerprint, () => bridgeSession, OverlayPath);

        var read = reader.ReadIfDue(now + TimeSpan.FromSeconds(readAfterSeconds), dirty: true);

        Assert.Equal(B.LiveOverlayReadStatus.Rejected, read.Status);
    }
}
