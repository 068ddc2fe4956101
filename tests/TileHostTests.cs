/*
 * Tests the tile's phone UI host. It covers choosing the sideload page or the S1API fallback from
 * the add-on probe, and sending each route's view model to one render sink method. It also covers
 * the catalog, home and community projections and the page-readiness timeout. The sideload round
 * trip goes from SideloadBridge.Call through the registered handlers into PhoneUiStateCoordinator
 * and the action queue. PhoneUiHostRuntime keeps its decision in static state, so each test that
 * initializes it resets it in finally with an empty binding, returning it to S1Api.
 */
using System.Reflection;
using System.Text.Json;
using DraveVan.PhoneTile;
using Sideload.Bridge;
using Xunit;

namespace DraveVan.Tests;

[Collection("UserProfileHome")]
public sealed class TileHostTests
{
    /// <summary>
    /// The save generation used for every projection, the action queue and the sideload handlers.
    /// </summary>
    private const string Save = "v2-tile-host-save";
    /// <summary>
    /// The mod's own assembly, which carries the page. typeof(object).Assembly is used elsewhere as
    /// an assembly without it.
    /// </summary>
    private static readonly Assembly Tile = typeof(PhoneTileMod).Assembly;
    private static readonly IReadOnlyDictionary<string, EconomicsResult> NoEconomics =
        new Dictionary<string, EconomicsResult>();

    /// <summary>
    /// ProductId and the second ingredient are the lower-cased name. Only the second step carries
    /// effects, and EffectsAvailable is set on it.
    /// </summary>
    private static LocalMix Mix(string name, string baseId, params string[] effects) => new()
    {
        Name = name,
        GameName = name,
        ProductId = name.ToLowerInvariant(),
        Base = baseId,
        Ingredients = ["cuke", name.ToLowerInvariant()],
        Steps =
        [
            new LocalMixStep { IngredientId = "cuke", OutputProductId = "a" },
            new LocalMixStep
            {
                IngredientId = name.ToLowerInvariant(), OutputProductId = "b", EffectsAvailable = true,
                OutputEffects = [.. effects],
            },
        ],
    };

    /// <summary>
    /// Listed out of name order so sorting is visible. Two use the og_kush base and one uses meth.
    /// Only Alpha and Zeta have Calming.
    /// </summary>
    private static readonly LocalMix[] Mixes =
    [
        Mix("Zeta", "og_kush", "Calming"),
        Mix("Alpha", "meth", "Calming", "Euphoric"),
        Mix("Mid", "og_kush", "Foggy"),
    ];

    /// <summary>
    /// The trailing 3 in HomeProjectionInput surfaces as the home model's AdvisorUnreadCount,
    /// expected below as "home:3". The advisor screen's 3, pairing code ABC123 and layouts segment
    /// "mine" are likewise the values the render tests expect.
    /// </summary>
    private static PhoneAppViewModel InitialState()
    {
        var catalog = RecipeCatalogQuery.Default;
        return new PhoneAppViewModel(
            PhoneUiRoute.Home, null!, null, Save, 0,
            PhoneScreenProjectors.Home(new HomeProjectionInput(
                null!, ManualSyncViewState.Idle, new LiveContextSnapshot(null, null, null, null), 0, 0, 0, 0, 3)),
            new CommunityScreenController().Current,
            PhoneScreenProjectors.Discovered(Mixes, NoEconomics, catalog, Save),
            PhoneScreenProjectors.Saved([], NoEconomics, catalog, Save),
            PhoneScreenProjectors.Phone(new PhoneRecipeAvailabilityRead { State = PhoneRecipeAvailabilityState.Empty }, catalog, Save),
            new AdvisorScreenViewModel(PhoneUiLoadState.Ready, null, [], 3, AdvisorDeliveryCapability.TileInboxOnly),
            null!,
            new PairingScreenViewModel(PhoneUiLoadState.Idle, null, "ABC123", null, true),
            new LayoutsScreenViewModel("mine", [], [], "idle", [], null!, null!, null!, null!));
    }

    /// <summary>
    /// Binds against the real SideloadBridge assembly, giving a complete probe. The failure cases
    /// derive from it with `with` expressions.
    /// </summary>
    private static PhoneUiSideloadBinding Ready()
        => PhoneUiSideloadBridge.TryBind([typeof(SideloadBridge).Assembly]);

