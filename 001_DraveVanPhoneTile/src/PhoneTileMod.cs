/*
 * Acts as a MelonLoader mod that links the game to a local bridge process through JSON files in a
 * fixed folder under the user profile, and presents the results on an in-game phone page. Work is
 * split across two cadences. OnUpdate drives layout apply, recovery, sync and capture on every
 * frame. It then runs a slower poll, about once per PollSeconds, that re-reads the active save
 * fingerprint, flushes queued sync commands, reads bridge status, writes live overlay and mix
 * files, and drains queued UI actions. Every step feeds one shared PhoneUiStateCoordinator, which
 * is rendered either through the S1API app or through a sideload page. OnInitializeMelon must run
 * before OnUpdate, because it builds the layout runtime that every frame dereferences;
 * OnDeinitializeMelon unsubscribes and resets most fields to fresh defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using DraveVan.BridgeContracts.Pairing;
using DraveVan.BridgeMod;
using DraveVan.PhoneTile;
using DraveVan.PhoneTile.Layouts;
using DraveVan.PhoneTile.Layouts.Engine;
using MelonLoader;
using S1API.Leveling;
using S1API.Lifecycle;
using UnityEngine;

[assembly: MelonInfo(typeof(DraveVan.PhoneTile.PhoneTileMod), "DraveVan Phone Tile", DraveVan.PhoneTile.PhoneTileMod.TileBuildIdentity, "DraveVan")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace DraveVan.PhoneTile;
/// <summary>
///     Phone tile for the DraveVan bridge. Subscribes to S1API's
///     save-complete event and triggers a local meldanix-bridge sync immediately,
///     so the phone gets fresh data without anyone touching the save menu.
/// </summary>
public sealed class PhoneTileMod : MelonMod
{
    /// <summary>
    /// Build identity used in three places: the MelonInfo version, the handshake writer and the
    /// live overlay writer.
    /// </summary>
    internal const string TileBuildIdentity = "0.4.0";
    /// <summary>
    /// Interval in Unity seconds between slow polls. Layout ticking and result draining above the
    /// poll gate still run on every frame.
    /// </summary>
    private const float PollSeconds = 1f;

    /// <summary>
    /// Folder shared by the handshake, command, advisor cache and advisor UI files, and handed to
    /// the result poller. It is built by joining the user profile folder with fixed segments.
    /// </summary>
    private static readonly string CommandDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan");

    /// <summary>
    /// Built from the same segments as CommandDirectory rather than from that field, so both must
    /// be changed together to keep the status file beside the command files.
    /// </summary>
    private static readonly string StatusPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan",
        "bridge-status.json");

    /// <summary>
    /// Handshake file that TileChallengeHandshakeWriter keeps in step with the challenge read from
    /// the status file.
    /// </summary>
    private static readonly string HandshakePath = Path.Combine(
        CommandDirectory,
        "bridge-tile-handshake.json");

    /// <summary>
    /// One command file for every outgoing command. While it exists on disk, RequestUnlink and the
    /// recipe action environment treat a command as still pending.
    /// </summary>
    private static readonly string BridgeCommandPath = Path.Combine(
        CommandDirectory,
        "bridge-command.json");

    /// <summary>
    /// Static writer shared by unlink and recipe actions. The save-complete sync coordinator
    /// constructs its own writer for the same path.
    /// </summary>
    private static readonly BridgeCommandFileWriter CommandWriter = new(BridgeCommandPath);

    private static readonly string AdvisorDispatchCachePath = Path.Combine(
        CommandDirectory,
        "advisor-dispatches-cache.json");

    private static readonly string AdvisorDispatchUiPath = Path.Combine(
        CommandDirectory,
        "advisor-dispatches-ui.json");

    /// <summary>
    /// Unity time at which the next slow poll becomes due. It is compared inside
    /// _pairingQr.BeforePoll and advanced by PollSeconds after the gate passes.
    /// </summary>
    private float _nextPoll;
    /// <summary>
    /// Last logged recipe-scope string, kept so the scope message is only logged when it changes.
    /// </summary>
    private string _lastRecipeScopeDiagnostic;
    /// <summary>
    /// Set at startup and after every save-complete. The live-context scheduler consumes it, and it
    /// is cleared once a read actually happens.
    /// </summary>
    private bool _liveContextRefreshPending;
    private SaveCompleteSyncCoordinator _saveCompleteSync;
    private SaveCompleteLifecycleSubscription _saveCompleteSubscription;
    /// <summary>
    /// Request id returned by TryRequestManual. A flush result carrying the same id marks the
    /// manual sync as flushed and then clears this field.
    /// </summary>
    private string _manualSyncRequestId;
    /// <summary>
    /// Cached from the latest bridge status by IsPairingReady and passed to
    /// ManualSyncStateController.Request.
    /// </summary>
    private bool _manualSyncPairingReady;
    /// <summary>
    /// Field initialisers give usable defaults before OnInitializeMelon. That method and
    /// OnDeinitializeMelon replace both objects with the same 15 s and 10 s settings.
    /// </summary>
    private LiveContextRefreshScheduler _liveContextRefreshScheduler = new(TimeSpan.FromSeconds(15));
    private ManualSyncStateController _manualSyncState = new(TimeSpan.FromSeconds(10));
    private ManualSyncViewState _manualSyncViewState = ManualSyncViewState.Idle;
    private TileChallengeHandshakeWriter _challengeWriter;
    private BridgeStatusFileReader _statusReader;
    private PhoneActiveSaveScopeReader _activeSaveScopeReader;
    private AdvisorDispatchesReader _advisorDispatchesReader;
    private AdvisorDispatchesHostCoordinator _advisorDispatchesHost;
    private AdvisorDispatchesHostView _advisorDispatchesView;
    private PendingBridgeCommandResultPoller _resultPoller;
    /// <summary>
    /// Latest active save fingerprint. Several closures read this field at call time rather than
    /// capturing its value, so they always see the newest scope, or null when none is known.
    /// </summary>
    private string _activeSaveFingerprint;
    /// <summary>
    /// Zero means no community load is recorded. CompleteCommunityState starts one when a result
    /// arrives while this is zero, and it resets the field to zero afterwards.
    /// </summary>
    private long _communityRequestId;
    /// <summary>
    /// Starts on a stub engine so the constructor can call _layouts.Refresh through
    /// CreateInitialPhoneUiState. InitializeLayoutRuntime later replaces it with the live
    /// coordinator.
    /// </summary>
    private DraveVan.PhoneTile.Layouts.PhoneUiLayoutsCoordinator _layouts = new(new StubLayoutEngineAdapter());
    /// <summary>
    /// Key built from layout id and failure reason. It ensures a recovery_required warning is
    /// logged once per distinct pair instead of on every frame.
    /// </summary>
    private string _lastLoggedApplyRecovery;
    private DraveVan.PhoneTile.Layouts.LocalLayoutStore _layoutStore;
    private DraveVan.PhoneTile.Layouts.LayoutSyncManager _layoutSync;
    private DraveVan.PhoneTile.Layouts.LiveLayoutEngineAdapter _layoutEngine;
    private DraveVan.PhoneTile.Layouts.Engine.LayoutLoadReconciler _layoutLoadReconciler;
    private DraveVan.PhoneTile.Layouts.Engine.LayoutRecoveryDispatcher _layoutRecoveryDispatcher;
    private DraveVan.PhoneTile.Layouts.Engine.LayoutRuntimeDiagnostics _layoutDiagnostics;
    /// <summary>
    /// A fresh 32-hex-digit id for each mod instance ("N" format has no dashes). Recovery dispatch
    /// and transaction ports receive it through lambdas.
    /// </summary>
    private readonly string _layoutProcessSessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Integrity error from the last legacy journal scan. When set, it adds one to the home
    /// screen's legacy recovery count.
    /// </summary>
    private string _layoutLegacyIntegrityError;
    /// <summary>
    /// Property chosen as a legacy target. It is kept only while that property still has a pending
    /// legacy description, and it is cleared on every load-complete.
    /// </summary>
    private string _layoutLegacySelectedProperty;
    /// <summary>
    /// Pending legacy journal descriptions. They are refreshed by RefreshLegacyLayoutDescriptions
    /// and copied into the Layouts and Home screens by ProjectLayouts.
    /// </summary>
    private IReadOnlyList<DraveVan.PhoneTile.Layouts.Engine.LayoutLegacyDescription> _layoutLegacyPending = Array.Empty<DraveVan.PhoneTile.Layouts.Engine.LayoutLegacyDescription>();
    private DraveVan.PhoneTile.Layouts.Engine.LayoutApplyJournalStore _layoutJournalStore;
    private DraveVan.PhoneTile.Layouts.Engine.S1ApiLayoutGameRuntime _layoutRuntime;
    /// <summary>
    /// Counts load-complete events. Transaction ports read it through a lambda, so every port sees
    /// the current value rather than the value at creation time.
    /// </summary>
    private long _layoutLoadGeneration;
    /// <summary>
    /// Counts save-complete events. It is also passed to the capture coordinator so a capture can
    /// be matched to the save that follows it.
    /// </summary>
    private long _layoutSaveCompleteGeneration;
    private DraveVan.PhoneTile.Layouts.LayoutCaptureCoordinator _layoutCapture;
    private PhoneUiRenderLifecycle _phoneUiRenderLifecycle = new();
    private readonly PhoneUiActionQueue _phoneUiActions = new();
    private PhoneUiStateCoordinator _phoneUiState;
    private PhoneUiUpdatePump _phoneUiUpdatePump;
    private PhoneUiS1ApiAdapter _phoneUiAdapter;
    private DraveVanApp _phoneUiAdapterApp;
    private PhoneRecipeActionCoordinator _phoneRecipeActions;
    private PhoneUiSideloadAdapter _phoneUiSideloadAdapter;
    /// <summary>
    /// Default until OnInitializeMelon asks PhoneUiHostRuntime to choose a host.
    /// </summary>
    private PhoneUiHostDecision _phoneUiHostDecision = new(PhoneUiHost.S1Api, PhoneUiHostReason.SideloadMissing);
    /// <summary>
    /// Transient status text shown on the home screen. ProjectPhoneUiState drops it after its
    /// expiry or once a pairing code appears.
    /// </summary>
    private string _phoneUiActionMessage;
    private DateTimeOffset _phoneUiActionMessageExpiry;
    private BridgeStatus _phoneUiBridgeStatus;
    private readonly PhoneUiSnapshotCache _phoneUiSnapshotCache = new();
    private readonly PhoneUiPageReadiness _phoneUiReadiness = new();
    private readonly PhoneUiVisibilityTransition _phoneUiVisibility = new();
    /// <summary>
    /// The three delegates below are created once, so the same instances are handed to the pump and
    /// to the QR projection on every frame.
    /// </summary>
    private readonly Action<long> _applyPhoneUiRevision;
    private readonly Action<PairingScreenViewModel> _observePairingQr;
    private readonly Action _drainPhoneUi;
    /// <summary>
    /// Starts as an all-null snapshot until the first scheduled S1ApiLiveContextReader read.
    /// </summary>
    private LiveContextSnapshot _phoneUiLiveContext = EmptyLiveContext();
    private LiveFactObserver _liveFactObserver;
    private LiveOverlayWriter _liveOverlayWriter;
    private ScreenActivityWriter _screenActivityWriter;
    private PhoneRecipesRefreshCoordinator _phoneRecipesRefresh;
    private SaveCompleteLifecycleSubscription _loadCompleteSubscription;
    private SaveCompleteLifecycleSubscription _rankUpSubscription;
    private string _lastRuntimeSession;
    private S1ApiLiveMixSource _liveMixSource;
    private LiveMixesWriter _liveMixesWriter;
    private LiveMixDiagnosticLogGate _liveMixDiagnosticLog = new(TimeSpan.FromSeconds(30));
    /// <summary>
    /// Time of the last live-mix write failure log. ObserveLiveMixWrite uses it to throttle that
    /// log to one entry per 30 seconds.
    /// </summary>
    private DateTimeOffset _lastLiveMixWriteFailureLog;
    private bool _hasLiveMixWriteFailureLog;
    private PhoneUiDiscoveredSignatureTracker _phoneUiDiscoveredSignature = new();
    private List<LocalMix> _phoneUiDiscovered = [];
    private List<LocalSavedRecipe> _phoneUiSaved = [];
    private PhoneRecipeAvailabilityRead _phoneUiPhone = EmptyPhoneRecipes();
    /// <summary>
    /// Created in the constructor and disposed in OnDeinitializeMelon. It is never rebuilt there,
    /// so it serves a single mod lifetime.
    /// </summary>
    private readonly PhonePairingQrProjection _pairingQr;
    private CommunityScreenController _communityScreen = new();
    private readonly DraveVan.BridgeContracts.Pairing.PairingQrTexture _pairingQrTexture = new();
    private PhoneRecipeAvailabilityReader _phoneUiRecipeReader = new(PhoneRecipeAvailabilityReader.DefaultPath);
    private PhoneUiCatalogRefreshCache _phoneUiCatalogRefresh = new();

    /// <summary>
    /// Wires the delegates and the QR projection, and builds a first UI state so that the pump and
    /// state coordinator exist before OnInitializeMelon runs.
    /// </summary>
    public PhoneTileMod()
    {
        _applyPhoneUiRevision = ApplyPhoneUiRevision;
        _observePairingQr = model => DraveVanApp.Instance?.ObservePairingQr(model);
        _drainPhoneUi = DrainPhoneUiUpdate;
        // The encoder callback loads a raster into the shared QR texture and returns that
        // texture's PNG bytes. The second callback clears the texture by setting null.
        _pairingQr = new PhonePairingQrProjection(
            raster =>
            {
                _pairingQrTexture.Set(raster);
                return _pairingQrTexture.PngBytes;
            },
            () => _pairingQrTexture.Set(null));
        // At this point _layouts is still the stub coordinator, so the initial Layouts screen
        // reflects the stub engine.
        _phoneUiState = CreateInitialPhoneUiState();
        _phoneUiUpdatePump = new PhoneUiUpdatePump(_phoneUiState);
    }

    /// <summary>
    /// Builds the layout pipeline in dependency order: store, sync manager, game runtime, identity
    /// session (which creates the journal store through BindObservedLayoutJournals), dispatcher,
    /// engine, reconciler, coordinator and capture. Later lambdas dereference _layoutJournalStore,
    /// so the identity session must be initialised before any of them is invoked.
    /// </summary>
    private void InitializeLayoutRuntime()
    {
        // With null, the action queue has no save generation until DrainPhoneUiActions sets the
        // current fingerprint.
        _phoneUiActions.SetSaveGeneration(null);
        _layoutLegacyPending = Array.Empty<DraveVan.PhoneTile.Layouts.Engine.LayoutLegacyDescription>();
        _layoutLegacyIntegrityError = null;
        _layoutLegacySelectedProperty = null;
        var persistentRoot = Application.persistentDataPath;
        _layoutStore = new DraveVan.PhoneTile.Layouts.LocalLayoutStore(Path.Combine(persistentRoot, "DraveVan", "layouts"));
        // The sync manager pushes and pulls layout rows between the local store and a backend,
        // authenticating with credentials read by PhoneBridgeAuthReader. Its messages go to the
        // MelonLoader log.
        _layoutSync = new DraveVan.PhoneTile.Layouts.LayoutSyncManager(
            new DraveVan.PhoneTile.Layouts.LayoutBackendClient(DraveVan.BridgeContracts.BackendEndpoints.Resolve("https://recipes-sync.example")),
            new PhoneBridgeAuthReader(PhoneBridgeAuthReader.DefaultSeamPath),
            _layoutStore,
            log: message => MelonLogger.Msg("[DraveVan] " + message));
        _layoutRuntime = new DraveVan.PhoneTile.Layouts.Engine.S1ApiLayoutGameRuntime();
        // Initialisation hands the diagnostics to BindObservedLayoutJournals, which assigns
        // _layoutJournalStore and binds it into the runtime.
        _layoutRuntime.IdentitySession.Initialize(BindObservedLayoutJournals);
        // The second argument is a gate that always returns true. Each job is filtered per job by
        // CanDispatchRecoveryJob, and CreateRecoveryPort supplies the port that runs it.
        _layoutRecoveryDispatcher = new DraveVan.PhoneTile.Layouts.Engine.LayoutRecoveryDispatcher(
            8,
            () => true,
            CreateRecoveryPort,
            CanDispatchRecoveryJob);
        // Engine collaborators, in order: store, runtime, a capture delegate, a catalog projection
        // of capture targets, the owned-property reader, a per-job frame driver factory, sync
        // status, the sync manager, a warning logger, and a callback that rescans legacy journals.
        _layoutEngine = new DraveVan.PhoneTile.Layouts.LiveLayoutEngineAdapter(
            _layoutStore,
            _layoutRuntime,
            propertyCode => _layoutRuntime.CaptureProperty(propertyCode),
            scope => scope.Targets
                .Select(target => new DraveVan.PhoneTile.Layouts.Engine.LayoutRuntimeCatalogItem(
                    target.GameItemId,
                    target.PlacementClass,
                    target.PlacementClass == DraveVan.PhoneTile.Layouts.Engine.LayoutPlacementClass.Dependent ? "captured-host" : null))
                .ToArray(),
            ReadOwnedProperties,
            job => new DraveVan.PhoneTile.Layouts.FrameLayoutApplyDriver(LayoutApplyFrameDriverFor(job)),
            () => _layoutSync.Status,
            _layoutSync,
            message => MelonLogger.Warning(message),
            () => RefreshLegacyLayoutDescriptions(null));
        // On each load, the reconciler loads non-terminal journals for a save, opens recovery
        // ports, and admits journals. It discards the admission's out value.
        _layoutLoadReconciler = new DraveVan.PhoneTile.Layouts.Engine.LayoutLoadReconciler(
            save => _layoutJournalStore.LoadNonTerminal(save),
            CreateRecoveryPort,
            journal => _layoutJournalStore.TryAdmitRecovery(journal, out _));
        // The predicate reports whether a job id belongs to a pending legacy description. It reads
        // the field at call time, so rescans are picked up.
        _layouts = new DraveVan.PhoneTile.Layouts.PhoneUiLayoutsCoordinator(
            _layoutEngine,
            jobId => _layoutLegacyPending.Any(item => item.JobId == jobId));
        // The save request short-circuits on IsHost, so a non-host never calls TryRequestSave.
        // Captures go through _layouts.Capture and are held back while an apply is active; the
        // TimeSpan is 15 seconds.
        _layoutCapture = new DraveVan.PhoneTile.Layouts.LayoutCaptureCoordinator(
            () => _layoutRuntime.IsHost && TryRequestSave(),
            propertyCode => _layouts.Capture(propertyCode),
            () => _layouts.HasActiveApply,
            TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Runs at initialisation and again whenever the identity session refreshes at load-complete.
    /// Each run replaces the journal store for the diagnostics' runtime tuple.
    /// </summary>
    private void BindObservedLayoutJournals(DraveVan.PhoneTile.Layouts.Engine.LayoutRuntimeDiagnostics diagnostics)
    {
        _layoutDiagnostics = diagnostics;
        // The admission predicate reads _layoutRuntime.RuntimeTuple on every call. A journal is
        // admitted only if LayoutRuntimeSupportPolicy accepts it for the runtime as it is at that
        // moment.
        _layoutJournalStore = new DraveVan.PhoneTile.Layouts.Engine.LayoutApplyJournalStore(
            Path.Combine(Application.persistentDataPath, "DraveVan", "layout-journals"),
            _layoutDiagnostics.RuntimeTuple,
            journal => DraveVan.PhoneTile.Layouts.Engine.LayoutRuntimeSupportPolicy.AdmitsJournal(_layoutRuntime.RuntimeTuple, journal));
        // The runtime must hold the same store instance that the ports and dispatcher read, or
        // journal writes and reads would diverge.
        _layoutRuntime.BindJournalStore(_layoutJournalStore);
    }

    /// <summary>
    /// Shared logging hook for navigation changes; from and to are logged through their ToString
    /// values.
    /// </summary>
    internal static void LogNavigation(object from, object to)
    {
        MelonLogger.Msg($"[DraveVan] navigation {from} -> {to}");
    }

    /// <summary>
    /// Startup order matters. Layout handlers are subscribed and the layout runtime is built before
    /// the polling state is reset, and the bridge-dependent pieces are created inside the
    /// PhoneTileHostStartup callback.
    /// </summary>
    public override void OnInitializeMelon()
    {
        // These direct subscriptions are separate from the SaveCompleteLifecycleSubscription
        // created later on the same events, so both handlers run on each event.
        GameLifecycle.OnSaveComplete += HandleLayoutSaveComplete;
        GameLifecycle.OnLoadComplete += HandleLayoutLoadComplete;
        // Picks S1Api or Sideload from the assembly and a safe-mode file. Only Sideload creates a
        // sideload adapter below.
        _phoneUiHostDecision = PhoneUiHostRuntime.Initialize(typeof(PhoneTileMod).Assembly, PhoneUiSafeMode.DefaultPath);
        InitializeLayoutRuntime();
        LoggerInstance.Msg($"DraveVan phone host selected: {_phoneUiHostDecision.Host} ({_phoneUiHostDecision.Reason}).");
        // Ensures the first permitted poll reads live context without waiting for a save.
        _liveContextRefreshPending = true;
        _liveContextRefreshScheduler = new LiveContextRefreshScheduler(TimeSpan.FromSeconds(15));
        _manualSyncState = new ManualSyncStateController(TimeSpan.FromSeconds(10));
        _manualSyncViewState = ManualSyncViewState.Idle;
        _manualSyncRequestId = null;
        _manualSyncPairingReady = false;
        _challengeWriter = new TileChallengeHandshakeWriter(StatusPath, HandshakePath, TileBuildIdentity);
        _statusReader = new BridgeStatusFileReader(StatusPath);
        _activeSaveScopeReader = new PhoneActiveSaveScopeReader(ReadActiveSaveDirectory);
        _advisorDispatchesReader = new AdvisorDispatchesReader(AdvisorDispatchCachePath);
        // The poller watches result files in the command folder for tracked request ids, with a
        // 15-second TimeSpan; null is passed as its second argument.
        _resultPoller = new PendingBridgeCommandResultPoller(CommandDirectory, null, TimeSpan.FromSeconds(15));
        _phoneRecipeActions = CreateRecipeActionCoordinator();
        _phoneUiRecipeReader = new PhoneRecipeAvailabilityReader(PhoneRecipeAvailabilityReader.DefaultPath);
        _phoneUiCatalogRefresh = new PhoneUiCatalogRefreshCache();
        _phoneUiDiscoveredSignature = new PhoneUiDiscoveredSignatureTracker();
        _phoneUiDiscovered = [];
        _phoneUiSaved = [];
        _phoneUiPhone = EmptyPhoneRecipes();
        _communityScreen = new CommunityScreenController();
        _communityRequestId = 0;
        _phoneUiState = CreateInitialPhoneUiState();
        _phoneUiUpdatePump = new PhoneUiUpdatePump(_phoneUiState);
        // The old lifecycle is detached before being replaced, so handlers set on a previously
        // attached app are cleared before the next attach.
        _phoneUiRenderLifecycle.Detach();
        _phoneUiRenderLifecycle = new PhoneUiRenderLifecycle();
        _phoneUiAdapter = null;
        _phoneUiAdapterApp = null;
        _phoneUiBridgeStatus = null;
        _phoneUiLiveContext = EmptyLiveContext();
        _liveMixDiagnosticLog = new LiveMixDiagnosticLogGate(TimeSpan.FromSeconds(30));
        _lastLiveMixWriteFailureLog = default;
        _hasLiveMixWriteFailureLog = false;
        // The source marks the writer dirty whenever it changes. The writer is assigned on the
        // next line, and the null-conditional makes any notification before that a no-op.
        _liveMixSource = new S1ApiLiveMixSource(() => _liveMixesWriter?.NotifyDirty());
        _liveMixesWriter = new LiveMixesWriter(_liveMixSource);
        // When the sideload adapter cannot be built, the fallback is not S1Api. The phone page
        // stays absent, and only a warning is logged.
        if (_phoneUiHostDecision.Host == PhoneUiHost.Sideload)
        {
            _phoneUiSideloadAdapter = CreateSideloadAdapter();
            if (_phoneUiSideloadAdapter is null)
            {
                LoggerInstance.Warning("DraveVan selected Sideload but its bridge table was unavailable; the phone page will not appear until the game is restarted.");
            }
            else
            {
                _phoneUiSideloadAdapter.Register();
            }
        }
        // Until this callback runs, the advisor host, sync coordinator, overlay, screen activity,
        // phone recipes refresh and lifecycle subscriptions stay null. OnUpdate guards each of
        // them with null checks.
        PhoneTileHostStartup.Initialize(_challengeWriter, () =>
        {
            _advisorDispatchesHost = new AdvisorDispatchesHostCoordinator(
                (now, saveFingerprint) => _advisorDispatchesReader.Read(now, saveFingerprint),
                new AdvisorDispatchesUiState(AdvisorDispatchUiPath),
                new AdvisorDispatchesNotificationCoordinator(new ScheduleINotificationSink()));

            // Any previous subscription is disposed first, so a repeated callback never leaves two
            // save-complete handlers attached.
            _saveCompleteSubscription?.Dispose();
            // Uses its own command writer on the shared path, a UTC clock and a 2-second TimeSpan.
            // TryFlush in OnUpdate writes out whatever this coordinator has queued.
            _saveCompleteSync = new SaveCompleteSyncCoordinator(
                new BridgeCommandFileWriter(BridgeCommandPath),
                () => DateTimeOffset.UtcNow,
                TimeSpan.FromSeconds(2));
            _saveCompleteSubscription = new SaveCompleteLifecycleSubscription(
                handler => GameLifecycle.OnSaveComplete += handler,
                handler => GameLifecycle.OnSaveComplete -= handler,
                () =>
                {
                    _activeSaveFingerprint = ReadActiveSaveFingerprint(out _);
                    _saveCompleteSync.HandleSaveComplete(_activeSaveFingerprint);
                    _liveContextRefreshPending = true;
                });
            // The local variable is captured by the lambdas below, so they keep a reference to
            // this observer even after OnDeinitializeMelon clears the field.
            var liveFactObserver = new LiveFactObserver(new S1ApiLiveFactSource());
            _liveFactObserver = liveFactObserver;
            // Session and fingerprint are supplied as lambdas, so each tick writes the values from
            // the latest poll.
            _liveOverlayWriter = new LiveOverlayWriter(
                liveFactObserver,
                () => _lastRuntimeSession,
                () => _activeSaveFingerprint,
                TileBuildIdentity,
                ReadS1ApiVersion());
            _screenActivityWriter = new ScreenActivityWriter(
                () => _lastRuntimeSession,
                () => _activeSaveFingerprint);
            _phoneRecipesRefresh = new PhoneRecipesRefreshCoordinator();
            _loadCompleteSubscription?.Dispose();
            // On load-complete, the live mix source and fact observer are told a new world is
            // loaded, and the mix writer is marked dirty.
            _loadCompleteSubscription = new SaveCompleteLifecycleSubscription(
                handler => GameLifecycle.OnLoadComplete += handler,
                handler => GameLifecycle.OnLoadComplete -= handler,
                () =>
                {
                    _liveMixSource?.NotifyLoadComplete();
                    _liveMixesWriter?.NotifyDirty();
                    liveFactObserver.NotifyLoadComplete();
                });
            _rankUpSubscription?.Dispose();
            // OnRankUp passes two FullRank values, while the subscription expects a parameterless
            // handler. The forwarder adapts the two, and it is stored so removal can unsubscribe
            // the exact same delegate.
            Action<FullRank, FullRank> rankUpForwarder = null;
            _rankUpSubscription = new SaveCompleteLifecycleSubscription(
                handler =>
                {
                    rankUpForwarder = (_, _) => handler();
                    LevelManager.OnRankUp += rankUpForwarder;
                },
                _ =>
                {
                    // Removal before any add, or a second removal, finds null and does nothing.
                    if (rankUpForwarder is null)
                    {
                        return;
                    }
                    LevelManager.OnRankUp -= rankUpForwarder;
                    rankUpForwarder = null;
                },
                liveFactObserver.NotifyRankUp);
        });
        LoggerInstance.Msg("DraveVan phone tile loaded; save-complete sync armed.");
    }

    /// <summary>
    /// Reverses startup: unsubscribes events, detaches renderers, disposes subscriptions, the mix
    /// source and the QR objects, then rebuilds polling and UI state as fresh defaults.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        GameLifecycle.OnSaveComplete -= HandleLayoutSaveComplete;
        GameLifecycle.OnLoadComplete -= HandleLayoutLoadComplete;
        _phoneUiRenderLifecycle.Detach();
        _phoneUiSideloadAdapter?.Detach();
        _phoneUiVisibility.Reset();
        _saveCompleteSubscription?.Dispose();
        _saveCompleteSubscription = null;
        _saveCompleteSync = null;
        _loadCompleteSubscription?.Dispose();
        _loadCompleteSubscription = null;
        _rankUpSubscription?.Dispose();
        _rankUpSubscription = null;
        // The source is disposed first and its final diagnostic is then passed through the log
        // gate, so a last failure can still be reported before the reference is dropped.
        if (_liveMixSource is not null)
        {
            _liveMixSource.Dispose();
            ObserveLiveMixSourceDiagnostic(_liveMixSource.Diagnostic);
        }
        _liveMixSource = null;
        _liveMixesWriter = null;
        _liveMixDiagnosticLog = new LiveMixDiagnosticLogGate(TimeSpan.FromSeconds(30));
        _lastLiveMixWriteFailureLog = default;
        _hasLiveMixWriteFailureLog = false;
        _liveOverlayWriter = null;
        _screenActivityWriter = null;
        _phoneRecipesRefresh = null;
        _liveFactObserver = null;
        // The projection, the texture and any QR held by the app are all released. The readonly
        // projection and texture fields are not recreated here.
        _pairingQr.Dispose();
        _pairingQrTexture.Dispose();
        DraveVanApp.Instance?.DisposePairingQr();
        _lastRuntimeSession = null;
        _liveContextRefreshPending = false;
        _manualSyncState = new ManualSyncStateController(TimeSpan.FromSeconds(10));
        _manualSyncViewState = ManualSyncViewState.Idle;
        _manualSyncRequestId = null;
        _manualSyncPairingReady = false;
        _challengeWriter = null;
        _statusReader = null;
        _activeSaveScopeReader = null;
        _advisorDispatchesReader = null;
        _advisorDispatchesHost = null;
        _advisorDispatchesView = null;
        _resultPoller = null;
        _activeSaveFingerprint = null;
        _phoneUiRecipeReader = new PhoneRecipeAvailabilityReader(PhoneRecipeAvailabilityReader.DefaultPath);
        _phoneUiCatalogRefresh = new PhoneUiCatalogRefreshCache();
        _phoneUiDiscoveredSignature = new PhoneUiDiscoveredSignatureTracker();
        _phoneUiDiscovered = [];
        _phoneUiSaved = [];
        _phoneUiPhone = EmptyPhoneRecipes();
        _communityScreen = new CommunityScreenController();
        _communityRequestId = 0;
        _phoneUiState = CreateInitialPhoneUiState();
        _phoneUiUpdatePump = new PhoneUiUpdatePump(_phoneUiState);
        _phoneUiRenderLifecycle = new PhoneUiRenderLifecycle();
        _phoneUiAdapter = null;
        _phoneUiAdapterApp = null;
        _phoneUiBridgeStatus = null;
        _phoneUiLiveContext = EmptyLiveContext();
    }

    /// <summary>
    /// Any exception from RequestSave becomes false. The capture coordinator's request delegate
    /// then reports that no save was requested.
    /// </summary>
    private bool TryRequestSave()
    {
        try
        {
            _layoutRuntime.RequestSave();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Advances the save generation, notifies the engine and dispatcher, and lets capture check
    /// whether this save completes a pending capture. A successful capture with a row schedules a
    /// push of that row id.
    /// </summary>
    private void HandleLayoutSaveComplete()
    {
        // checked makes an overflow throw instead of wrapping. The increment runs before
        // OnSaveComplete, so a capture begun at generation 3 observes this save as generation 4.
        _layoutSaveCompleteGeneration = checked(_layoutSaveCompleteGeneration + 1L);
        _layoutEngine.NotifySaveComplete();
        _layoutRecoveryDispatcher.ObserveSaveComplete(_layoutProcessSessionId);
        LayoutCaptureResult captureResult = _layoutCapture.OnSaveComplete(_layoutSaveCompleteGeneration);
        if (captureResult is not null)
        {
            if (captureResult.Succeeded && captureResult.Row is not null)
            {
                _layoutSync.RequestPush(captureResult.Row.Id);
            }
            _layouts.ReportCaptureResult(captureResult);
            ProjectLayouts();
        }
    }

    /// <summary>
    /// Does nothing before the layout runtime exists. Otherwise it refreshes identity, counts the
    /// load, reconciles journals for the loaded save, and queues recovery jobs. Each stage catches
    /// its own exceptions, so a reconcile failure does not stop dispatch.
    /// </summary>
    private void HandleLayoutLoadComplete()
    {
        if (_layoutRuntime is null)
        {
            return;
        }
        _layoutLegacySelectedProperty = null;
        // Refreshing identity may call BindObservedLayoutJournals again, replacing the journal
        // store before the reconcile below reads it.
        _layoutRuntime.IdentitySession.RefreshAtLoadComplete(
            _layouts.HasActiveApply,
            BindObservedLayoutJournals);
        _layoutLoadGeneration = checked(_layoutLoadGeneration + 1L);
        var save = _layoutRuntime.SaveFingerprint;
        try
        {
            _layoutLoadReconciler.Reconcile(save);
        }
        catch (Exception exception)
        {
            LoggerInstance.Warning("DraveVan layout reconcile failed: " + exception.Message);
        }
        try
        {
            // Each recovery-pending journal for this save must pass admission again. A journal
            // that fails admission is skipped rather than queued.
            foreach (var journal in _layoutJournalStore.LoadRecoveryPending(save))
            {
                if (!_layoutJournalStore.TryAdmitRecovery(journal, out _))
                {
                    continue;
                }
                var hasInMemorySession = _layoutEngine.HasInMemorySession(journal.JobId);
                // The pattern binds first, so this reads as (state is Succeeded or RolledBack) &&
                // receipt not completed: a finished job whose receipt is still owed.
                var completedReceiptPending = journal.State
                    is DraveVan.PhoneTile.Layouts.Engine.LayoutApplyState.Succeeded
                    or DraveVan.PhoneTile.Layouts.Engine.LayoutApplyState.RolledBack
                    && !journal.ReceiptCompleted;
                // A job is queued when no live session owns it, or when it has finished but its
                // receipt is missing. For example, a Succeeded journal with ReceiptCompleted false
                // is queued even while its session exists.
                if (!hasInMemorySession || completedReceiptPending)
                {
                    _layoutRecoveryDispatcher.TryEnqueue(journal);
                }
            }
            // Tells the dispatcher about this load: host flag, save, the new load generation,
            // true, and the process session id.
            _layoutRecoveryDispatcher.ObserveLoad(
                _layoutRuntime.IsHost,
                save,
                _layoutLoadGeneration,
                true,
                _layoutProcessSessionId);
        }
        catch (Exception exception)
        {
            LoggerInstance.Warning("DraveVan layout recovery dispatch failed: " + exception.Message);
        }
        RefreshLegacyLayoutDescriptions(save);
    }

    /// <summary>
    /// Allows dispatch only on the host and only for the save that is currently loaded. The journal
    /// is then re-read from disk for that property and must still be admissible and bound to the
    /// job. A missing journal returns false.
    /// </summary>
    private bool CanDispatchRecoveryJob(DraveVan.PhoneTile.Layouts.Engine.LayoutPrimitiveJob job)
    {
        if (_layoutRuntime?.IsHost != true || _layoutRuntime.SaveFingerprint != job.SaveFingerprint)
        {
            return false;
        }
        var journal = _layoutJournalStore
            .LoadRecoveryPending(job.SaveFingerprint, job.PropertyCode)
            .FirstOrDefault(candidate => candidate.JobId == job.JobId);
        return journal is not null
            && _layoutJournalStore.TryAdmitRecovery(journal, out _)
            && DraveVan.PhoneTile.Layouts.Engine.LayoutRecoveryCoordinator.IsBoundTo(job, journal);
    }

    /// <summary>
    /// Recovery ports get the same lazily read generations and session id as normal apply ports,
    /// plus the job itself.
    /// </summary>
    private DraveVan.PhoneTile.Layouts.Engine.ILayoutPrimitiveTransactionPort CreateRecoveryPort(
        DraveVan.PhoneTile.Layouts.Engine.LayoutPrimitiveJob job)
    {
        return DraveVan.PhoneTile.Layouts.Engine.LayoutTransactionPortFactory.CreateRecovery(
            job,
            _layoutRuntime,
            _layoutJournalStore,
            () => _layoutLoadGeneration,
            () => _layoutSaveCompleteGeneration,
            () => _layoutProcessSessionId,
            Path.Combine(Application.persistentDataPath, "DraveVan"));
    }

    /// <summary>
    /// Writes a recovery diagnostics file and logs the same text. The apply diagnostic is inserted
    /// without quoting as the "apply" value, so the file is valid JSON only if
    /// DescribeApplyDiagnostic returns a JSON value. Every exception is swallowed.
    /// </summary>
    private void ExportLayoutDiagnostics()
    {
        try
        {
            var dataDirectory = Path.Combine(Application.persistentDataPath, "DraveVan");
            var outputPath = Path.Combine(dataDirectory, "layout-recovery-diagnostics.json");
            var diagnostics = _layouts.DescribeApplyDiagnostic();
            var document = "{\"status\":\"recovery_required\",\"exportedAt\":\""
                           + DateTimeOffset.UtcNow.ToString("O")
                           + "\",\"apply\":"
                           + diagnostics
                           + "}\n";
            // Written through AtomicJsonFile as UTF-8 bytes, with a trailing newline.
            DraveVan.PhoneTile.Layouts.Engine.AtomicJsonFile.Write(outputPath, Encoding.UTF8.GetBytes(document));
            MelonLogger.Warning("[DraveVan] layout recovery diagnostics: " + diagnostics);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a per-frame driver for a live apply. The port reads generations and the session id at
    /// call time, and the Unity frame count serves as the clock.
    /// </summary>
    private DraveVan.PhoneTile.Layouts.Engine.LayoutApplyFrameDriver LayoutApplyFrameDriverFor(
        DraveVan.PhoneTile.Layouts.Engine.LayoutPrimitiveJob job)
    {
        var port = DraveVan.PhoneTile.Layouts.Engine.LayoutTransactionPortFactory.Create(
            _layoutRuntime,
            _layoutJournalStore,
            () => _layoutLoadGeneration,
            () => _layoutSaveCompleteGeneration,
            () => _layoutProcessSessionId,
            Path.Combine(Application.persistentDataPath, "DraveVan"));
        // Limits are counted in frames: 30 for settlement and 300 for admission pauses.
        return new DraveVan.PhoneTile.Layouts.Engine.LayoutApplyFrameDriver(
            port,
            new UnityFrameClock(() => Time.frameCount),
            maxSettlementFrames: 30,
            log: message => MelonLogger.Warning("[DraveVan] " + message),
            maxAdmissionPauseFrames: 300);
    }

    /// <summary>
    /// Lists owned properties that have a non-blank code, using the code as both id and display
    /// name. Management rights equal host status, and every entry carries the same balance.
    /// </summary>
    private IReadOnlyList<DraveVan.PhoneTile.Layouts.OwnedProperty> ReadOwnedProperties()
    {
        // Balance is converted to cents; if conversion fails, the balance is 0.
        var balance = DraveVan.PhoneTile.Layouts.Engine.LayoutPreflight.TryToCents(
            _layoutRuntime.OnlineBalance,
            out var parsedBalance) ? parsedBalance : 0;
        var canManageProperty = _layoutRuntime.IsHost;
        var properties = new List<DraveVan.PhoneTile.Layouts.OwnedProperty>();
        foreach (var property in S1API.Property.PropertyManager.GetOwnedProperties())
        {
            if (property is not null && !string.IsNullOrWhiteSpace(property.PropertyCode))
            {
                properties.Add(new DraveVan.PhoneTile.Layouts.OwnedProperty(
                    property.PropertyCode,
                    property.PropertyCode,
                    canManageProperty,
                    true,
                    balance));
            }
        }

        return properties;
    }

    /// <summary>
    /// Layout work and UI handler wiring run on every frame. After the BeforePoll gate, the rest
    /// runs roughly once per PollSeconds, ending in one render transaction.
    /// </summary>
    public override void OnUpdate()
    {
        _layoutEngine.RecheckSessionAdmission();
        var applyProgress = _layouts.TickApply();
        // The warning is logged only when the layout id and failure reason pair changes. Reaching
        // idle or any terminal phase clears the key, so a later recovery_required on the same pair
        // is logged again.
        if (applyProgress.Phase == "recovery_required")
        {
            var diagnosticKey = applyProgress.LayoutId + "|" + applyProgress.FailureReason;
            if (!string.Equals(_lastLoggedApplyRecovery, diagnosticKey, StringComparison.Ordinal))
            {
                _lastLoggedApplyRecovery = diagnosticKey;
                MelonLogger.Warning("[DraveVan] layout apply recovery_required: " + _layouts.DescribeApplyDiagnostic());
            }
        }
        else if (applyProgress.Phase is "idle" or "succeeded" or "rolled_back" or "cancelled")
        {
            _lastLoggedApplyRecovery = null;
        }
        // At most one recovery job is drained per frame, which spreads recovery work across
        // frames.
        _layoutRecoveryDispatcher.DrainOne();
        if (_layoutSync.DrainMainThread())
        {
            ProjectLayouts();
        }
        var captureResult = _layoutCapture.Tick(DateTimeOffset.UtcNow);
        if (captureResult is not null)
        {
            _layouts.ReportCaptureResult(captureResult);
            ProjectLayouts();
        }
        // Projects unconditionally, so apply progress from TickApply reaches the UI state on every
        // frame, even when neither sync nor capture produced anything.
        ProjectLayouts();
        var app = DraveVanApp.Instance;
        // Only the S1Api host needs the adapter; sideload rendering goes through its own adapter.
        if (_phoneUiHostDecision.Host == PhoneUiHost.S1Api)
        {
            EnsurePhoneUiAdapter(app);
        }
        // Pushed every frame so a tap before the first poll after the app is created is not dropped.
        app?.SetActionRequestHandler(_phoneUiActions.TryEnqueue);
        app?.TickVisibility();
        // A community fetch result goes to the S1API app and into the shared state, whichever host
        // is active.
        if (RecipeService.TryTakeResult(out var communityMixes, out var fetchError))
        {
            app?.PopulateRecipes(communityMixes, fetchError);
            CompleteCommunityState(communityMixes, fetchError);
        }
        // When this returns false, the slow poll is not due and the frame ends here.
        if (!_pairingQr.BeforePoll(_phoneUiState, Time.time, _nextPoll, _observePairingQr, _drainPhoneUi))
        {
            return;
        }
        _nextPoll = Time.time + PollSeconds;

        var activeSaveFingerprint = ReadActiveSaveFingerprint(out var scopeSource);
        // When the save scope changes, the phone recipes refresh state is reset, so renders from
        // the old save are not treated as current.
        if (!string.Equals(
                _activeSaveFingerprint,
                activeSaveFingerprint,
                StringComparison.Ordinal))
        {
            _phoneRecipesRefresh?.Reset();
        }
        _activeSaveFingerprint = activeSaveFingerprint;
        // For example, a fingerprint with source "slot" gives "validated|slot", while a null
        // fingerprint gives "unavailable|slot".
        var scopeDiagnostic = (activeSaveFingerprint is null ? "unavailable" : "validated")
                              + "|"
                              + scopeSource;
        if (!string.Equals(_lastRecipeScopeDiagnostic, scopeDiagnostic, StringComparison.Ordinal))
        {
            _lastRecipeScopeDiagnostic = scopeDiagnostic;
            LoggerInstance.Msg("DraveVan recipe scope: " + scopeDiagnostic + ".");
        }

        // A flush may carry a request id. If it matches the pending manual request, the manual
        // state becomes flushed; every flushed id is tracked for a result.
        if (_saveCompleteSync is not null &&
            _saveCompleteSync.TryFlush(_activeSaveFingerprint, out var flushResult) &&
            flushResult is not null)
        {
            if (string.Equals(_manualSyncRequestId, flushResult.RequestId, StringComparison.Ordinal))
            {
                _manualSyncViewState = _manualSyncState.MarkFlushed(flushResult.RequestId, DateTimeOffset.UtcNow);
                _manualSyncRequestId = null;
            }
            _resultPoller?.Track(flushResult.RequestId);
        }

        // Ticked after any flush so timeouts apply to the updated state.
        _manualSyncViewState = _manualSyncState.Tick(DateTimeOffset.UtcNow);

        // Without a reader, a synthetic empty read with a Missing signature stands in, so the
        // steps below run without null checks.
        var statusRead = _statusReader?.ReadIfDue(DateTimeOffset.UtcNow)
                         ?? new BridgeStatusFileRead(null, null, LocalFileSignature.Missing, false, null);
        _pairingQr.ObserveRead(statusRead, _activeSaveFingerprint);
        _challengeWriter?.Sync(statusRead.TileChallenge);
        // The runtime session is stored for the overlay and screen activity writers, which read it
        // through lambdas.
        _lastRuntimeSession = statusRead.RuntimeSession;

        _liveOverlayWriter?.Tick(DateTimeOffset.UtcNow);
        ObserveLiveMixWrite(_liveMixesWriter?.Tick(_activeSaveFingerprint)
                            ?? LiveMixesWriteResult.NotDirty);
        ObserveLiveMixSourceDiagnostic(_liveMixSource?.Diagnostic
                                       ?? LiveMixSourceDiagnostic.None);
        var screen = CurrentActivityScreen();
        _screenActivityWriter?.Tick(screen, DateTimeOffset.UtcNow);
        // On the phone recipes screen, each poll re-probes the availability file signature; on
        // other screens, pending refresh state is cleared.
        if (screen == ScreenActivityScreen.PhoneRecipes)
        {
            QueuePhoneRecipesRenderSignature();
        }
        else
        {
            _phoneRecipesRefresh?.Reset();
        }

        // The advisor host first learns the current scope, then polls. The resulting view is kept
        // so the next ProjectPhoneUiState can use it.
        _advisorDispatchesHost?.ObserveSaveScope(activeSaveFingerprint);
        if (_advisorDispatchesHost is not null)
        {
            _advisorDispatchesView = _advisorDispatchesHost.Poll(DateTimeOffset.UtcNow);
        }
        app?.SetSaveScope(activeSaveFingerprint);
        if (app is not null && _advisorDispatchesView is not null)
        {
            app.SetAdvisorDispatchesView(ToAppView(_advisorDispatchesView));
            app.SetAdvisorDispatchesOpenHandler(OpenAdvisorDispatches);
        }
        app?.RenderManualSync(_manualSyncViewState);
        // Live context is re-read when the scheduler allows, using the pending flag and its
        // 15-second TimeSpan; the flag is cleared only when a read actually happens.
        if (_liveContextRefreshScheduler.Take(DateTimeOffset.UtcNow, _liveContextRefreshPending))
        {
            _liveContextRefreshPending = false;
            _phoneUiLiveContext = S1ApiLiveContextReader.TryRead();
            app?.RenderLiveContext(_phoneUiLiveContext);
        }
        app?.TickEconomics();
        // Every finished economics result is applied to the app, and the catalogs that contain its
        // key are marked for re-projection.
        while (EconomicsService.TryTakeResult(out var economicsResult))
        {
            app?.ApplyEconomics(economicsResult);
            InvalidatePhoneUiEconomics(economicsResult.Key);
        }
        // Only a present status updates pairing readiness and manual sync; otherwise the previous
        // status stays in effect.
        if (statusRead.Status is { } currentStatus)
        {
            _manualSyncPairingReady = IsPairingReady(currentStatus);
            _manualSyncViewState = _manualSyncState.Observe(
                new ManualSyncStatusSnapshot(currentStatus.Sequence, currentStatus.Status, _manualSyncPairingReady),
                DateTimeOffset.UtcNow);
            app?.Render(currentStatus);
            app?.RenderManualSync(_manualSyncViewState);
        }
        // Actions are drained before projection, so their effects are included in the state that
        // the render transaction publishes this poll.
        DrainPhoneUiActions();
        TickPhoneUiReadiness();
        // The render transaction runs the projection, drains the UI update, and then applies
        // command results for the current save.
        PhoneUiRenderTransaction.Run(
            () => ProjectPhoneUiState(statusRead.Status, DateTimeOffset.UtcNow),
            DrainPhoneUiUpdate,
            () => PollSaveTrackResults(_activeSaveFingerprint));
    }

    /// <summary>
    /// Starts the service fetch and returns the new load id from the community controller.
    /// </summary>
    private long BeginCommunityLoad()
    {
        RecipeService.BeginFetch();
        return _communityScreen.BeginLoad();
    }

    /// <summary>
    /// Sideload only. Every mix on the current catalog route is queued for economics; saved recipes
    /// are converted to mixes first.
    /// </summary>
    private void QueueSideloadEconomics()
    {
        if (_phoneUiHostDecision.Host != PhoneUiHost.Sideload)
        {
            return;
        }
        switch (_phoneUiState.Current.Route)
        {
            case PhoneUiRoute.DiscoveredMixes:
                for (int index = 0; index < _phoneUiDiscovered.Count; index++)
                {
                    EconomicsService.Enqueue(_phoneUiDiscovered[index]);
                }

                break;
            case PhoneUiRoute.SavedRecipes:
                for (int index = 0; index < _phoneUiSaved.Count; index++)
                {
                    EconomicsService.Enqueue(SavedRecipeAsMix(_phoneUiSaved[index]));
                }

                break;
        }
    }

    /// <summary>
    /// For S1Api, the app reports its screen. For Sideload, the screen comes from the route and
    /// whether the page is on screen.
    /// </summary>
    private ScreenActivityScreen? CurrentActivityScreen()
    {
        if (_phoneUiHostDecision.Host != PhoneUiHost.Sideload)
        {
            return DraveVanApp.Instance?.CurrentBridgeScreen;
        }
        return ScreenActivityProjection.FromRoute(
            _phoneUiSideloadAdapter?.IsOnScreen == true,
            _phoneUiState.Current.Route);
    }

    /// <summary>
    /// The sideload adapter decides when readiness has timed out; a true result logs recovery
    /// instructions.
    /// </summary>
    private void TickPhoneUiReadiness()
    {
        if (_phoneUiSideloadAdapter?.TickReadiness(DateTimeOffset.UtcNow) == true)
        {
            LoggerInstance.Warning("PAGE_MOUNT_TIMEOUT: the DraveVan phone page did not report page.ready within 10 seconds. To recover, write the single word s1api to %USERPROFILE%\\AppData\\LocalLow\\TVGS\\Schedule I\\DraveVan\\phone-ui-host.txt and restart the game to use the legacy phone UI.");
        }
    }

    /// <summary>
    /// The current save is stamped on the action queue and on the recipe coordinator before
    /// dequeuing, so both check actions against the same scope.
    /// </summary>
    private void DrainPhoneUiActions()
    {
        _phoneUiActions.SetSaveGeneration(_activeSaveFingerprint);
        _phoneRecipeActions?.SetSaveGeneration(_activeSaveFingerprint);
        while (_phoneUiActions.TryDequeue(out var action))
        {
            switch (action.Kind)
            {
                case PhoneUiActionKind.ManualSync:
                {
                    // The request runs for either host; only the S1API app renders it directly.
                    var requested = RequestManualSync(_phoneUiBridgeStatus?.Sequence ?? 0L);
                    DraveVanApp.Instance?.RenderManualSync(requested);
                    break;
                }
                case PhoneUiActionKind.Unlink:
                    RequestUnlink();
                    break;
                case PhoneUiActionKind.SaveDiscovered:
                    ApplyRecipeActionOutcome(_phoneRecipeActions?.SaveDiscovered(action.RecipeId, action.SaveGeneration));
                    break;
                case PhoneUiActionKind.SendSaved:
                    ApplyRecipeActionOutcome(_phoneRecipeActions?.SendSaved(action.RecipeId, action.SaveGeneration));
                    break;
                // A retry starts a new community load and immediately copies the controller's
                // loading state into the UI.
                case PhoneUiActionKind.RetryCommunity:
                    _communityRequestId = BeginCommunityLoad();
                    _phoneUiState.ApplyCompletion(_phoneUiState.Current.SaveGeneration,
                        current => current with { Community = _communityScreen.Current });
                    break;
                case PhoneUiActionKind.RetryPhone:
                    ProjectCatalogOnOpen(PhoneUiRoute.PhoneRecipes, DateTimeOffset.UtcNow);
                    break;
                case PhoneUiActionKind.RetryAdvisor:
                    OpenAdvisorDispatches();
                    break;
                // The dismissal checks the journal store against the host flag, the loaded save
                // and the chosen property, which falls back to the Layouts target. Either way a
                // 10-second message is shown and legacy descriptions are rescanned.
                case PhoneUiActionKind.DismissLayoutLegacy:
                    var dismissed = PhoneUiLegacyDismissalAction.Execute(
                        action,
                        _layoutJournalStore,
                        _layoutRuntime.IsHost,
                        _layoutRuntime.SaveFingerprint,
                        _layoutLegacySelectedProperty ?? _phoneUiState.Current.Layouts.TargetPropertyCode,
                        jobId => _layoutEngine.HasInMemorySession(jobId));
                    _phoneUiActionMessage = dismissed ? "Journal dismissed. The world was kept as it is." : "Dismissal rejected: the job or loaded scope changed.";
                    _phoneUiActionMessageExpiry = DateTimeOffset.UtcNow.AddSeconds(10);
                    RefreshLegacyLayoutDescriptions(_layoutRuntime.SaveFingerprint);
                    ProjectLayouts();
                    break;
            }
        }
    }

    /// <summary>
    /// Messages set here last 6 seconds and are shown in the S1API app right away.
    /// ProjectPhoneUiState copies the message into the home screen until it expires.
    /// </summary>
    private void ReportActionMessage(string message)
    {
        _phoneUiActionMessage = message;
        _phoneUiActionMessageExpiry = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(6);
        DraveVanApp.Instance?.ShowActionMessage(message);
    }

    /// <summary>
    /// Refuses while a command file is still on disk. A false TryWrite shows nothing, and every
    /// exception is swallowed.
    /// </summary>
    private void RequestUnlink()
    {
        try
        {
            if (File.Exists(BridgeCommandPath))
            {
                ReportActionMessage("Finish sending your mix first.");
                return;
            }
            if (CommandWriter.TryWrite(new { command = "unlink" }))
            {
                ReportActionMessage("Unlinking...");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null outcome, which also covers a missing coordinator, is ignored.
    /// </summary>
    private void ApplyRecipeActionOutcome(PhoneRecipeActionOutcome outcome)
    {
        if (outcome is null)
        {
            return;
        }
        // Card actions stay disabled while a delivery is in flight.
        _phoneUiState.ApplyRecipeAction(_phoneUiState.Current.SaveGeneration, outcome.RecipeId, outcome.ActionStatus,
            actionsEnabled: !RecipeCardPresentation.IsDeliveryInFlight(outcome.Delivery));
        DraveVanApp.Instance?.ApplyRecipeActionStatus(
            outcome.RecipeId,
            outcome.ActionStatus,
            outcome.Saved,
            outcome.Delivery);
    }

    /// <summary>
    /// The save lookup prefers saved recipes and falls back to discovered mixes. Request ids are
    /// new GUIDs that are tracked before being returned.
    /// </summary>
    private PhoneRecipeActionCoordinator CreateRecipeActionCoordinator()
    {
        return new PhoneRecipeActionCoordinator(new PhoneRecipeActionEnvironment(
            id => FindMixById(_phoneUiDiscovered, id),
            id => FindSavedMixById(id) ?? FindMixById(_phoneUiDiscovered, id),
            SaveRecipeLocally,
            () => _activeSaveFingerprint,
            () => File.Exists(BridgeCommandPath),
            command => CommandWriter.TryWrite(command),
            () => TrackRequestId(Guid.NewGuid().ToString("N")),
            () => DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// The id is tracked before the command is written, so a fast result file is not missed.
    /// </summary>
    private string TrackRequestId(string requestId)
    {
        _resultPoller?.Track(requestId);
        return requestId;
    }

    /// <summary>
    /// Only a v2 save fingerprint has a scoped store; any other fingerprint refuses the save.
    /// </summary>
    private bool SaveRecipeLocally(LocalMix mix)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(_activeSaveFingerprint))
        {
            return false;
        }

        var store = new LocalSavedRecipeStore(LocalSavedRecipeStore.BuildScopedPath(_activeSaveFingerprint));
        return store.Save(mix).Accepted;
    }

    /// <summary>
    /// A mix's id is derived from its base and ingredients, with null treated as empty; the first
    /// match in list order wins.
    /// </summary>
    private static LocalMix FindMixById(List<LocalMix> mixes, string id)
    {
        for (int index = 0; index < mixes.Count; index++)
        {
            var mix = mixes[index];
            if (string.Equals(RecipeProjectionIdentity.SavedRecipeId(mix.Base ?? "", mix.Ingredients ?? []), id, StringComparison.Ordinal))
            {
                return mix;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a new LocalMix with copied ingredient and step lists, built from the first saved
    /// recipe whose id matches.
    /// </summary>
    private LocalMix FindSavedMixById(string id)
    {
        for (int index = 0; index < _phoneUiSaved.Count; index++)
        {
            var recipe = _phoneUiSaved[index];
            if (string.Equals(RecipeProjectionIdentity.SavedRecipeId(recipe), id, StringComparison.Ordinal))
            {
                return new LocalMix
                {
                    Name = recipe.Name,
                    GameName = recipe.Name,
                    ProductId = recipe.ProductId,
                    Base = recipe.Base,
                    Ingredients = [.. recipe.Ingredients],
                    Steps = [.. recipe.Steps],
                };
            }
        }

        return null;
    }

    /// <summary>
    /// The advisor inbox is opened before navigation so its view is fresh. Phone recipes re-probe
    /// and then project, other routes project their own catalog, and community and layouts also
    /// start their loads.
    /// </summary>
    private void NavigatePhoneUi(PhoneUiRoute route)
    {
        if (route == PhoneUiRoute.AdvisorDispatches)
        {
            OpenAdvisorDispatches();
        }
        _phoneUiState.Navigate(route);
        if (route == PhoneUiRoute.PhoneRecipes)
        {
            QueuePhoneRecipesRenderSignature();
            ProjectPhoneRecipesState(DateTimeOffset.UtcNow);
        }
        else
        {
            ProjectCatalogOnOpen(route, DateTimeOffset.UtcNow);
        }
        if (route == PhoneUiRoute.Community)
        {
            _communityRequestId = BeginCommunityLoad();
            _phoneUiState.ApplyCompletion(_phoneUiState.Current.SaveGeneration,
                current => current with { Community = _communityScreen.Current });
        }
        if (route == PhoneUiRoute.Layouts)
        {
            // Navigation pulls with false; the sideload refresh handler pulls with true.
            _layoutSync.RequestPull(false);
            _layouts.Refresh();
            ProjectLayouts();
        }
    }

    private void OpenPhoneUiRecipe(string id, PhoneUiRoute returnRoute)
    {
        _phoneUiState.TryOpenRecipe(id, returnRoute);
    }

    private void ReturnFromPhoneUiRecipe()
    {
        _phoneUiState.ReturnFromRecipe();
    }

    /// <summary>
    /// With no load recorded, one is started so the completion has a matching id. A non-null error
    /// always yields a retryable COMMUNITY_UNAVAILABLE, and a null mix list is treated as empty.
    /// </summary>
    private void CompleteCommunityState(List<CommunityMix> mixes, string error)
    {
        if (_communityRequestId == 0)
        {
            _communityRequestId = _communityScreen.BeginLoad();
        }
        if (error is not null)
        {
            _communityScreen.CompleteFailure(_communityRequestId,
                new PhoneUiError("COMMUNITY_UNAVAILABLE", "Community recipes are unavailable.", true));
        }
        else
        {
            _communityScreen.CompleteSuccess(_communityRequestId,
                PhoneScreenProjectors.Community(mixes ?? new List<CommunityMix>()));
        }
        _communityRequestId = 0;
        _phoneUiState.ApplyCompletion(_phoneUiState.Current.SaveGeneration,
                current => current with { Community = _communityScreen.Current });
    }

    private void ProjectPhoneRecipesState(DateTimeOffset now)
    {
        ProjectCatalogOnOpen(PhoneUiRoute.PhoneRecipes, now);
    }

    /// <summary>
    /// Routes without a catalog do nothing; others project with a forced read of their source.
    /// </summary>
    private void ProjectCatalogOnOpen(PhoneUiRoute route, DateTimeOffset now)
    {
        var source = CatalogSourceForRoute(route);
        if (source == PhoneUiCatalogSource.None)
        {
            return;
        }
        ProjectPhoneUiState(_phoneUiBridgeStatus, now, source);
    }

    /// <summary>
    /// Builds the whole phone view model. A null status keeps the previous one, and only the
    /// catalogs chosen by the refresh plan are re-read and re-projected.
    /// </summary>
    private void ProjectPhoneUiState(
        BridgeStatus bridgeStatus,
        DateTimeOffset now,
        PhoneUiCatalogSource forceCatalogRead = PhoneUiCatalogSource.None)
    {
        if (bridgeStatus is not null)
        {
            _phoneUiBridgeStatus = bridgeStatus;
        }
        if (_phoneUiActionMessage is not null)
        {
            // The message is dropped after its expiry, or as soon as a pairing code is present.
            if (DateTimeOffset.UtcNow >= _phoneUiActionMessageExpiry
                || !string.IsNullOrEmpty(_phoneUiBridgeStatus?.PairingCode))
            {
                _phoneUiActionMessage = null;
            }
        }
        // The state moves to the current save before completions are applied with the same
        // fingerprint.
        _phoneUiState.ChangeSaveGeneration(_activeSaveFingerprint);
        var probes = ProbePhoneUiCatalogSignatures(
            _activeSaveFingerprint,
            Includes(forceCatalogRead, PhoneUiCatalogSource.Discovered),
            IsDiscoveredMixesVisible());
        // The cache compares file signatures with the previous poll and returns two flag sets:
        // ReadSources to reload from disk and ProjectSources to rebuild.
        var refreshPlan = _phoneUiCatalogRefresh.Observe(
            _activeSaveFingerprint,
            probes,
            forceCatalogRead);
        RefreshPhoneUiCatalogSources(refreshPlan.ReadSources, now);
        var economics = ReadEconomics(_phoneUiDiscovered, _phoneUiSaved, refreshPlan.ProjectSources);
        var advisorState = PhoneScreenProjectors.Advisor(
            ToAppView(_advisorDispatchesView),
            AdvisorDeliveryCapability.TileInboxOnly);
        var homeProjection = PhoneScreenProjectors.Home(new HomeProjectionInput(
            _phoneUiBridgeStatus,
            _manualSyncViewState,
            _phoneUiLiveContext,
            _communityScreen.Current.ResultCount,
            _phoneUiDiscovered.Count,
            _phoneUiSaved.Count,
            _phoneUiPhone.Snapshot?.Recipes.Count ?? 0,
            advisorState.UnreadCount,
            _phoneUiActionMessage));
        // LegacyRecoveryCount adds one for an integrity error; for example, two pending
        // descriptions plus an error give 3.
        _phoneUiState.ApplyCompletion(_activeSaveFingerprint, current => current with
        {
            Home = homeProjection with { LegacyRecoveryCount = _layoutLegacyPending.Count + (_layoutLegacyIntegrityError is null ? 0 : 1) },
            Community = _communityScreen.Current,
            Discovered = Includes(refreshPlan.ProjectSources, PhoneUiCatalogSource.Discovered)
                ? PhoneScreenProjectors.Discovered(_phoneUiDiscovered, economics, current.Discovered.Query,
                    _activeSaveFingerprint)
                : current.Discovered,
            Saved = Includes(refreshPlan.ProjectSources, PhoneUiCatalogSource.Saved)
                ? PhoneScreenProjectors.Saved(_phoneUiSaved, economics, current.Saved.Query, _activeSaveFingerprint)
                : current.Saved,
            Phone = Includes(refreshPlan.ProjectSources, PhoneUiCatalogSource.Phone)
                ? PhoneScreenProjectors.Phone(_phoneUiPhone, current.Phone.Query, _activeSaveFingerprint)
                : current.Phone,
            Advisor = advisorState,
            Pairing = _pairingQr.ProjectCurrent(),
        });
        DraveVanApp.Instance?.ObservePairingQr(_phoneUiState.Current.Pairing);
        // Recipes with a pending action are marked in flight on both catalogs after the main
        // projection, so the projection does not clear the marks.
        var pendingActionIds = _phoneRecipeActions?.PendingRecipeIds;
        if (pendingActionIds is not null && pendingActionIds.Count > 0)
        {
            _phoneUiState.ApplyCompletion(_activeSaveFingerprint, current => current with
            {
                Discovered = PhoneUiStateCoordinator.MarkActionsInFlight(current.Discovered, pendingActionIds),
                Saved = PhoneUiStateCoordinator.MarkActionsInFlight(current.Saved, pendingActionIds),
            });
        }
        QueueSideloadEconomics();
    }

    private void RefreshPhoneUiCatalogSources(PhoneUiCatalogSource sources, DateTimeOffset now)
    {
        if (Includes(sources, PhoneUiCatalogSource.Discovered))
        {
            _phoneUiDiscovered = LocalMixesService.Read(_activeSaveFingerprint);
        }
        if (Includes(sources, PhoneUiCatalogSource.Saved))
        {
            _phoneUiSaved = ReadSavedRecipes(_activeSaveFingerprint);
        }
        if (Includes(sources, PhoneUiCatalogSource.Phone))
        {
            _phoneUiPhone = _phoneUiRecipeReader.Read(now, _activeSaveFingerprint);
        }
    }

    /// <summary>
    /// A list is flagged when any of its mixes produces this key, and only the first match in each
    /// list is needed. Saved recipes are hashed in their mix form.
    /// </summary>
    private void InvalidatePhoneUiEconomics(string key)
    {
        var sources = PhoneUiCatalogSource.None;
        for (int index = 0; index < _phoneUiDiscovered.Count; index++)
        {
            if (string.Equals(EconomicsService.CacheKey(_phoneUiDiscovered[index]), key, StringComparison.Ordinal))
            {
                sources |= PhoneUiCatalogSource.Discovered;
                break;
            }
        }
        for (int index = 0; index < _phoneUiSaved.Count; index++)
        {
            if (string.Equals(EconomicsService.CacheKey(SavedRecipeAsMix(_phoneUiSaved[index])), key, StringComparison.Ordinal))
            {
                sources |= PhoneUiCatalogSource.Saved;
                break;
            }
        }
        _phoneUiCatalogRefresh.InvalidateProjection(sources);
    }

    private static PhoneUiCatalogSource CatalogSourceForRoute(PhoneUiRoute route)
    {
        return route switch
        {
            PhoneUiRoute.DiscoveredMixes => PhoneUiCatalogSource.Discovered,
            PhoneUiRoute.SavedRecipes => PhoneUiCatalogSource.Saved,
            PhoneUiRoute.PhoneRecipes => PhoneUiCatalogSource.Phone,
            _ => PhoneUiCatalogSource.None,
        };
    }

    private static PhoneUiCatalogSource QueryCatalogSource(RecipeSource source)
    {
        return source switch
        {
            RecipeSource.Discovered => PhoneUiCatalogSource.Discovered,
            RecipeSource.Saved => PhoneUiCatalogSource.Saved,
            RecipeSource.Phone => PhoneUiCatalogSource.Phone,
            _ => PhoneUiCatalogSource.None,
        };
    }

    /// <summary>
    /// True when the flag sets share any bit; for example, Discovered|Saved includes Saved but not
    /// Phone.
    /// </summary>
    private static bool Includes(PhoneUiCatalogSource sources, PhoneUiCatalogSource source)
        => (sources & source) != PhoneUiCatalogSource.None;

    /// <summary>
    /// Without a v2 fingerprint, the discovered tracker is reset and all three signatures report
    /// Missing.
    /// </summary>
    private PhoneUiCatalogSignatures ProbePhoneUiCatalogSignatures(
        string saveFingerprint,
        bool forceDiscoveredRead,
        bool discoveredVisible)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
        {
            _phoneUiDiscoveredSignature.Reset();
            return new PhoneUiCatalogSignatures(
                LocalFileSignature.Missing,
                LocalFileSignature.Missing,
                LocalFileSignature.Missing);
        }

        // The discovered signature is observed only when forced or visible. Saved and phone
        // signatures are always probed from their files.
        return new PhoneUiCatalogSignatures(
            _phoneUiDiscoveredSignature.Observe(
                saveFingerprint,
                forceDiscoveredRead || discoveredVisible,
                LocalMixesService.Signature),
            ProbeSignature(LocalSavedRecipeStore.BuildScopedPath(saveFingerprint)),
            ProbeSignature(PhoneRecipeAvailabilityReader.DefaultPath));
    }

    /// <summary>
    /// Sideload requires the page to be on screen; S1Api only needs the route.
    /// </summary>
    private bool IsDiscoveredMixesVisible()
    {
        if (_phoneUiState.Current.Route != PhoneUiRoute.DiscoveredMixes)
        {
            return false;
        }
        return _phoneUiHostDecision.Host != PhoneUiHost.Sideload
               || _phoneUiSideloadAdapter?.IsOnScreen == true;
    }

    /// <summary>
    /// Only FailedWrite is logged, at most once per 30 seconds.
    /// </summary>
    private void ObserveLiveMixWrite(LiveMixesWriteResult result)
    {
        if (result != LiveMixesWriteResult.FailedWrite)
        {
            return;
        }
        var now = DateTimeOffset.UtcNow;
        if (_hasLiveMixWriteFailureLog
            && now - _lastLiveMixWriteFailureLog < TimeSpan.FromSeconds(30))
        {
            return;
        }
        _hasLiveMixWriteFailureLog = true;
        _lastLiveMixWriteFailureLog = now;
        LoggerInstance.Msg(
            "DraveVan live discovered-mix cache write failed; retaining the last valid cache.");
    }

    private void ObserveLiveMixSourceDiagnostic(LiveMixSourceDiagnostic diagnostic)
    {
        if (!_liveMixDiagnosticLog.ShouldLog(diagnostic, DateTimeOffset.UtcNow))
        {
            return;
        }
        var detail = string.IsNullOrWhiteSpace(diagnostic.Detail)
            ? string.Empty
            : " (" + diagnostic.Detail + ")";
        LoggerInstance.Msg(
            $"DraveVan live discovered-mix source unavailable: {diagnostic.Kind}{detail}.");
    }

    private void QueuePhoneRecipesRenderSignature()
    {
        if (_phoneRecipesRefresh is null)
        {
            return;
        }
        _phoneRecipesRefresh.Invalidate(ProbeSignature(PhoneRecipeAvailabilityReader.DefaultPath));
    }

    private void OnPhoneUiRoutePopulated(PhoneUiRoute route)
    {
        _phoneRecipesRefresh?.AcknowledgeRendered(route, true);
    }

    /// <summary>
    /// Returns null when no sideload binding exists. Handlers are passed positionally to
    /// PhoneUiSideloadHandlerContext, and each layout handler ends with ProjectLayouts so the page
    /// sees its effect.
    /// </summary>
    private PhoneUiSideloadAdapter CreateSideloadAdapter()
    {
        var binding = PhoneUiHostRuntime.SideloadBinding;
        if (binding is null)
        {
            return null;
        }
        var handlers = new PhoneUiSideloadHandlers(new PhoneUiSideloadHandlerContext(
            () => _phoneUiSnapshotCache.Current,
            _phoneUiState,
            _phoneUiActions,
            _phoneUiReadiness,
            () => _phoneUiUpdatePump.RequestPublication(),
            NavigatePhoneUi,
            TryOpenPhoneUiRecipe,
            ReturnFromPhoneUiRecipe,
            (source, query) =>
            {
                // The community query lives in the controller, which every projection copies.
                if (source == RecipeSource.Community)
                {
                    _communityScreen.SetQuery(query);
                }
                // Query changes only invalidate projection; the catalog files are not re-read.
                _phoneUiState.SetCatalogQuery(source, query);
                var sources = QueryCatalogSource(source);
                if (sources != PhoneUiCatalogSource.None)
                {
                    _phoneUiCatalogRefresh.InvalidateProjection(sources);
                }
            },
            () =>
            {
                _layoutSync.RequestPull(true);
                _layouts.Refresh();
                ProjectLayouts();
            },
            selectedLayoutId =>
            {
                _layouts.Select(selectedLayoutId);
                _layoutSync.EnsureMaterialized(selectedLayoutId);
                ProjectLayouts();
            },
            selectedProperty =>
            {
                SelectLayoutTarget(selectedProperty);
                ProjectLayouts();
            },
            (layoutId, name) =>
            {
                _layouts.Rename(layoutId, name);
                ProjectLayouts();
            },
            layoutId =>
            {
                _layouts.Delete(layoutId);
                ProjectLayouts();
            },
            propertyCode =>
            {
                // A capture may finish immediately, for example by being refused; later outcomes
                // come from Tick or from the next save-complete.
                var immediate = _layoutCapture.BeginCapture(propertyCode, _layoutSaveCompleteGeneration, DateTimeOffset.UtcNow);
                _layouts.ReportCaptureResult(immediate);
                ProjectLayouts();
            },
            (layoutId, propertyCode) =>
            {
                // Preflight runs on the selected layout and target, and a rescan follows because
                // preflight may involve legacy journals.
                _layouts.Select(layoutId);
                SelectLayoutTarget(propertyCode);
                _layouts.Preflight();
                RefreshLegacyLayoutDescriptions(null);
                ProjectLayouts();
            },
            confirmationToken =>
            {
                _layouts.Confirm(confirmationToken);
                RefreshLegacyLayoutDescriptions(null);
                ProjectLayouts();
            },
            () =>
            {
                var retryResult = _layouts.RetryRecovery();
                MelonLogger.Warning("[DraveVan] layout recovery retry -> " + retryResult.Phase + ": " + _layouts.DescribeApplyDiagnostic());
                ProjectLayouts();
            },
            ExportLayoutDiagnostics,
            () =>
            {
                _layouts.CancelApply();
                ProjectLayouts();
            }));
        return new PhoneUiSideloadAdapter(
            binding,
            handlers,
            _phoneUiReadiness,
            _phoneUiSnapshotCache,
            typeof(PhoneTileMod).Assembly);
    }

    private bool TryOpenPhoneUiRecipe(string id, PhoneUiRoute returnRoute)
        => _phoneUiState.TryOpenRecipe(id, returnRoute);

    /// <summary>
    /// The legacy selection is kept only when the property has a pending legacy description; the
    /// layouts target is set either way.
    /// </summary>
    private void SelectLayoutTarget(string property)
    {
        _layoutLegacySelectedProperty = _layoutLegacyPending.Any(item => item.PropertyCode == property)
            ? property
            : null;
        _layouts.SetTarget(property);
    }

    /// <summary>
    /// A null loadedSave makes the scan read the runtime's fingerprint at call time.
    /// </summary>
    private void RefreshLegacyLayoutDescriptions(string loadedSave)
    {
        var discovery = DraveVan.PhoneTile.Layouts.Engine.LayoutLegacyDismissalConfirmation.DescribePending(
            _layoutJournalStore,
            () => loadedSave ?? _layoutRuntime.SaveFingerprint,
            _layoutEngine.HasInMemorySession);
        _layoutLegacyPending = discovery.Pending;
        _layoutLegacyIntegrityError = discovery.IntegrityError;
    }

    /// <summary>
    /// Rebuilds the Layouts screen and the home legacy count together, so the two never disagree.
    /// </summary>
    private void ProjectLayouts()
    {
        _phoneUiState.ApplyCompletion(_phoneUiState.Current.SaveGeneration, current => current with
        {
            Layouts = PhoneScreenProjectors.Layouts(_layouts) with
            {
                LegacyPending = _layoutLegacyPending,
                LegacyIntegrityError = _layoutLegacyIntegrityError,
            },
            Home = current.Home with { LegacyRecoveryCount = _layoutLegacyPending.Count + (_layoutLegacyIntegrityError is null ? 0 : 1) },
        });
    }

    /// <summary>
    /// Reattaches when the app instance has changed or no adapter exists. Attach receives a clear
    /// step, a reopen step and a wiring step. Attaching to a new app requests publication, and the
    /// method throws when it ends with no adapter.
    /// </summary>
    private PhoneUiS1ApiAdapter EnsurePhoneUiAdapter(DraveVanApp app)
    {
        if (app is null)
        {
            return null;
        }

        var adapter = _phoneUiAdapter;
        if (!ReferenceEquals(_phoneUiAdapterApp, app) || adapter is null)
        {
            if (adapter is null)
            {
                _phoneUiRenderLifecycle.Detach();
            }
            if (_phoneUiRenderLifecycle.Attach(
                    app,
                    () =>
                    {
                        app.ClearPhoneUiNavigationHandler();
                        app.ClearPhoneUiRoutePopulatedHandler();
                        app.ClearPhoneUiRecipeNavigationHandlers();
                        app.ClearLegacyRecoveryTargetHandler();
                    },
                    () => _phoneUiState.Reopen(),
                    () =>
                    {
                        // The wiring step installs navigation, legacy-target, route-populated and
                        // recipe handlers, then pushes the current scope, live context and any
                        // known status.
                        app.SetPhoneUiNavigationHandler(NavigatePhoneUi);
                        app.SetLegacyRecoveryTargetHandler(property =>
                        {
                            SelectLayoutTarget(property);
                            ProjectLayouts();
                        });
                        app.SetPhoneUiRoutePopulatedHandler(OnPhoneUiRoutePopulated);
                        app.SetPhoneUiRecipeNavigationHandlers(OpenPhoneUiRecipe, ReturnFromPhoneUiRecipe);
                        // An app created after the polls began gets what they already pushed.
                        app.SetSaveScope(_activeSaveFingerprint);
                        app.RenderLiveContext(_phoneUiLiveContext);
                        if (_phoneUiBridgeStatus is not null)
                        {
                            app.Render(_phoneUiBridgeStatus);
                        }
                    }))
            {
                _phoneUiAdapterApp = app;
                adapter = new PhoneUiS1ApiAdapter(app);
                _phoneUiAdapter = adapter;
                _phoneUiUpdatePump.RequestPublication();
            }
        }

        return adapter ?? throw new InvalidOperationException("Phone UI adapter attachment did not complete.");
    }

    /// <summary>
    /// Visibility is checked first. Only a visible renderer goes through the pump, and a rendering
    /// failure logs a bounded-retry warning.
    /// </summary>
    private void DrainPhoneUiUpdate()
    {
        var visible = SelectedRendererIsVisible();
        // Sideload receives the state every drain even while hidden. Publication through the pump
        // only happens while the page is visible; it applies after emitting state.changed.
        if (!visible)
        {
            _phoneUiSideloadAdapter?.Apply(_phoneUiState.Current);
            return;
        }
        var result = _phoneUiUpdatePump.OnUpdate(_applyPhoneUiRevision);
        if (result.ShouldLogFailure)
        {
            MelonLogger.Warning("[DraveVan] Phone UI rendering failed; retry is bounded.");
        }
    }

    /// <summary>
    /// On the transition to opened, the state is reopened, publication is requested, and sideload
    /// readiness timing starts. A visible S1Api host also ensures its adapter.
    /// </summary>
    private bool SelectedRendererIsVisible()
    {
        var visible = _phoneUiHostDecision.Host == PhoneUiHost.Sideload
            ? _phoneUiSideloadAdapter?.IsOnScreen == true
            : DraveVanApp.Instance?.IsOnScreen == true;
        if (_phoneUiVisibility.Observe(visible) == PhoneUiVisibility.Opened)
        {
            _phoneUiState.Reopen();
            _phoneUiUpdatePump.RequestPublication();
            _phoneUiSideloadAdapter?.BeginReadiness(DateTimeOffset.UtcNow);
        }
        if (!visible)
        {
            return false;
        }
        if (_phoneUiHostDecision.Host == PhoneUiHost.S1Api)
        {
            EnsurePhoneUiAdapter(DraveVanApp.Instance);
        }
        return true;
    }

    /// <summary>
    /// Sideload publishes the revision before applying state; S1Api ignores the revision and
    /// applies directly.
    /// </summary>
    private void ApplyPhoneUiRevision(long revision)
    {
        if (_phoneUiHostDecision.Host == PhoneUiHost.Sideload)
        {
            _phoneUiSideloadAdapter.PublishRevision(revision);
            _phoneUiSideloadAdapter.Apply(_phoneUiState.Current);
            return;
        }
        ApplyS1ApiPhoneUiState();
    }

    /// <summary>
    /// Throws without an adapter. A pending phone recipes invalidation forces that route to redraw
    /// before the catalogs are applied.
    /// </summary>
    private void ApplyS1ApiPhoneUiState()
    {
        var adapter = _phoneUiAdapter ?? throw new InvalidOperationException("Phone UI adapter is unavailable.");
        if (_phoneUiState.Current.Route == PhoneUiRoute.PhoneRecipes
            && _phoneRecipesRefresh?.HasPendingInvalidation == true)
        {
            adapter.Invalidate(PhoneUiRoute.PhoneRecipes);
        }
        adapter.Apply(_phoneUiState.Current, _activeSaveFingerprint, _phoneUiDiscovered, _phoneUiSaved, _phoneUiPhone);
    }

    /// <summary>
    /// A save without a v2 fingerprint has no scoped store, so an empty list is returned.
    /// </summary>
    private static List<LocalSavedRecipe> ReadSavedRecipes(string saveFingerprint)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
        {
            return new List<LocalSavedRecipe>();
        }

        var store = new LocalSavedRecipeStore(LocalSavedRecipeStore.BuildScopedPath(saveFingerprint));
        return store.Read();
    }

    /// <summary>
    /// Only cached economics are gathered, keyed by cache key; mixes without a cached result are
    /// left out.
    /// </summary>
    private static IReadOnlyDictionary<string, EconomicsResult> ReadEconomics(
        IReadOnlyList<LocalMix> discovered,
        IReadOnlyList<LocalSavedRecipe> saved,
        PhoneUiCatalogSource sources)
    {
        var results = new Dictionary<string, EconomicsResult>(StringComparer.Ordinal);
        if (Includes(sources, PhoneUiCatalogSource.Discovered))
        {
            for (int index = 0; index < discovered.Count; index++)
            {
                AddEconomics(results, discovered[index]);
            }
        }

        if (Includes(sources, PhoneUiCatalogSource.Saved))
        {
            for (int index = 0; index < saved.Count; index++)
            {
                AddEconomics(results, SavedRecipeAsMix(saved[index]));
            }
        }
        return results;
    }

    private static void AddEconomics(IDictionary<string, EconomicsResult> results, LocalMix mix)
    {
        var key = EconomicsService.CacheKey(mix);
        if (EconomicsService.TryGetCached(key, out var result))
        {
            results[key] = result;
        }
    }

    private static LocalMix SavedRecipeAsMix(LocalSavedRecipe recipe)
    {
        return new LocalMix
        {
            Name = recipe.Name,
            GameName = recipe.Name,
            ProductId = recipe.ProductId,
            Base = recipe.Base,
            Ingredients = [.. recipe.Ingredients],
            Steps = [.. recipe.Steps],
        };
    }

    /// <summary>
    /// Builds an empty Home-route model with default queries, empty catalogs, an empty advisor and
    /// the current layouts projection.
    /// </summary>
    private PhoneUiStateCoordinator CreateInitialPhoneUiState()
    {
        _layouts.Refresh();
        var community = new CommunityScreenController().Current;
        var home = PhoneScreenProjectors.Home(new HomeProjectionInput(
            null,
            ManualSyncViewState.Idle,
            EmptyLiveContext(),
            0,
            0,
            0,
            0,
            0,
            null));
        var phone = new PhoneRecipeAvailabilityRead { State = PhoneRecipeAvailabilityState.Empty };
        var economics = new Dictionary<string, EconomicsResult>(StringComparer.Ordinal);
        var advisor = new AdvisorScreenViewModel(
            PhoneUiLoadState.Empty,
            null,
            Array.Empty<AdvisorDispatchViewModel>(),
            0,
            AdvisorDeliveryCapability.TileInboxOnly);
        return new PhoneUiStateCoordinator(new PhoneAppViewModel(
            PhoneUiRoute.Home,
            null,
            null,
            null,
            0,
            home,
            community,
            PhoneScreenProjectors.Discovered(Array.Empty<LocalMix>(), economics, RecipeCatalogQuery.Default, null),
            PhoneScreenProjectors.Saved(Array.Empty<LocalSavedRecipe>(), economics, RecipeCatalogQuery.Default, null),
            PhoneScreenProjectors.Phone(phone, RecipeCatalogQuery.Default, null),
            advisor,
            null,
            PhoneScreenProjectors.Pairing(null, 0L, null, null, null),
            PhoneScreenProjectors.Layouts(_layouts)));
    }

    private static LiveContextSnapshot EmptyLiveContext()
        => new(null, null, null, null);

    private static PhoneRecipeAvailabilityRead EmptyPhoneRecipes()
        => new() { State = PhoneRecipeAvailabilityState.Empty };

    /// <summary>
    /// The signature is existence, length and last-write ticks. Any exception counts as Missing, so
    /// a probe never throws.
    /// </summary>
    private static LocalFileSignature ProbeSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks)
                : LocalFileSignature.Missing;
        }
        catch
        {
            return LocalFileSignature.Missing;
        }
    }

    /// <summary>
    /// Without an advisor host, the cached view is returned, or the missing placeholder when none
    /// exists.
    /// </summary>
    private AdvisorDispatchesViewState OpenAdvisorDispatches()
    {
        if (_advisorDispatchesHost is not null)
        {
            _advisorDispatchesView = _advisorDispatchesHost.OpenInbox(DateTimeOffset.UtcNow);
        }
        return ToAppView(_advisorDispatchesView);
    }

    /// <summary>
    /// A null view maps to a Missing placeholder with no messages.
    /// </summary>
    private static AdvisorDispatchesViewState ToAppView(AdvisorDispatchesHostView view)
    {
        if (view is null)
        {
            return new AdvisorDispatchesViewState(
                AdvisorDispatchesReadState.Missing,
                Array.Empty<AdvisorDispatchMessage>(),
                null,
                0,
                "No Advisor Dispatches available yet.",
                false);
        }
        return new AdvisorDispatchesViewState(
            view.Cache.State,
            view.Cache.Messages,
            view.UiState,
            view.UnreadCount,
            view.Cache.StatusText,
            view.StorageAvailable);
    }

    /// <summary>
    /// If a request is not allowed, the current view is returned. Otherwise the state controller
    /// decides, and only a Queued result with a coordinator tries a manual sync; when that fails,
    /// the state becomes Unavailable but stays requestable.
    /// </summary>
    private ManualSyncViewState RequestManualSync(long baselineSequence)
    {
        var currentView = _manualSyncState.Current;
        if (!currentView.CanRequest)
        {
            return currentView;
        }

        var pending = _manualSyncState.Request(
            baselineSequence,
            _manualSyncPairingReady,
            DateTimeOffset.UtcNow);
        if (pending.State != ManualSyncState.Queued || _saveCompleteSync is null)
        {
            _manualSyncViewState = pending;
            return pending;
        }

        if (!_saveCompleteSync.TryRequestManual(_activeSaveFingerprint, out var requestId))
        {
            _manualSyncViewState = new ManualSyncViewState(
                ManualSyncState.Unavailable,
                "Unavailable",
                CanRequest: true);
            return _manualSyncViewState;
        }

        _manualSyncState.AttachRequest(requestId);
        _manualSyncRequestId = requestId;
        _manualSyncViewState = pending;
        return pending;
    }

    /// <summary>
    /// A visible pairing code or any pending, revoked or unlinked text means not ready. Otherwise a
    /// positive sequence or paired or synced text means ready; for example, sequence 0 with status
    /// "Paired" returns true.
    /// </summary>
    private static bool IsPairingReady(BridgeStatus status)
    {
        if (!string.IsNullOrEmpty(status.PairingCode))
        {
            return false;
        }

        var normalized = status.Status ?? "";
        if (normalized.Contains("Pairing pending", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Requesting pairing", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Pairing revoked", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Unlinked", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return status.Sequence > 0
               || normalized.Contains("Paired", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("synced", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("sync requested", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Results are taken for the active save, and each one is applied to its recipe card.
    /// </summary>
    private void PollSaveTrackResults(string activeSaveFingerprint)
    {
        if (_resultPoller is null)
        {
            return;
        }

        var results = _resultPoller.Take(
            activeSaveFingerprint,
            DateTimeOffset.UtcNow);

        foreach (var result in results)
        {
            ApplyRecipeActionOutcome(_phoneRecipeActions?.ApplyCommandResult(
                result.RequestId,
                result.Status));
        }
    }

    /// <summary>
    /// Until OnInitializeMelon creates the reader, the source is reported as unavailable and the
    /// fingerprint as null.
    /// </summary>
    private string ReadActiveSaveFingerprint(out string scopeSource)
    {
        if (_activeSaveScopeReader is null)
        {
            scopeSource = "unavailable";
            return null;
        }

        return _activeSaveScopeReader.Read(DateTimeOffset.UtcNow, out scopeSource);
    }

    private static (bool Available, string SaveDirectory, string Source) ReadActiveSaveDirectory()
    {
        if (!CurrentSaveSlotReader.TryReadActiveDirectory(out var saveDirectory, out var source))
        {
            return (false, null, source);
        }
        return (true, saveDirectory, source);
    }

    /// <summary>
    /// Reads the S1API assembly version, truncated to at most 64 characters; a blank or failed read
    /// gives "unknown".
    /// </summary>
    private static string ReadS1ApiVersion()
    {
        try
        {
            var version = typeof(LevelManager).Assembly.GetName().Version?.ToString();
            if (string.IsNullOrWhiteSpace(version))
            {
                return "unknown";
            }
            return version.Length <= 64 ? version : version[..64];
        }
        catch
        {
            return "unknown";
        }
    }
    /// <summary>
    /// Adapts a frame-number delegate to ILayoutFrameClock; the int frame count is widened to long.
    /// </summary>
    private sealed class UnityFrameClock : DraveVan.PhoneTile.Layouts.Engine.ILayoutFrameClock
    {
        private readonly Func<int> _readFrame;

        public UnityFrameClock(Func<int> readFrame)
        {
            _readFrame = readFrame;
        }

        public long Frame => _readFrame();
    }
}