    // ---- host decision ----

    [Fact]
    public void HostRuntime_PicksSideloadWhenTheAddOnIsCompleteAndThePageIsEmbedded()
    {
        try
        {
            // A safe-mode path that does not exist leaves no override, so the complete binding
            // decides.
            var decision = PhoneUiHostRuntime.Initialize(Tile, "/nonexistent/phone-ui-host.txt", Ready());

            Assert.Equal(new PhoneUiHostDecision(PhoneUiHost.Sideload, PhoneUiHostReason.SideloadReady), decision);
            Assert.Same(decision, PhoneUiHostRuntime.Decision);
            Assert.NotNull(PhoneUiHostRuntime.SideloadBinding);
            Assert.Same(typeof(SideloadBridge).Assembly, PhoneUiHostRuntime.ObservedSideloadAssembly);
        }
        finally
        {
            // Resetting with an empty binding puts the static runtime back on S1Api with no
            // binding, as the lines after finally confirm.
            PhoneUiHostRuntime.Initialize(Tile, "", PhoneUiSideloadBridge.TryBind([]));
        }
        Assert.Equal(PhoneUiHost.S1Api, PhoneUiHostRuntime.Decision.Host);
        Assert.Null(PhoneUiHostRuntime.SideloadBinding);
    }

    /// <summary>
    /// Maps each way of breaking the setup to the PhoneUiHostReason name expected.
    /// </summary>
    public static TheoryData<string, string> FailedProofs => new()
    {
        { "safe-mode", "SafeMode" },
        { "missing", "SideloadMissing" },
        { "version-garbage", "VersionInvalid" },
        { "version-old", "VersionTooOld" },
        { "abi", "AbiUnsupported" },
        { "no-image-hook", "BridgeIncomplete" },
        { "no-page", "ResourcesInvalid" },
    };

    [Theory]
    [MemberData(nameof(FailedProofs))]
    public void HostRuntime_FallsBackToS1ApiWithTheFirstFailedProof(string broken, string expected)
    {
        var ready = Ready();
        var safeMode = Path.Combine(Path.GetTempPath(), "dv-tile-host-" + Guid.NewGuid().ToString("N") + ".txt");
        // The S1API choice is padded with spaces and a newline and is still honoured, giving
        // SafeMode before any probe is checked.
        if (broken == "safe-mode") File.WriteAllText(safeMode, " S1API \n");
        var binding = broken switch
        {
            "missing" => PhoneUiSideloadBridge.TryBind([typeof(object).Assembly]),
            "version-garbage" => ready with { Probe = ready.Probe with { Version = "one" } },
            "version-old" => ready with { Probe = ready.Probe with { Version = "0.9.5" } },
            // The later proofs stay broken too, so only evaluation order picks the reason.
            "abi" => ready with { Probe = ready.Probe with { BridgeAbi = 2, HasRuntimeImagePublication = false } },
            "no-image-hook" => ready with { Probe = ready.Probe with { HasRuntimeImagePublication = false } },
            _ => ready,
        };
        try
        {
            // Only the no-page case swaps in an assembly that lacks the embedded page.
            var decision = PhoneUiHostRuntime.Initialize(
                broken == "no-page" ? typeof(object).Assembly : Tile, safeMode, binding);

            // The reason expected for each case is looked up by its enum name.
            Assert.Equal(new PhoneUiHostDecision(PhoneUiHost.S1Api, Enum.Parse<PhoneUiHostReason>(expected)), decision);
            Assert.Null(PhoneUiHostRuntime.SideloadBinding);
        }
        finally
        {
            File.Delete(safeMode);
            PhoneUiHostRuntime.Initialize(Tile, "", PhoneUiSideloadBridge.TryBind([]));
        }
    }

    // ---- render dispatch ----

    private sealed class RecordingSink : IPhoneUiRenderSink
    {
        /// <summary>
        /// Each Show method records one short string built from a field of its model, so one
        /// comparison covers both which method was called and with what.
        /// </summary>
        public List<string> Calls { get; } = [];
        public void ShowHome(HomeScreenViewModel model) => Calls.Add("home:" + model.AdvisorUnreadCount);
        public void ShowCommunity(CommunityScreenViewModel model) => Calls.Add("community:" + model.State);
        public void ShowCatalog(PhoneUiRoute route, RecipeCatalogViewModel model) =>
            Calls.Add($"catalog:{route}:{model.Source}:{model.Recipes.Count}");
        public void ShowAdvisor(AdvisorScreenViewModel model) => Calls.Add("advisor:" + model.UnreadCount);
        public void ShowRecipe(RecipeDetailViewModel model) => Calls.Add("recipe:" + model.Summary.Name);
        public void ShowPairing(PairingScreenViewModel model) => Calls.Add("pairing:" + model.PairingCode);
        public void ShowLayouts(LayoutsScreenViewModel model) => Calls.Add("layouts:" + model.Segment);
    }

    [Theory]
    [InlineData("Home", "home:3")]
    [InlineData("Community", "community:Idle")]
    [InlineData("DiscoveredMixes", "catalog:DiscoveredMixes:Discovered:3")]
    [InlineData("PhoneRecipes", "catalog:PhoneRecipes:Phone:0")]
    [InlineData("AdvisorDispatches", "advisor:3")]
    [InlineData("Pairing", "pairing:ABC123")]
    [InlineData("Layouts", "layouts:mine")]
    public void Renderer_DrawsTheProjectedRouteOnItsSinkMethodOnce(string route, string expected)
    {
        var state = new PhoneUiStateCoordinator(InitialState());
        var sink = new RecordingSink();
        var session = new PhoneUiRenderSession(sink);
        if (route != "Home") state.Navigate(Enum.Parse<PhoneUiRoute>(route));

        // Apply returns true only when the state differs from what it last drew, so the repeat
        // draws nothing and the sink sees a single call.
        Assert.True(session.Apply(state.Current));
        Assert.False(session.Apply(state.Current));

        Assert.Equal(new[] { expected }, sink.Calls);
    }

    [Fact]
    public void Renderer_DrawsAnOpenedRecipeAndReturnsToItsList()
    {
        var state = new PhoneUiStateCoordinator(InitialState());
        var sink = new RecordingSink();
        state.Navigate(PhoneUiRoute.DiscoveredMixes);
        // Alpha's id is taken from the projected list, so the open below uses an id the state
        // actually lists.
        var alpha = state.Current.Discovered.Recipes.Single(recipe => recipe.Name == "Alpha");

        // The list route given here is where ReturnFromRecipe goes back to, as the second recorded
        // call shows.
        Assert.True(state.TryOpenRecipe(alpha.Id, PhoneUiRoute.DiscoveredMixes));
        PhoneUiRenderer.Dispatch(state.Current, sink);
        state.ReturnFromRecipe();
        PhoneUiRenderer.Dispatch(state.Current, sink);

        Assert.Equal(new[] { "recipe:Alpha", "catalog:DiscoveredMixes:Discovered:3" }, sink.Calls);
    }

    // ---- catalog projection ----

    [Fact]
    public void DefaultQuery_KeepsEveryRecipeAndABaseFilterNarrows()
    {
        // The default query sorts by name, giving Alpha, Mid, Zeta. The Weed filter keeps only the
        // og_kush mixes and shows their base as "OG Kush".
        var all = PhoneScreenProjectors.Discovered(Mixes, NoEconomics, RecipeCatalogQuery.Default, Save);
        var weed = PhoneScreenProjectors.Discovered(Mixes, NoEconomics,
            new RecipeCatalogQuery(RecipeSortMode.Name, RecipeBaseFilter.Weed, []), Save);

        Assert.Equal(new[] { "Alpha", "Mid", "Zeta" }, all.Recipes.Select(recipe => recipe.Name));
        Assert.Equal(new[] { "Mid", "Zeta" }, weed.Recipes.Select(recipe => recipe.Name));
        Assert.Equal("OG Kush", weed.Recipes[0].BaseProduct);
    }

    [Fact]
    public void PhoneCatalog_WithNoPersistedRecipesIsUnavailableWithItsMessage()
    {
        // An Empty availability read projects to Unavailable with an error code, not to an empty
        // Ready list.
        var phone = PhoneScreenProjectors.Phone(
            new PhoneRecipeAvailabilityRead { State = PhoneRecipeAvailabilityState.Empty }, RecipeCatalogQuery.Default, Save);

        Assert.Equal(PhoneUiLoadState.Unavailable, phone.State);
        Assert.Equal("PHONE_RECIPES_UNAVAILABLE", phone.Error!.Code);
    }

    [Theory]
    [InlineData("Queued", "Loading")]
    [InlineData("Success", "Ready")]
    public void Home_WhilePairedShowsLoadingDuringASync(string sync, string expected)
    {
        // Queued sync projects Home to Loading and Success to Ready. While paired, pairing cannot
        // be opened, and the trailing action message is passed through as is.
        var home = PhoneScreenProjectors.Home(new HomeProjectionInput(
            new BridgeStatus { Status = "Paired", CanUnlink = true, SaveLine = "Save: Slot 1" },
            new ManualSyncViewState(Enum.Parse<ManualSyncState>(sync), "Sync", false),
            new LiveContextSnapshot(null, null, null, null), 0, 1, 0, 0, 0, "Unlinking..."));

        Assert.Equal(Enum.Parse<PhoneUiLoadState>(expected), home.State);
        Assert.False(home.CanOpenPairing);
        Assert.Equal("Unlinking...", home.ActionMessage);
    }

    [Fact]
    public void Home_WhileAPairingCodeIsShownOffersThePairingScreen()
    {
        // A pending status with a code offers pairing. CanUnlink stays false because the status
        // does not set it.
        var home = PhoneScreenProjectors.Home(new HomeProjectionInput(
            new BridgeStatus { Status = "Pairing pending", PairingCode = "ABC123" },
            ManualSyncViewState.Idle, new LiveContextSnapshot(null, null, null, null), 0, 0, 0, 0, 0));

        Assert.True(home.CanOpenPairing);
        Assert.False(home.CanUnlink);
    }

    // ---- community screen ----

    private static CommunityMix Community(string name, params string[] effects) => new()
    {
        Name = name, Author = "someone", Product = "og_kush", Ingredients = ["cuke"], Effects = [.. effects],
    };

    [Fact]
    public void CommunityScreen_LoadKeepsThePageQueryThroughSuccessAndFailure()
    {
        var screen = new CommunityScreenController();
        // The effect filter is given in lower case and comes back below as "Calming".
        screen.SetQuery(new RecipeCatalogQuery(RecipeSortMode.Name, RecipeBaseFilter.All, ["calming"]));

        var first = screen.BeginLoad();
        Assert.Equal(PhoneUiLoadState.Loading, screen.Current.State);
        // Three results are loaded, and the effect filter keeps B and A. ResultCount still reports
        // 3, so it counts before filtering, while the list is name-sorted to A, B.
        screen.CompleteSuccess(first, PhoneScreenProjectors.Community(
            [Community("B", "Calming"), Community("A", "Calming"), Community("C", "Foggy")]));

        Assert.Equal(PhoneUiLoadState.Ready, screen.Current.State);
        Assert.Equal(3, screen.Current.ResultCount);
        Assert.Equal(new[] { "A", "B" }, screen.Current.Recipes.Select(recipe => recipe.Name));
        Assert.Equal(new[] { "Calming" }, screen.Current.Query.Effects);

        var error = new PhoneUiError("COMMUNITY_UNAVAILABLE", "Community recipes are unavailable.", true);
        // A failed load keeps the page query, so the filter survives an error.
        screen.CompleteFailure(screen.BeginLoad(), error);

        Assert.Equal(PhoneUiLoadState.Failed, screen.Current.State);
        Assert.Equal(error, screen.Current.Error);
        Assert.Equal(new[] { "Calming" }, screen.Current.Query.Effects);
    }

    [Fact]
    public void CommunityScreen_IgnoresACompletionOfAnOlderLoad()
    {
        var screen = new CommunityScreenController();
        // Each BeginLoad returns a token, and only the latest one's completion is applied.
        var older = screen.BeginLoad();
        var latest = screen.BeginLoad();

        screen.CompleteSuccess(older, PhoneScreenProjectors.Community([Community("Old")]));
        Assert.Equal(PhoneUiLoadState.Loading, screen.Current.State);

        // The latest load completing with no recipes gives Empty rather than Ready.
        screen.CompleteSuccess(latest, []);
        Assert.Equal(PhoneUiLoadState.Empty, screen.Current.State);
    }

    // ---- page readiness ----

    [Fact]
    public void PageReadiness_TimesOutOnceTenSecondsAfterOpenUnlessThePageSaysReady()
    {
        var readiness = new PhoneUiPageReadiness();
        var opened = DateTimeOffset.UnixEpoch;
        // Before Begin there is nothing to time out, however late the check.
        Assert.False(readiness.TryTakeTimeout(opened.AddMinutes(5)));

        readiness.Begin(opened);
        Assert.False(readiness.TryTakeTimeout(opened.AddSeconds(9.9)));
        // Exactly ten seconds triggers the timeout, and it is reported only once, so the check at
        // twenty seconds is false.
        Assert.True(readiness.TryTakeTimeout(opened.AddSeconds(10)));
        Assert.False(readiness.TryTakeTimeout(opened.AddSeconds(20)));

        readiness.Begin(opened.AddMinutes(1));
        // Marking the page ready after a new Begin stops it from timing out later.
        readiness.MarkReady();
        Assert.False(readiness.TryTakeTimeout(opened.AddMinutes(2)));
    }

    // ---- sideload handlers round trip ----

    private sealed class SideloadHost
    {
        public readonly PhoneUiStateCoordinator State = new(InitialState());
        public readonly PhoneUiActionQueue Actions = new();
        public readonly PhoneUiSnapshotCache Cache = new();
        public readonly PhoneUiSideloadAdapter Adapter;
        /// <summary>
        /// Counts each time the handlers ask to publish; the tests use it to see which requests
        /// changed state.
        /// </summary>
        public int Publications;

        public SideloadHost()
        {
            // Actions queued through the handlers carry this save generation (see the
            // save-discovered test).
            Actions.SetSaveGeneration(Save);
            var handlers = new PhoneUiSideloadHandlers(new PhoneUiSideloadHandlerContext(
                () => Cache.Current, State, Actions, new PhoneUiPageReadiness(),
                () => Publications++,
                State.Navigate,
                State.TryOpenRecipe,
                State.ReturnFromRecipe,
                (source, query) =>
                {
                    State.SetCatalogQuery(source, query);
                    // What the mod's projection does on the next poll for the discovered list.
                    State.ApplyCompletion(Save, current => current with
                    {
                        Discovered = PhoneScreenProjectors.Discovered(Mixes, NoEconomics, current.Discovered.Query, Save),
                    });
                },
                () => { }, _ => { }, _ => { }));
            // Registering makes the adapter answer SideloadBridge calls for its AppId, and the
            // first Apply gives the page an initial state to read.
            Adapter = new PhoneUiSideloadAdapter(Ready(), handlers, new PhoneUiPageReadiness(), Cache, Tile);
            Adapter.Register();
            Adapter.Apply(State.Current);
        }

        public JsonElement Call(string name, string argument)
        {
            // The reply is always parsed as JSON, so a null reply would fail the test at the
            // parse.
            var reply = SideloadBridge.Call(PhoneUiSideloadAdapter.AppId, name, argument)!;
            // The mod applies every state to the adapter once per poll.
            Adapter.Apply(State.Current);
            return JsonDocument.Parse(reply).RootElement;
        }
    }

    [Fact]
    public void Sideload_NavigateAndCatalogQueryChangeTheStateThePageReads()
    {
        var host = new SideloadHost();
        var before = host.Call("state.get", "");
        Assert.Equal("home", before.GetProperty("data").GetProperty("route").GetString());
        // The app badge shows the advisor unread count of 3 from the initial state.
        Assert.Equal(3, SideloadBridge.Apps[PhoneUiSideloadAdapter.AppId].Badge);

        Assert.True(host.Call("navigate", "discovered").GetProperty("ok").GetBoolean());
        Assert.True(host.Call("catalog.query",
            """{"source":"discovered","sort":"name","effects":["calming"]}""").GetProperty("ok").GetBoolean());

        var after = host.Call("state.get", "");
        Assert.True(after.GetProperty("revision").GetInt64() > before.GetProperty("revision").GetInt64());
        var discovered = after.GetProperty("data").GetProperty("discovered");
        // The "calming" filter drops Mid, which is Foggy, leaving Alpha and Zeta in name order.
        Assert.Equal(new[] { "Alpha", "Zeta" }, discovered.GetProperty("recipes").EnumerateArray()
            .Select(recipe => recipe.GetProperty("name").GetString()));
        Assert.Equal("discoveredMixes", after.GetProperty("data").GetProperty("route").GetString());
        // Two publications, one for each accepted change; the state.get calls publish nothing.
        Assert.Equal(2, host.Publications);
    }

    [Fact]
    public void Sideload_ActionsReachTheQueueInTheFormTheModDrains()
    {
        var host = new SideloadHost();

        // Action names arrive as plain strings, and "save-discovered:" carries the recipe id after
        // the colon.
        Assert.True(host.Call("action", "manual-sync").GetProperty("ok").GetBoolean());
        Assert.True(host.Call("action", "save-discovered:recipe-1").GetProperty("ok").GetBoolean());

        Assert.True(host.Actions.TryDequeue(out var sync));
        Assert.Equal(new PhoneUiQueuedAction(PhoneUiActionKind.ManualSync, null, null), sync);
        Assert.True(host.Actions.TryDequeue(out var save));
        // The save action carries the save generation, while manual sync carries neither an id nor
        // a save.
        Assert.Equal(new PhoneUiQueuedAction(PhoneUiActionKind.SaveDiscovered, "recipe-1", Save), save);
    }

    /// <summary>
    /// An unknown sort, unparsable JSON, an unknown route and an unlisted recipe id are all refused
    /// the same way.
    /// </summary>
    [Theory]
    [InlineData("catalog.query", """{"source":"discovered","sort":"price"}""")]
    [InlineData("catalog.query", "{not json")]
    [InlineData("navigate", "settings")]
    [InlineData("recipe.open", "not-listed")]
    public void Sideload_RejectedRequestsLeaveTheStateAsItWas(string name, string argument)
    {
        var host = new SideloadHost();
        var revision = host.State.Current.Revision;

        var reply = host.Call(name, argument);

        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("INVALID_ARGUMENT", reply.GetProperty("error").GetProperty("code").GetString());
        Assert.False(reply.GetProperty("error").GetProperty("retryable").GetBoolean());
        // A refused request leaves the revision unchanged and publishes nothing.
        Assert.Equal(revision, host.State.Current.Revision);
        Assert.Equal(0, host.Publications);
    }

    [Fact]
    public void Sideload_ARepeatedActionStillQueuedIsRefusedAsRetryable()
    {
        var host = new SideloadHost();
        host.Call("action", "unlink");

        // The first unlink is still queued, so the repeat is refused as retryable and the queue
        // keeps a single entry.
        var reply = host.Call("action", "unlink");

        Assert.Equal("APPLICATION_ERROR", reply.GetProperty("error").GetProperty("code").GetString());
        Assert.True(reply.GetProperty("error").GetProperty("retryable").GetBoolean());
        Assert.Equal(1, host.Actions.Count);
    }

    [Fact]
    public void Sideload_AStateChangeInTheModEmitsStateChangedWithTheNewRevision()
    {
        var previousHome = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a fresh temporary folder, so the mod's files are written there while it
        // runs.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "dv-tile-host-" + Guid.NewGuid().ToString("N")));
        var mod = new PhoneTileMod();
        try
        {
            mod.OnInitializeMelon();
            // The app is marked as on screen, since state.changed is asserted only in that
            // situation.
            SideloadBridge.AppOnScreen = PhoneUiSideloadAdapter.AppId;
            mod.OnUpdate();
            // Events from start-up are drained so only the navigation's event is left to check.
            SideloadBridge.TakeEvents();

            SideloadBridge.Call(PhoneUiSideloadAdapter.AppId, "navigate", "discovered");
            mod.OnUpdate();

            // The one state.changed event carries the same revision that state.get now reports.
            var changed = Assert.Single(SideloadBridge.TakeEvents(), e => e.Name == "state.changed");
            var state = JsonDocument.Parse(SideloadBridge.Call(PhoneUiSideloadAdapter.AppId, "state.get", "")!).RootElement;
            Assert.Equal("discoveredMixes", state.GetProperty("data").GetProperty("route").GetString());
            Assert.Equal(state.GetProperty("revision").GetInt64(),
                JsonDocument.Parse(changed.Payload).RootElement.GetProperty("revision").GetInt64());
        }
        finally
        {
            // Cleanup undoes every change in turn: the mod, the on-screen app, the static host
            // decision and HOME.
            mod.OnDeinitializeMelon();
            SideloadBridge.AppOnScreen = null;
            PhoneUiHostRuntime.Initialize(Tile, "", PhoneUiSideloadBridge.TryBind([]));
            Environment.SetEnvironmentVariable("HOME", previousHome);
        }
    }
}
