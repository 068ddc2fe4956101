/*
 * Runs the DraveVan phone tile as an S1API phone app: it builds a Home panel and one reusable List
 * panel inside the container S1API supplies, and serves as the render sink for both direct calls
 * and view models pushed through IPhoneUiRenderSink. Navigation goes through Go. When an external
 * navigation handler is installed, the route is handed to it and the sink methods draw the result
 * later; otherwise the local Show methods draw straight from cached state. Catalog lists come from
 * snapshots stored by SetPhoneUiCatalogSnapshot, and a snapshot counts only while its save
 * generation equals the current save fingerprint. Card indexes for economics, pending save or send
 * actions and saved keys live in shared collections that ClearListRows and SetSaveFingerprint
 * reset, and every user action leaves the tile through the action request delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile;

/// <summary>
/// Implements both sink interfaces, so the same object draws legacy snapshot data and projected
/// view models onto the one pair of persistent panels.
/// </summary>
public sealed class DraveVanApp : PhoneApp, IPhoneUiS1ApiRenderSink, IPhoneUiRenderSink
{
    /// <summary>
    /// The constructor logs this text and then throws it when the host decision is not S1Api, so
    /// the same explanation appears in the log and in the exception.
    /// </summary>
    internal const string SuppressedByHostMessage =
        "DraveVan is rendering through Sideload, so the legacy S1API tile is not registered. " +
        "This message is expected and can be ignored. To use the legacy UI instead, write the " +
        "single word s1api to %USERPROFILE%\\AppData\\LocalLow\\TVGS\\Schedule I\\" +
        "DraveVan\\phone-ui-host.txt and restart the game.";
    /// <summary>
    /// Set in OnCreatedUI and cleared in OnDestroyed, but only while it still refers to the
    /// instance being destroyed, so tearing down an older instance does not wipe a newer one.
    /// </summary>
    internal static DraveVanApp? Instance;
    /// <summary>
    /// While this is set, Go forwards every route to it and draws nothing itself, and
    /// PopulateRecipes skips drawing community cards.
    /// </summary>
    private Action<PhoneUiRoute>? _phoneUiNavigationHandler;
    /// <summary>
    /// Invoked at the end of PopulatePhoneRecipes on both the empty path and the populated path, so
    /// a listener learns that the Phone Recipes list has been drawn either way.
    /// </summary>
    private Action<PhoneUiRoute>? _phoneUiRoutePopulatedHandler;
    /// <summary>
    /// RecipeOpenAction needs this handler; without it, cards are created with no details action.
    /// </summary>
    private Action<string, PhoneUiRoute>? _phoneUiRecipeOpenHandler;
    /// <summary>
    /// OnBackClicked calls this only while the detail screen is shown; on every other screen Back
    /// goes to Home.
    /// </summary>
    private Action? _phoneUiRecipeReturnHandler;
    /// <summary>
    /// Reports screen activity from three facts: whether the container is active in the hierarchy,
    /// whether Phone Recipes is shown, and whether Advisor Dispatches is shown.
    /// </summary>
    internal ScreenActivityScreen? CurrentBridgeScreen =>
        ScreenActivityProjection.Project(
            _container != null && _container.activeInHierarchy,
            _screen == Screen.PhoneRecipes,
            _screen == Screen.AdvisorDispatches);
    internal bool IsOnScreen => _container != null && _container.activeInHierarchy;

    /// <summary>
    /// Static, so every instance shares one path built under the user profile folder.
    /// </summary>
    private static readonly string CommandPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "bridge-command.json");
    private static readonly BridgeCommandFileWriter CommandWriter = new(CommandPath);

    // Persistent Home panels (no rebuild) + a separate List panel.
    private GameObject? _container;
    private GameObject? _content;
    private GameObject? _homeView;
    private GameObject? _listView;
    private CanvasGroup? _homeVisibility;
    private CanvasGroup? _listVisibility;
    private GameObject? _filterRow;
    private CanvasGroup? _filterVisibility;
    /// <summary>
    /// Pairs each base filter with its button image so UpdateFilterButtonStyles can recolour the
    /// buttons without looking them up again.
    /// </summary>
    private readonly List<(DiscoveredMixBaseFilter Filter, Image Image)> _filterButtons = new();
    /// <summary>
    /// The button GameObjects that RebuildBaseFilterButtons destroys before it builds a new set.
    /// </summary>
    private readonly List<GameObject> _filterButtonObjects = new();
    /// <summary>
    /// Holds the selected base filter, the selected effect filter, the priced-only flag and the
    /// filter lists themselves; Refresh recomputes those lists from a set of mixes.
    /// </summary>
    private readonly DiscoveredMixFilterState _filterState = new();
    private DiscoveredMixBaseFilter SelectedBaseFilter => _filterState.SelectedBase;
    private string SelectedEffectFilter => _filterState.SelectedEffect;
    private bool PricedOnly => _filterState.PricedOnly;
    /// <summary>
    /// Each Show method and sink method sets this before drawing. Callbacks that arrive later
    /// (Render, ApplyEconomics, PopulateCommunityRecipes, RenderAdvisorDispatches, TickEconomics)
    /// check it to decide whether to redraw.
    /// </summary>
    private Screen _screen = Screen.Home;
    // Track whether we were on-screen so we can reset to Home when the
    // player reopens the tile (like other apps on the phone).
    private bool _wasVisible;
    private GameObject? _effectFilterRow;
    private CanvasGroup? _effectFilterVisibility;
    private GameObject? _effectFilterViewport;
    private GameObject? _effectFilterContent;
    private UnityEngine.UI.ScrollRect? _effectFilterScroll;
    private readonly List<(string Key, Image Image)> _effectFilterButtons = new();
    private readonly List<GameObject> _effectFilterButtonObjects = new();
    private Text? _statusText, _pairingText, _saveText;
    private Text? _latestText;
    private Text? _liveContextText;
    /// <summary>
    /// The last formatted live-context string. RenderLiveContext compares against it to skip
    /// updates that would not change the text.
    /// </summary>
    private string? _lastLiveContextRendered;
    private GameObject? _manualSyncButtonObject;
    private Button? _manualSyncButton;
    private Text? _manualSyncButtonText;
    /// <summary>
    /// Remembered so that building the Home panel and every ShowHome call can restore the sync
    /// button to the last state received.
    /// </summary>
    private ManualSyncViewState _lastManualSyncState = ManualSyncViewState.Idle;
    private GameObject? _unlinkButton;
    private GameObject? _pairingButton;
    /// <summary>
    /// Set from the Home view model. While it is non-null, ApplyStatus shows it in place of the
    /// bridge status line.
    /// </summary>
    private string? _homeActionMessage;
    private Text? _listHeading;
    private Text? _listStatus;
    private Text? _advisorUnreadText;
    private AdvisorDispatchesViewState? _advisorDispatchesView;
    private Func<AdvisorDispatchesViewState>? _advisorDispatchesOpenHandler;
    private List<CommunityMix>? _communityMixes;
    private string? _communityError;
    private CommunityScreenViewModel? _communityModel;
    private RecipeCatalogViewModel? _discoveredModel;
    private RecipeCatalogViewModel? _savedModel;
    private RecipeCatalogViewModel? _phoneModel;
    private AdvisorScreenViewModel? _advisorModel;
    private GameObject? _listContainer;
    private readonly List<GameObject> _listRows = new();
    /// <summary>
    /// Maps an economics cache key to every card showing that mix. One key can list several cards,
    /// because the same mix can appear more than once in a list.
    /// </summary>
    private readonly Dictionary<string, List<LocalMixCard>> _economicsCards = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by RecipeProjectionIdentity.ContentIdentity, so ApplyRecipeActionStatus can reach
    /// every card of one recipe content. ClearListRows empties it together with the rows.
    /// </summary>
    private readonly Dictionary<string, List<RecipeCardUi>> _cardsByRecipeId = new(StringComparer.Ordinal);
    /// <summary>
    /// Mixes whose save or send request was accepted, keyed by content identity. These entries
    /// survive list clears, so a pending mix keeps appearing and keeps its pending status until
    /// ApplyRecipeActionStatus reports that delivery is no longer in flight.
    /// </summary>
    private readonly Dictionary<string, LocalMix> _pendingActionMixes = new(StringComparer.Ordinal);
    /// <summary>
    /// Content identities of recipes already saved. PopulateDiscoveredMixes rebuilds this set from
    /// the saved snapshot, and accepted save requests add to it.
    /// </summary>
    private readonly HashSet<string> _savedRecipeKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// This snapshot and the two after it are read only while _phoneUiCatalogSaveGeneration equals
    /// _saveFingerprint; otherwise readers fall back to empty data.
    /// </summary>
    private IReadOnlyList<LocalMix> _phoneUiDiscoveredSnapshot = Array.Empty<LocalMix>();
    private IReadOnlyList<LocalSavedRecipe> _phoneUiSavedSnapshot = Array.Empty<LocalSavedRecipe>();
    private PhoneRecipeAvailabilityRead _phoneUiPhoneSnapshot = new()
    {
        State = PhoneRecipeAvailabilityState.Empty,
    };
    private ScrollRect? _mixScroll;
    /// <summary>
    /// NaN marks that no scroll position has been seen yet, so the first TickEconomics on a list
    /// screen always queues economics.
    /// </summary>
    private float _lastScrollPosition = float.NaN;
    /// <summary>
    /// Returns true when the request was accepted. RequestRecipeAction marks a card as pending only
    /// on true; the manual sync and unlink clicks ignore the result.
    /// </summary>
    private Func<PhoneUiQueuedAction, bool>? _actionRequest;
    /// <summary>
    /// Ties a list card to its mix and economics key, plus a render function that rebuilds the
    /// whole body text once an economics result arrives.
    /// </summary>
    private sealed class LocalMixCard
    {
        public string Key = "";
        public LocalMix Mix = new();
        public RecipeCardUi Ui = null!;
        public Func<EconomicsResult, string> Render = null!;
    }
    /// <summary>
    /// A texture and the sprite made from it, created together and destroyed together by the QR
    /// cache's disposer.
    /// </summary>
    private sealed record NativePairingQrImage(Texture2D Texture, Sprite Sprite);
    private Action<string>? _legacyRecoveryTarget;
    private LayoutsScreenViewModel? _legacyRecoveryModel;
    /// <summary>
    /// The interrupted layout entry whose confirmation is open. ShowLayouts reopens the
    /// confirmation while the refreshed model still lists this entry.
    /// </summary>
    private LayoutLegacyDescription? _legacyConfirmDescription;
    private GameObject? _legacyRecoveryButton;
    private LocalSavedRecipeStore? _savedRecipeStore;
    /// <summary>
    /// Holds either a fingerprint that passed SaveGenerationIdentity.IsV2Fingerprint or null.
    /// Equality with the catalog generation gates every snapshot read.
    /// </summary>
    private string? _saveFingerprint;
    /// <summary>
    /// The save generation that came with the last catalog snapshot. SetSaveFingerprint resets it
    /// to null so old snapshots stop applying.
    /// </summary>
    private string? _phoneUiCatalogSaveGeneration;
    private GameObject? _priceFilterGO;
    private Image? _priceFilterImage;
    private BridgeStatus? _lastStatus;
    private Sprite? _embeddedIconSprite;
    /// <summary>
    /// The factory decodes the model's QR data URI into a native image, and the disposer destroys
    /// the sprite and then its texture when an image is replaced or disposed.
    /// </summary>
    private readonly PhonePairingQrImageCache<NativePairingQrImage> _pairingQrImage =
        new((uri, dimension) => CreatePairingQrImage(uri, dimension), image =>
        {
            UnityEngine.Object.Destroy(image.Sprite);
            UnityEngine.Object.Destroy(image.Texture);
        });
    /// <summary>
    /// Throwing here stops S1API from creating the app whenever another UI host was chosen. The
    /// message is logged first so the refusal is visible in the log.
    /// </summary>
    public DraveVanApp()
    {
        if (PhoneUiHostRuntime.Decision.Host != PhoneUiHost.S1Api)
        {
            MelonLogger.Msg(SuppressedByHostMessage);
            throw new NotSupportedException(SuppressedByHostMessage);
        }
    }

    internal void DisposePairingQr() => _pairingQrImage.Dispose();

    /// <summary>
    /// Frees the cached QR texture and sprite before detaching the static instance and running the
    /// base teardown.
    /// </summary>
    protected override void OnDestroyed()
    {
        DisposePairingQr();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
        base.OnDestroyed();
    }

    internal void ObservePairingQr(PairingScreenViewModel model) => _pairingQrImage.Set(model);

    /// <summary>
    /// Accepts only a PNG data URI, decodes its base64 payload into a texture, and requires the
    /// image to be square at exactly the expected size. With dimension 256, a 256x256 PNG passes
    /// and a 256x255 PNG throws. Any failure destroys the texture before rethrowing, so a rejected
    /// image leaves no texture behind.
    /// </summary>
    private static NativePairingQrImage CreatePairingQrImage(string uri, int dimension)
    {
        const string Prefix = "data:image/png;base64,";
        if (!uri.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new FormatException();
        }
        // A 2x2 placeholder; ImageConversion.LoadImage resizes it to the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(
                    texture,
                    Convert.FromBase64String(uri[Prefix.Length..]))
                || texture.width != dimension
                || texture.height != dimension)
            {
                throw new InvalidOperationException();
            }
            texture.name = "DraveVan pairing QR";
            // Point filtering and clamping keep the QR modules hard-edged, with no blur or
            // wrap-around at the borders.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, dimension, dimension),
                new Vector2(0.5f, 0.5f),
                100);
            return new NativePairingQrImage(texture, sprite);
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Stores the model in the cache first, then adds a QR panel only when the list exists, a
    /// decoded image is current and the model gives a dimension.
    /// </summary>
    private void AddPairingQr(PairingScreenViewModel model)
    {
        _pairingQrImage.Set(model);
        if (_listContainer == null
            || _pairingQrImage.Current is not { } image
            || model.QrDimension is not { } dimension)
        {
            return;
        }

        GameObject panel = UIFactory.Panel(
            "PairingQr",
            _listContainer.transform,
            Color.white);
        LayoutElement layout = panel.AddComponent<LayoutElement>();
        // Minimum and preferred sizes both equal the QR dimension, and flexible sizes are zero, so
        // the layout group cannot stretch or squeeze the code.
        layout.minWidth = layout.preferredWidth = dimension;
        layout.minHeight = layout.preferredHeight = dimension;
        layout.flexibleWidth = layout.flexibleHeight = 0f;
        RectTransform rect = panel.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(dimension, dimension);
        Image imageComponent = panel.GetComponent<Image>();
        imageComponent.sprite = image.Sprite;
        imageComponent.color = Color.white;
        imageComponent.preserveAspect = true;
        // Turning off raycasts keeps the image from taking clicks meant for the list behind it.
        imageComponent.raycastTarget = false;
        // Tracked with the other rows so the next list clear accounts for it.
        _listRows.Add(panel);
    }

    protected override string AppName { get { return "DraveVan"; } }
    protected override string AppTitle { get { return "DraveVan"; } }  // shown on phone icon + title bar
    protected override string IconLabel { get { return "DraveVan"; } }
    protected override string IconFileName { get { return "dravevan_icon.png"; } }
    /// <summary>
    /// Loads the embedded icon resource once and caches the sprite. A missing resource, an
    /// undecodable image or an exception returns null, and no sprite is cached, so the next read
    /// tries again. A warning is logged only for exceptions.
    /// </summary>
    protected override Sprite IconSprite
    {
        get
        {
            if (_embeddedIconSprite != null) return _embeddedIconSprite;
            try
            {
                var assembly = typeof(DraveVanApp).Assembly;
                using var stream = assembly.GetManifestResourceStream("DraveVan.PhoneTile.Assets.dravevan.icon.png");
                if (stream == null) return null!;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                var texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, ms.ToArray()))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null!;
                }
                _embeddedIconSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                return _embeddedIconSprite;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"DraveVan could not load its embedded phone icon: {ex.Message}");
                return null!;
            }
        }
    }

    /// <summary>
    /// Called once by S1API when it creates the phone UI. Build the persistent
    /// Home panels here; the List panel is built the first time it's needed.
    /// </summary>
    protected override void OnCreatedUI(GameObject container)
    {
        _container = container;
        Instance = this;
        _screen = Screen.Home;
        BuildPersistentUi();
        ShowHome();
    }

    /// <summary>
    /// Called every frame by the mod. When the phone's visibility flips from
    /// hidden to visible (player reopened the tile), reset back to Home so
    /// the user always starts from a clean landing page.
    /// </summary>
    public void TickVisibility()
    {
        if (_container == null) return;
        bool visible = _container.activeInHierarchy;
        if (PhoneTileNavigationState.ShouldReturnHome(_wasVisible, visible, _screen == Screen.Home))
        {
            GoHome();
        }
        _wasVisible = visible;
    }

    // ---------------- Navigation ----------------

    private void GoHome()
    {
        Go(Screen.Home);
    }
    private void GoCommunity()
    {
        Go(Screen.Community);
    }
    private void GoDiscoveredMixes()
    {
        Go(Screen.DiscoveredMixes);
    }
    private void GoSavedRecipes()
    {
        Go(Screen.SavedRecipes);
    }
    private void GoPhoneRecipes()
    {
        Go(Screen.PhoneRecipes);
    }
    private void GoAdvisorDispatches()
    {
        Go(Screen.AdvisorDispatches);
    }
    /// <summary>
    /// Logs the move and then offers the route to the navigation handler. When a handler exists,
    /// control returns at once and drawing waits for a sink call. Without one, the switch draws
    /// locally: Detail and Pairing throw, because they need a projected model, and LayoutRecovery
    /// has no case and is drawn only through ShowLayouts.
    /// </summary>
    private void Go(Screen screen)
    {
        PhoneTileMod.LogNavigation(_screen, screen);
        _phoneUiNavigationHandler?.Invoke(ToRoute(screen));
        if (_phoneUiNavigationHandler != null)
        {
            return;
        }
        switch (screen)
        {
            case Screen.Home: ShowHome(); break;
            case Screen.Community: ShowCommunity(); break;
            case Screen.DiscoveredMixes: ShowDiscoveredMixes(); break;
            case Screen.SavedRecipes: ShowSavedRecipes(); break;
            case Screen.PhoneRecipes: ShowPhoneRecipes(); break;
            case Screen.AdvisorDispatches: ShowAdvisorDispatches(); break;
            case Screen.RecipeDetail:
            case Screen.Pairing: throw new InvalidOperationException(
                "Supporting routes require a shared phone snapshot.");
        }
    }

    /// <summary>
    /// This setter and the ones below reject null, so clearing a handler is done only through the
    /// matching Clear method.
    /// </summary>
    internal void SetPhoneUiNavigationHandler(Action<PhoneUiRoute> handler) =>
        _phoneUiNavigationHandler = handler ?? throw new ArgumentNullException(nameof(handler));

    internal void ClearPhoneUiNavigationHandler() =>
        _phoneUiNavigationHandler = null;

    internal void SetPhoneUiRoutePopulatedHandler(Action<PhoneUiRoute> handler) =>
        _phoneUiRoutePopulatedHandler = handler ?? throw new ArgumentNullException(nameof(handler));

    internal void ClearPhoneUiRoutePopulatedHandler() =>
        _phoneUiRoutePopulatedHandler = null;

    internal void SetPhoneUiRecipeNavigationHandlers(
        Action<string, PhoneUiRoute> openRecipe,
        Action returnFromRecipe)
    {
        _phoneUiRecipeOpenHandler = openRecipe ?? throw new ArgumentNullException(nameof(openRecipe));
        _phoneUiRecipeReturnHandler = returnFromRecipe ?? throw new ArgumentNullException(nameof(returnFromRecipe));
    }

    internal void ClearPhoneUiRecipeNavigationHandlers()
    {
        _phoneUiRecipeOpenHandler = null;
        _phoneUiRecipeReturnHandler = null;
    }

    /// <summary>
    /// LayoutRecovery maps to the Layouts route; any value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static PhoneUiRoute ToRoute(Screen screen) => screen switch
    {
        Screen.Home => PhoneUiRoute.Home,
        Screen.Community => PhoneUiRoute.Community,
        Screen.DiscoveredMixes => PhoneUiRoute.DiscoveredMixes,
        Screen.SavedRecipes => PhoneUiRoute.SavedRecipes,
        Screen.PhoneRecipes => PhoneUiRoute.PhoneRecipes,
        Screen.AdvisorDispatches => PhoneUiRoute.AdvisorDispatches,
        Screen.RecipeDetail => PhoneUiRoute.RecipeDetail,
        Screen.Pairing => PhoneUiRoute.Pairing,
        Screen.LayoutRecovery => PhoneUiRoute.Layouts,
        _ => throw new ArgumentOutOfRangeException(nameof(screen)),
    };

    /// <summary>
    /// On the detail screen, Back returns through the recipe return handler when one is set, so the
    /// caller can restore the list the recipe was opened from.
    /// </summary>
    private void OnBackClicked()
    {
        if (_screen == Screen.RecipeDetail && _phoneUiRecipeReturnHandler != null)
        {
            _phoneUiRecipeReturnHandler();
            return;
        }
        GoHome();
    }

    // ---------------- UI build ----------------

    private void BuildPersistentUi()
    {
        if (_container == null) return;

        _content = UIFactory.Panel("DraveVanContent", _container.transform, Bg, null, null, true);
        _homeView = UIFactory.Panel("HomeView", _content.transform, Bg, null, null, true);
        _listView = UIFactory.Panel("ListView", _content.transform, Bg, null, null, true);
        _homeVisibility = _homeView.AddComponent<CanvasGroup>();
        _listVisibility = _listView.AddComponent<CanvasGroup>();
        PackTop(_homeView);
        PackTop(_listView);

        BuildHome(_homeView);
        BuildList(_listView);
    }

    /// <summary>
    /// PackTop gives the panel a vertical layout, so children stack in the order they are created
    /// here, from heading to Unlink button.
    /// </summary>
    private void BuildHome(GameObject panel)
    {
        SetHeight(UIFactory.Text("Heading", "DraveVan", panel.transform,
            fontSize: 28, anchor: TextAnchor.UpperCenter, style: FontStyle.Normal).gameObject, 42f);

        _statusText = UIFactory.Text("Status", "Connecting to DraveVan...", panel.transform,
            fontSize: 18, anchor: TextAnchor.UpperCenter);
        SetHeight(_statusText.gameObject, 28f);

        _pairingText = UIFactory.Text("Pairing", "", panel.transform,
            fontSize: 22, anchor: TextAnchor.UpperCenter);
        SetHeight(_pairingText.gameObject, 30f);

        _saveText = UIFactory.Text("Save", "", panel.transform,
            fontSize: 14, anchor: TextAnchor.UpperCenter);
        SetHeight(_saveText.gameObject, 22f);

        _latestText = UIFactory.Text("Latest", "", panel.transform,
            fontSize: 14, anchor: TextAnchor.UpperCenter);
        SetHeight(_latestText.gameObject, 22f);

        _liveContextText = UIFactory.Text("LiveContext", "", panel.transform,
            fontSize: 14, anchor: TextAnchor.UpperCenter);
        // The live-context line starts collapsed and inactive; RenderLiveContext gives it height
        // only when there is text to show.
        SetHeight(_liveContextText.gameObject, 0f);
        _liveContextText.gameObject.SetActive(false);

        var (manualSyncGo, manualSyncBtn, manualSyncLbl) = UIFactory.RoundedButtonWithLabel(
            "ManualSyncButton", "Sync Now", panel.transform,
            new Color(0.18f, 0.30f, 0.38f), 160, 32, fontSize: 14, textColor: Color.white);
        ButtonUtils.AddListener(manualSyncBtn, OnManualSyncClicked);
        SetHeight(manualSyncGo, 34f);
        _manualSyncButtonObject = manualSyncGo;
        _manualSyncButton = manualSyncBtn;
        _manualSyncButtonText = manualSyncLbl;
        // Applies any sync state received before the UI existed, so the button does not start with
        // a stale label.
        RenderManualSync(_lastManualSyncState);

        var (pairingGo, pairingBtn, _) = UIFactory.RoundedButtonWithLabel(
            "PairingButton", "Pair phone", panel.transform,
            new Color(0.18f, 0.30f, 0.38f), 160, 32, fontSize: 14, textColor: Color.white);
        ButtonUtils.AddListener(pairingBtn, () => Go(Screen.Pairing));
        SetHeight(pairingGo, 34f);
        // Hidden until a Home model says pairing can be opened.
        pairingGo.SetActive(false);
        _pairingButton = pairingGo;

        var (legacyRecoveryGo, legacyRecoveryBtn, _) = UIFactory.RoundedButtonWithLabel(
            "LayoutRecoveryButton", "Layout recovery", panel.transform,
            new Color(0.35f, 0.22f, 0.12f), 200, 32, fontSize: 14, textColor: Color.white);
        ButtonUtils.AddListener(legacyRecoveryBtn, () => Go(Screen.LayoutRecovery));
        SetHeight(legacyRecoveryGo, 34f);
        legacyRecoveryGo.SetActive(false);
        _legacyRecoveryButton = legacyRecoveryGo;

        RecipeDestinationCardUi.Create(
            "CommunityRecipesDestination",
            "Community Recipes",
            "Browse public mixes",
            panel.transform,
            new Color(0.16f, 0.28f, 0.36f),
            GoCommunity);

        RecipeDestinationCardUi.Create(
            "DiscoveredMixesDestination",
            "Discovered Mixes",
            "Found in this game save",
            panel.transform,
            new Color(0.16f, 0.32f, 0.23f),
            GoDiscoveredMixes);

        RecipeDestinationCardUi.Create(
            "SavedRecipesDestination",
            "Saved Recipes",
            "Recipes you chose to keep",
            panel.transform,
            new Color(0.18f, 0.29f, 0.35f),
            GoSavedRecipes);

        RecipeDestinationCardUi.Create(
            "PhoneRecipesDestination",
            "Phone Recipes",
            "Sent from the DraveVan app",
            panel.transform,
            new Color(0.16f, 0.27f, 0.36f),
            GoPhoneRecipes);

        AdvisorDispatchesDestinationCard advisorDestination =
            AdvisorDispatchesDestinationCardUi.Create(
                panel.transform,
                GoAdvisorDispatches);
        _advisorUnreadText = advisorDestination.UnreadText;
        // Seeds the unread badge from the cached view, or from an empty Missing view when none has
        // arrived yet.
        RenderAdvisorDispatches(
            _advisorDispatchesView ?? new(
                AdvisorDispatchesReadState.Missing,
                Array.Empty<AdvisorDispatchMessage>(),
                null,
                0,
                "No Advisor Dispatches available yet.",
                false));

        var (unlinkGo, unlinkBtn, _) = UIFactory.RoundedButtonWithLabel(
            "UnlinkButton", "Unlink", panel.transform,
            new Color(0.45f, 0.18f, 0.18f), 180, 40, fontSize: 16, textColor: Color.white);
        ButtonUtils.AddListener(unlinkBtn, OnUnlinkClicked);
        SetHeight(unlinkGo, 42f);
        _unlinkButton = unlinkGo;

        // Applies a status that arrived before the UI was built; when none has arrived,
        // ApplyStatus does nothing.
        ApplyStatus(_lastStatus);
    }

    /// <summary>
    /// Children are created in layout order: heading, Back, status line, base filters, effect
    /// filters, then the scroll list that takes the remaining height.
    /// </summary>
    private void BuildList(GameObject panel)
    {
        _listHeading = UIFactory.Text("ListHeading", "", panel.transform,
            fontSize: 24, anchor: TextAnchor.UpperCenter, style: FontStyle.Normal);
        SetHeight(_listHeading.gameObject, 36f);

        var (backGo, backBtn, _) = UIFactory.RoundedButtonWithLabel(
            "BackButton", "Back", panel.transform,
            new Color(0.25f, 0.27f, 0.32f), 130, 40, fontSize: 16, textColor: Color.white);
        ButtonUtils.AddListener(backBtn, OnBackClicked);
        SetHeight(backGo, 40f);

        _listStatus = UIFactory.Text("ListStatus", "", panel.transform,
            fontSize: 15, anchor: TextAnchor.UpperCenter);
        SetHeight(_listStatus.gameObject, 24f);

        // The filter state is computed from an empty mix list here, so the first filter rows
        // reflect no mixes until a catalog is shown.
        _filterState.Refresh(Array.Empty<LocalMix>());
        BuildFilterRow(panel);
        BuildEffectFilterRow(panel);
        BuildScrollList(panel);
    }

    // ---------------- Screen switching ----------------

    private void ShowHome()
    {
        _screen = Screen.Home;
        SetViewVisible(_homeVisibility, true);
        SetViewVisible(_listVisibility, false);
        ApplyStatus(_lastStatus);
        RenderManualSync(_lastManualSyncState);
        if (_advisorUnreadText != null && _advisorDispatchesView != null)
        {
            AdvisorDispatchesDestinationCardUi.SetUnreadCount(
                _advisorUnreadText,
                _advisorDispatchesView.UnreadCount);
        }
    }
    /// <summary>
    /// Starts a community fetch each time the screen opens. The result comes back through
    /// PopulateRecipes, which draws it only if this screen is still shown.
    /// </summary>
    private void ShowCommunity()
    {
        _screen = Screen.Community;
        ShowList("Community Recipes");
        SetFilterVisible(false);
        if (_listStatus != null) _listStatus.text = "Loading community recipes...";
        RecipeService.BeginFetch();
    }
    private void ShowDiscoveredMixes()
    {
        _screen = Screen.DiscoveredMixes;
        ShowList("Discovered Mixes");
        SetFilterVisible(true);
        PopulateDiscoveredMixes();
    }

    private void ShowSavedRecipes()
    {
        _screen = Screen.SavedRecipes;
        ShowList("Saved Recipes");
        SetFilterVisible(false);
        PopulateSavedRecipes();
    }

    private void ShowPhoneRecipes()
    {
        _screen = Screen.PhoneRecipes;
        ShowList("Phone Recipes");
        SetFilterVisible(false);
        PopulatePhoneRecipes();
    }

    /// <summary>
    /// An open handler's fresh view takes precedence over the cached view. Since _screen is already
    /// set, RenderAdvisorDispatches both stores the view and draws the list.
    /// </summary>
    private void ShowAdvisorDispatches()
    {
        _screen = Screen.AdvisorDispatches;
        ShowList("Advisor Dispatches");
        SetFilterVisible(false);
        AdvisorDispatchesViewState? view =
            _advisorDispatchesOpenHandler?.Invoke() ?? _advisorDispatchesView;
        if (view != null)
        {
            RenderAdvisorDispatches(view);
        }
    }

    public void SetAdvisorDispatchesView(AdvisorDispatchesViewState view)
    {
        _advisorDispatchesView = view;
    }

    public void SetAdvisorDispatchesOpenHandler(Func<AdvisorDispatchesViewState> handler)
    {
        _advisorDispatchesOpenHandler = handler;
    }

    /// <summary>
    /// Stores the view and updates the badge on every call, but rebuilds list rows only while
    /// Advisor Dispatches is the current screen.
    /// </summary>
    public void RenderAdvisorDispatches(AdvisorDispatchesViewState view)
    {
        SetAdvisorDispatchesView(view);
        if (_advisorUnreadText != null)
        {
            AdvisorDispatchesDestinationCardUi.SetUnreadCount(_advisorUnreadText, view.UnreadCount);
        }
        if (_screen == Screen.AdvisorDispatches)
        {
            PopulateAdvisorDispatches();
        }
    }

    /// <summary>
    /// Messages are checked against the advisor model only when a model exists and lists every
    /// message id. The status line shows the view's own text when there are no messages, and a
    /// fixed label otherwise.
    /// </summary>
    private void PopulateAdvisorDispatches()
    {
        ClearListRows();
        AdvisorDispatchesViewState? view = _advisorDispatchesView;
        if (view == null) return;
        bool hasModel = _advisorModel != null
            && CoversAdvisorDispatches(_advisorModel, view.Messages);

        if (_listStatus != null)
        {
            _listStatus.text = view.Messages.Count == 0
                ? view.StatusText
                : "Incoming only";
        }

        for (int i = 0; i < view.Messages.Count; i++)
        {
            AdvisorDispatchMessage entry = view.Messages[i];
            if (hasModel && !ContainsAdvisorDispatch(_advisorModel!, entry.Id)) continue;
            // Each card shows persona and local timestamp on the first line, then the headline,
            // then the body.
            string text =
                $"{entry.PersonaLabel} - " +
                $"{entry.LocalTimestamp}\n{entry.Headline}\n{entry.Body}";
            AddCard($"AdvisorDispatch{i}", text);
        }
    }

    /// <summary>
    /// Needs a loaded save, because the store exists only for a valid fingerprint. The saved
    /// snapshot is copied into a new list, so the removal below never changes the cached snapshot.
    /// </summary>
    private void PopulateSavedRecipes()
    {
        ClearListRows();
        if (_savedRecipeStore == null)
        {
            if (_listStatus != null) _listStatus.text = "Load a game save before using saved recipes.";
            return;
        }

        List<LocalSavedRecipe> recipes = string.Equals(
            _phoneUiCatalogSaveGeneration,
            _saveFingerprint,
            StringComparison.Ordinal)
            ? new List<LocalSavedRecipe>(_phoneUiSavedSnapshot)
            : new List<LocalSavedRecipe>();
        if (CatalogApplies(_savedModel, RecipeSource.Saved)
            && CoversRecipes(_savedModel!, recipes, recipe => recipe.RecipeId))
        {
            recipes.RemoveAll(recipe => !ContainsRecipe(_savedModel!, recipe.RecipeId));
        }
        if (recipes.Count == 0)
        {
            if (_listStatus != null)
                _listStatus.text = "No recipes saved in the tile yet.\nUse Save Recipe on a discovered in-game mix.";
            return;
        }

        if (_listStatus != null)
        {
            string save = _saveFingerprint ?? "current save";
            // Singular and plural follow the count: one recipe reads "1 private recipe saved for"
            // and the save, two read "2 private recipes saved for".
            _listStatus.text = $"{recipes.Count} private recipe{(recipes.Count == 1 ? "" : "s")} saved for {save}";
        }

        for (int i = 0; i < recipes.Count; i++)
        {
            LocalSavedRecipe recipe = recipes[i];
            LocalMix mix = SavedRecipeAsMix(recipe);
            string key = EconomicsService.CacheKey(mix);
            // A cached economics result is shown at once; otherwise the card shows pending text
            // until ApplyEconomics finds it through the registered economics card.
            string economicsText = EconomicsService.TryGetCached(key, out EconomicsResult result)
                ? EconomicsText(result)
                : RecipeCardPresentation.FormatEconomicsPending();
            RecipeCardUi card = AddCard($"SavedRecipe{i}", BuildSavedRecipeCard(recipe, mix, economicsText),
                RecipeOpenAction(recipe.RecipeId, PhoneUiRoute.SavedRecipes));
            RegisterEconomicsCard(new LocalMixCard
            {
                Key = key,
                Mix = mix,
                Ui = card,
                Render = result => BuildSavedRecipeCard(recipe, mix, EconomicsText(result)),
            });
        }
        // Queues economics only for the card window near the current scroll position, not for
        // every saved recipe.
        QueueVisibleEconomics();
    }

    /// <summary>
    /// applyModel lets a caller skip the phone catalog model and list every snapshot recipe. A
    /// snapshot from another save generation is treated as an Empty read with no recipes.
    /// </summary>
    private void PopulatePhoneRecipes(bool applyModel = true)
    {
        ClearListRows();
        PhoneRecipeAvailabilityRead phone = string.Equals(
            _phoneUiCatalogSaveGeneration,
            _saveFingerprint,
            StringComparison.Ordinal)
            ? _phoneUiPhoneSnapshot
            : new PhoneRecipeAvailabilityRead
            {
                State = PhoneRecipeAvailabilityState.Empty,
            };
        if (phone.Snapshot == null)
        {
            if (_listStatus != null)
            {
                // Expired gets its own advice to resend from the app; every other state without a
                // snapshot gets the generic "nothing available" text.
                _listStatus.text = phone.State == PhoneRecipeAvailabilityState.Expired
                    ? "Phone recipes expired. Open the app and send them again."
                    : "No private phone recipes are available yet.\nSend an individual saved recipe from the app.";
            }
            _phoneUiRoutePopulatedHandler?.Invoke(PhoneUiRoute.PhoneRecipes);
            return;
        }

        if (_listStatus != null)
        {
            // The state picks the suffix. Offline and Stale explain why the data may be old; any
            // other state reads as a live private snapshot.
            string availability = phone.State == PhoneRecipeAvailabilityState.Offline
                ? "Offline; showing the last fetched private snapshot."
                : phone.State == PhoneRecipeAvailabilityState.Stale
                    ? "Showing stale recipes; reconnect the paired bridge to refresh."
                    : "Private recipes from your paired phone";
            _listStatus.text =
                $"{phone.Snapshot.Recipes.Count} recipe{(phone.Snapshot.Recipes.Count == 1 ? "" : "s")}" +
                $" - {availability}";
        }

        // Rows are checked against the phone model only when filtering is requested, the model
        // belongs to this source and save, and the model lists every snapshot recipe id.
        bool hasModel = applyModel
            && CatalogApplies(_phoneModel, RecipeSource.Phone)
            && CoversRecipes(_phoneModel!, phone.Snapshot.Recipes, recipe => recipe.RecipeId);
        for (int i = 0; i < phone.Snapshot.Recipes.Count; i++)
        {
            BridgePhoneRecipe recipe = phone.Snapshot.Recipes[i];
            if (hasModel && !ContainsRecipe(_phoneModel!, recipe.RecipeId)) continue;
            AddCard($"PhoneRecipe{i}", BuildPhoneRecipeCard(recipe, phone.State),
                RecipeOpenAction(recipe.RecipeId, PhoneUiRoute.PhoneRecipes));
        }
        _phoneUiRoutePopulatedHandler?.Invoke(PhoneUiRoute.PhoneRecipes);
    }

    /// <summary>
    /// Builds the list from the discovered snapshot plus any pending-action mixes it lacks,
    /// rebuilds the saved-key set from the saved snapshot, then applies the filter state. Each mix
    /// is tested with hasPrice taken from the economics cache, so the priced-only filter passes
    /// only mixes whose cached result is available.
    /// </summary>
    private void PopulateDiscoveredMixes()
    {
        ClearListRows();
        bool snapshotApplies = string.Equals(
            _phoneUiCatalogSaveGeneration,
            _saveFingerprint,
            StringComparison.Ordinal);
        var mixes = snapshotApplies
            ? new List<LocalMix>(_phoneUiDiscoveredSnapshot)
            : new List<LocalMix>();
        IncludePendingSaveTrackMixes(mixes);
        // The saved keys are rebuilt on every populate, so a save reported by a new snapshot turns
        // its card to Saved without keeping stale keys from an older save.
        _savedRecipeKeys.Clear();
        if (_savedRecipeStore != null && snapshotApplies)
        {
            foreach (LocalSavedRecipe saved in _phoneUiSavedSnapshot)
            {
                _savedRecipeKeys.Add(RecipeProjectionIdentity.ContentIdentity(saved));
            }
        }

        if (mixes.Count == 0)
        {
            if (_listStatus != null) _listStatus.text = "No discovered mixes found yet.\nMake a mix at the station, then check back.";
            return;
        }

        var visible = new List<LocalMix>();
        bool hasModel = CatalogApplies(_discoveredModel, RecipeSource.Discovered)
            && CoversRecipes(_discoveredModel!, mixes, mix => RecipeProjectionIdentity.SavedRecipeId(mix.Base, mix.Ingredients));
        foreach (LocalMix mix in mixes)
        {
            if (hasModel && !ContainsRecipe(_discoveredModel!,
                RecipeProjectionIdentity.SavedRecipeId(mix.Base, mix.Ingredients))) continue;
            bool hasPrice = EconomicsService.TryGetCached(
                EconomicsService.CacheKey(mix),
                out EconomicsResult priceResult) && priceResult.Available;
            if (_filterState.Matches(mix, hasPrice)) visible.Add(mix);
        }
        if (_listStatus != null)
        {
            // Empty-result messages are checked in order: effect filter, then base filter, then
            // priced-only. Only the first active filter is named.
            if (visible.Count == 0 && SelectedEffectFilter != "")
            {
                _listStatus.text = "No mixes match \"" + ObservedEffects.FilterLabel(SelectedEffectFilter) + "\".\nClear the effect filter to see all observed mixes.";
            }
            else if (visible.Count == 0 && SelectedBaseFilter != DiscoveredMixBaseFilter.All)
            {
                _listStatus.text = "No mixes match this base filter.";
            }
            else if (visible.Count == 0 && PricedOnly)
            {
                _listStatus.text = "No priced mixes are available yet.";
            }
            else if (PricedOnly)
            {
                // Counts compare visible mixes with all candidates. For example, 3 priced out of
                // 10 candidates reads "3 priced of 10 mixes".
                _listStatus.text = $"{visible.Count} priced of {mixes.Count} mixes";
            }
            else if (SelectedBaseFilter == DiscoveredMixBaseFilter.All)
            {
                _listStatus.text = $"{visible.Count} mixes from your save";
            }
            else
            {
                _listStatus.text = $"{visible.Count} of {mixes.Count} mixes";
            }
        }

        for (int i = 0; i < visible.Count; i++)
        {
            AddLocalMixCard($"DiscoveredMix{i}", visible[i]);
        }
        QueueVisibleEconomics();
    }

    /// <summary>Adds mixes with a pending save or send action that the
    /// catalog snapshot does not list yet.
    /// </summary>
    private void IncludePendingSaveTrackMixes(List<LocalMix> mixes)
    {
        foreach (LocalMix pending in new List<LocalMix>(_pendingActionMixes.Values))
        {
            string key = RecipeProjectionIdentity.ContentIdentity(pending.Base, pending.Ingredients);
            bool present = false;
            for (int i = 0; i < mixes.Count; i++)
            {
                if (string.Equals(
                    RecipeProjectionIdentity.ContentIdentity(mixes[i].Base, mixes[i].Ingredients),
                    key,
                    StringComparison.Ordinal))
                {
                    present = true;
                    break;
                }
            }
            if (!present) mixes.Add(pending);
        }
    }

    /// <summary>
    /// Switches to the List panel and clears the previous rows, so each caller starts from an empty
    /// list with a new heading.
    /// </summary>
    private void ShowList(string title)
    {
        SetViewVisible(_homeVisibility, false);
        SetViewVisible(_listVisibility, true);
        if (_listHeading != null) _listHeading.text = title;
        ClearListRows();
    }

    /// <summary>
    /// The row's background image is transparent and ignores raycasts, so it never blocks clicks on
    /// the filter buttons inside it.
    /// </summary>
    private void BuildFilterRow(GameObject panel)
    {
        _filterRow = UIFactory.Panel("BaseFilters", panel.transform, Color.clear);
        var background = _filterRow.GetComponent<UnityEngine.UI.Image>();
        if (background != null) background.raycastTarget = false;
        _filterVisibility = _filterRow.AddComponent<CanvasGroup>();
        UIFactory.HorizontalLayoutOnGO(_filterRow, 6, 0, 0, 0, 0, TextAnchor.MiddleCenter);
        SetHeight(_filterRow, 38f);
        RebuildBaseFilterButtons();
    }

    /// <summary>
    /// Destroys the old buttons and then builds one button per base filter from the current filter
    /// state. Only buttons that have an image are added to the styling list. The priced button is
    /// not tracked in these lists, so it survives a rebuild.
    /// </summary>
    private void RebuildBaseFilterButtons()
    {
        foreach (var button in _filterButtonObjects)
            UnityEngine.Object.Destroy(button);
        _filterButtonObjects.Clear();
        _filterButtons.Clear();
        if (_filterRow == null) return;

        foreach (DiscoveredMixBaseFilter filter in _filterState.BaseFilters)
        {
            DiscoveredMixBaseFilter selectedFilter = filter;
            var (go, btn, _) = UIFactory.RoundedButtonWithLabel($"{filter}Filter",
                DiscoveredMixFilterCatalog.FilterLabel(filter), _filterRow.transform,
                new Color(0.23f, 0.28f, 0.36f), 82, 32, fontSize: 14, textColor: Color.white);
            ButtonUtils.AddListener(btn, () => SelectFilter(selectedFilter));
            SetHeight(go, 32f);
            _filterButtonObjects.Add(go);
            if (btn.image != null) _filterButtons.Add((filter, btn.image));
        }
        UpdateFilterButtonStyles();
    }

    /// <summary>
    /// Builds a horizontally scrolling strip. The viewport fills the row and clips with RectMask2D.
    /// The content is anchored and pivoted at the left middle so it grows to the right, and a
    /// ContentSizeFitter sizes its width to the pills' preferred width, which sets the clamped
    /// scroll range.
    /// </summary>
    private void BuildEffectFilterRow(GameObject panel)
    {
        _effectFilterRow = UIFactory.Panel("EffectFilters", panel.transform, Color.clear);
        _effectFilterVisibility = _effectFilterRow.AddComponent<CanvasGroup>();
        SetHeight(_effectFilterRow, 38f);

        _effectFilterViewport = UIFactory.Panel("EffectFilterViewport", _effectFilterRow.transform, Color.clear);
        RectTransform viewportRect = _effectFilterViewport!.GetComponent<RectTransform>();
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        viewportRect.offsetMin = Vector2.zero;
        viewportRect.offsetMax = Vector2.zero;

        _effectFilterViewport.AddComponent<RectMask2D>();
        _effectFilterScroll = _effectFilterViewport.AddComponent<UnityEngine.UI.ScrollRect>();
        _effectFilterScroll!.horizontal = true;
        _effectFilterScroll.vertical = false;
        _effectFilterScroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
        _effectFilterScroll.viewport = viewportRect;
        _effectFilterScroll.scrollSensitivity = 40f;

        _effectFilterContent = UIFactory.Panel("EffectFilterContent", _effectFilterViewport.transform, Color.clear);
        RectTransform contentRect = _effectFilterContent!.GetComponent<RectTransform>();
        contentRect.anchorMin = new Vector2(0f, 0.5f);
        contentRect.anchorMax = new Vector2(0f, 0.5f);
        contentRect.pivot = new Vector2(0f, 0.5f);
        contentRect.anchoredPosition = Vector2.zero;

        // Reuses a layout group if the panel factory already added one, and creates one only when
        // it is missing.
        var contentLayout = _effectFilterContent.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
        if (contentLayout == null)
        {
            UIFactory.HorizontalLayoutOnGO(_effectFilterContent, 6, 0, 0, 0, 0, TextAnchor.MiddleCenter);
            contentLayout = _effectFilterContent.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
        }
        if (contentLayout != null)
        {
            // Disabling forced expansion keeps each pill at its own width instead of stretching
            // pills to fill the strip.
            contentLayout.childForceExpandWidth = false;
            contentLayout.childForceExpandHeight = false;
            contentLayout.childControlHeight = true;
        }

        var fitter = _effectFilterContent.AddComponent<UnityEngine.UI.ContentSizeFitter>();
        fitter.horizontalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.Unconstrained;

        _effectFilterScroll.content = contentRect;

        RebuildEffectFilterButtons();
    }

    /// <summary>
    /// Rebuilds the effect pills from the current filter state. Each click handler captures its own
    /// key, so each pill selects its own effect.
    /// </summary>
    private void RebuildEffectFilterButtons()
    {
        foreach (var button in _effectFilterButtonObjects)
            UnityEngine.Object.Destroy(button);
        _effectFilterButtonObjects.Clear();
        _effectFilterButtons.Clear();
        if (_effectFilterContent == null) return;

        foreach (ObservedEffectFilter filter in _filterState.EffectFilters)
        {
            string selectedKey = filter.Key;
            // Labels longer than 13 characters get a wider pill.
            float pillWidth = filter.Label.Length > 13 ? 128f : 100f;
            var (go, btn, _) = UIFactory.RoundedButtonWithLabel($"EffectFilter{selectedKey}",
                filter.Label, _effectFilterContent.transform,
                new Color(0.23f, 0.28f, 0.36f), pillWidth, 32, fontSize: 14, textColor: Color.white);
            ButtonUtils.AddListener(btn, () => SelectEffectFilter(selectedKey));
            SetHeight(go, 32f);
            _effectFilterButtonObjects.Add(go);
            if (btn.image != null) _effectFilterButtons.Add((selectedKey, btn.image));
        }
        UpdateEffectFilterStyles();
    }

    /// <summary>
    /// Creates the Priced toggle once, on first need, appending it after the base buttons in the
    /// same row. It does nothing when the toggle already exists or when the filter row has not been
    /// built. Clicking flips priced-only, recolours the toggle and repopulates if Discovered Mixes
    /// is shown.
    /// </summary>
    private void EnsurePriceFilterButton()
    {
        if (_priceFilterGO != null || _filterRow == null) return;
        (_priceFilterGO, Button button, _) = UIFactory.RoundedButtonWithLabel("PricedFilter",
            "Priced", _filterRow.transform, new Color(0.23f, 0.28f, 0.36f),
            82, 32, fontSize: 14, textColor: Color.white);
        ButtonUtils.AddListener(button, () =>
        {
            _filterState.SetPricedOnly(!PricedOnly);
            UpdatePriceFilterStyle();
            if (_screen == Screen.DiscoveredMixes) PopulateDiscoveredMixes();
        });
        SetHeight(_priceFilterGO, 32f);
        _priceFilterImage = button.image;
        UpdatePriceFilterStyle();
    }

    private void UpdatePriceFilterStyle()
    {
        if (_priceFilterImage == null) return;
        _priceFilterImage.color = PricedOnly
            ? new Color(0.22f, 0.48f, 0.34f)
            : new Color(0.23f, 0.28f, 0.36f);
    }

    /// <summary>
    /// Recolours the base buttons and repopulates only while the discovered list is on screen; on
    /// other screens the selection is simply kept.
    /// </summary>
    private void SelectFilter(DiscoveredMixBaseFilter filter)
    {
        _filterState.SelectBase(filter);
        UpdateFilterButtonStyles();
        if (_screen == Screen.DiscoveredMixes) PopulateDiscoveredMixes();
    }

    /// <summary>
    /// Setting the height to 0 as well as hiding the rows stops invisible filter rows from taking
    /// space in the vertical layout.
    /// </summary>
    private void SetFilterVisible(bool visible)
    {
        SetViewVisible(_filterVisibility, visible);
        SetViewVisible(_effectFilterVisibility, visible);
        if (_filterRow != null) SetHeight(_filterRow, visible ? 38 : 0);
        if (_effectFilterRow != null) SetHeight(_effectFilterRow, visible ? 38 : 0);
    }

    /// <summary>
    /// The selected filter is drawn green, and every other filter uses the default slate colour.
    /// </summary>
    private void UpdateFilterButtonStyles()
    {
        foreach ((DiscoveredMixBaseFilter filter, Image image) in _filterButtons)
        {
            image.color = filter == SelectedBaseFilter
                ? new Color(0.22f, 0.48f, 0.34f)
                : new Color(0.23f, 0.28f, 0.36f);
        }
    }

    private void SelectEffectFilter(string filterKey)
    {
        _filterState.SelectEffect(filterKey);
        UpdateEffectFilterStyles();
        if (_screen == Screen.DiscoveredMixes) PopulateDiscoveredMixes();
    }

    private void UpdateEffectFilterStyles()
    {
        foreach ((string key, Image image) in _effectFilterButtons)
        {
            image.color = key == SelectedEffectFilter
                ? new Color(0.22f, 0.48f, 0.34f)
                : new Color(0.23f, 0.28f, 0.36f);
        }
    }

    /// <summary>
    /// Pads cards 44 units at each side and 12 at top and bottom. The scroll view is kept for
    /// economics tracking and set to fill the leftover height.
    /// </summary>
    private void BuildScrollList(GameObject panel)
    {
        RectTransform? listContent = UIFactory.ScrollableVerticalList("List", panel.transform, out ScrollRect? scroll);
        _listContainer = listContent != null ? listContent.gameObject : null;
        if (_listContainer != null)
        {
            var vlg = _listContainer.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            if (vlg != null)
            {
                const int SIDE_PAD = 44;
                vlg.padding = new RectOffset(SIDE_PAD, SIDE_PAD, 12, 12);
            }
        }

        if (scroll != null)
        {
            _mixScroll = scroll;
            scroll.scrollSensitivity = 40f;
            // Fill the height left over after Heading + Back + ListStatus + the
            // filter rows, so the recipe list scrolls and shows as many mixes
            // as possible on the phone screen.
            SetFlexibleFill(scroll.gameObject);
        }
    }

    /// <summary>Adds a recipe card to the list container.</summary>
    private RecipeCardUi AddCard(string name, string body, Action? onDetails = null)
    {
        if (_listContainer is null)
            throw new InvalidOperationException("Recipe list is unavailable.");
        var card = RecipeCardUiFactory.Create(_listContainer.transform, name, body, false, "", null, null, onDetails);
        card.RefreshHeight();
        _listRows.Add(card.Row);
        return card;
    }

    /// <summary>
    /// Adds a card for a discovered mix with save and send-to-phone actions
    /// and its economics line.
    /// </summary>
    private void AddLocalMixCard(string name, LocalMix m)
    {
        if (_listContainer is null) return;
        string key = EconomicsService.CacheKey(m);
        string recipeId = RecipeProjectionIdentity.SavedRecipeId(m.Base, m.Ingredients);
        bool isSaved = _savedRecipeKeys.Contains(RecipeProjectionIdentity.ContentIdentity(m.Base, m.Ingredients));
        string economicsText = EconomicsService.TryGetCached(key, out EconomicsResult result)
            ? EconomicsText(result)
            : RecipeCardPresentation.FormatEconomicsPending();

        // Declared as null first because the lambdas below refer to the variable that is still
        // being assigned.
        RecipeCardUi? ui = null;

        ui = RecipeCardUiFactory.Create(_listContainer.transform, name,
            BuildLocalCard(m, economicsText),
            true,
            isSaved ? "Saved [OK]" : "Save Recipe",
            () => SaveRecipeAndSend(m, ui!),
            () => TrySendToPhone(m, ui!),
            RecipeOpenAction(recipeId, PhoneUiRoute.DiscoveredMixes));
        ui.SetSaved(isSaved);
        ui.Status.text = RecipeCardPresentation.FormatSaveStatus(
            isSaved,
            RecipePhoneDeliveryState.None);
        ui.ShowPhoneAction(isSaved, "Send to phone");
        if (!string.IsNullOrWhiteSpace(m.SaveDisabledReason))
        {
            ui.Status.text = m.SaveDisabledReason;
            if (ui.PrimaryButton != null) ui.PrimaryButton.interactable = false;
            ui.ShowPhoneAction(false, "Retry phone");
        }

        RebindPendingSaveTrack(m, ui);

        ui.RefreshHeight();
        RegisterEconomicsCard(new LocalMixCard
        {
            Key = key,
            Mix = m,
            Ui = ui,
            Render = result => BuildLocalCard(m, EconomicsText(result)),
        });
        _listRows.Add(ui.Row);
    }

    /// <summary>
    /// Indexes the card under its content identity so later status updates can reach it. If that
    /// content has an accepted but unfinished action, the new card shows Saved with pending
    /// delivery instead of its default state.
    /// </summary>
    private void RebindPendingSaveTrack(LocalMix mix, RecipeCardUi card)
    {
        string contentKey = RecipeProjectionIdentity.ContentIdentity(mix.Base, mix.Ingredients);
        if (!_cardsByRecipeId.TryGetValue(contentKey, out List<RecipeCardUi>? contentCards))
        {
            _cardsByRecipeId[contentKey] = contentCards = new List<RecipeCardUi>();
        }
        contentCards.Add(card);
        if (!_pendingActionMixes.ContainsKey(contentKey)) return;
        card.SetSaved(true);
        card.Status.text = RecipeCardPresentation.FormatSaveStatus(true, RecipePhoneDeliveryState.Pending);
        card.ShowPhoneAction(false, "Retry phone");
    }

    /// <summary>
    /// Appends the card under its economics key, creating the list on first use, so one result can
    /// update every card with that key.
    /// </summary>
    private void RegisterEconomicsCard(LocalMixCard card)
    {
        if (!_economicsCards.TryGetValue(card.Key, out List<LocalMixCard>? cards))
        {
            cards = new List<LocalMixCard>();
            _economicsCards[card.Key] = cards;
        }
        cards.Add(card);
    }

    /// <summary>
    /// Destroys the row objects and empties the per-list indexes. Pending actions and saved keys
    /// are kept, because they outlive a single drawing of the list.
    /// </summary>
    private void ClearListRows()
    {
        if (_listContainer != null)
        {
            UIFactory.ClearChildren(_listContainer.transform);
        }
        _listRows.Clear();
        _economicsCards.Clear();
        _cardsByRecipeId.Clear();
    }

    // ---------------- Public API for the central tick ----------------

    public void Render(BridgeStatus status)
    {
        _lastStatus = status;
        if (_screen == Screen.Home)
        {
            ApplyStatus(status);
        }
    }

    /// <summary>
    /// Label and interactability come from the state, and the button is reactivated on every call.
    /// </summary>
    internal void RenderManualSync(ManualSyncViewState state)
    {
        _lastManualSyncState = state;
        if (_manualSyncButtonText != null) _manualSyncButtonText.text = state.Label;
        if (_manualSyncButton != null) _manualSyncButton.interactable = state.CanRequest;
        if (_manualSyncButtonObject != null) _manualSyncButtonObject.SetActive(true);
    }

    private void OnManualSyncClicked()
    {
        _actionRequest?.Invoke(new PhoneUiQueuedAction(PhoneUiActionKind.ManualSync, null, null));
    }

    /// <summary>
    /// Skips work when LiveContextPresentation.ShouldRender rejects the new text compared with the
    /// last rendered text. Empty text hides the row and collapses its height to 0; text shows the
    /// row at 22.
    /// </summary>
    public void RenderLiveContext(LiveContextSnapshot snapshot)
    {
        string rendered = LiveContextPresentation.Format(snapshot);
        if (!LiveContextPresentation.ShouldRender(_lastLiveContextRendered, rendered))
        {
            return;
        }
        _lastLiveContextRendered = rendered;
        if (_liveContextText == null)
        {
            return;
        }

        bool hasText = !string.IsNullOrEmpty(rendered);
        _liveContextText.gameObject.SetActive(hasText);
        SetHeight(_liveContextText.gameObject, hasText ? 22f : 0f);
        _liveContextText.text = rendered ?? "";
    }

    /// <summary>
    /// A fingerprint that fails the V2 check is passed on as null, which drops the saved-recipe
    /// store and clears save-scoped state.
    /// </summary>
    public void SetSaveScope(string saveFingerprint)
    {
        string? verifiedFingerprint =
            SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint) ? saveFingerprint : null;
        SetSaveFingerprint(verifiedFingerprint);
    }

    /// <summary>
    /// Stores the snapshot without redrawing and rejects null lists. The save generation is kept as
    /// given, and readers use the data only when it equals the current fingerprint.
    /// </summary>
    void IPhoneUiS1ApiRenderSink.SetPhoneUiCatalogSnapshot(
        string saveGeneration,
        IReadOnlyList<LocalMix> discovered,
        IReadOnlyList<LocalSavedRecipe> saved,
        PhoneRecipeAvailabilityRead phone)
    {
        if (discovered == null) throw new ArgumentNullException(nameof(discovered));
        if (saved == null) throw new ArgumentNullException(nameof(saved));
        if (phone == null) throw new ArgumentNullException(nameof(phone));
        _phoneUiCatalogSaveGeneration = saveGeneration;
        _phoneUiDiscoveredSnapshot = discovered;
        _phoneUiSavedSnapshot = saved;
        _phoneUiPhoneSnapshot = phone;
    }

    /// <summary>
    /// Does nothing when the fingerprint is unchanged. Otherwise every save-scoped value is reset:
    /// the advisor view goes back to an empty Missing view, the store is rebuilt or dropped, and
    /// pending, saved and card indexes are cleared. The catalog generation becomes null so the old
    /// snapshot stops applying, and the filter rows are rebuilt from an empty mix list.
    /// </summary>
    private void SetSaveFingerprint(string? saveFingerprint)
    {
        if (string.Equals(_saveFingerprint, saveFingerprint, StringComparison.Ordinal)) return;

        _saveFingerprint = saveFingerprint;
        _advisorDispatchesView = new(
            AdvisorDispatchesReadState.Missing,
            Array.Empty<AdvisorDispatchMessage>(),
            null,
            0,
            "No Advisor Dispatches available yet.",
            false);
        _savedRecipeStore = string.IsNullOrWhiteSpace(saveFingerprint)
            ? null
            : new LocalSavedRecipeStore(LocalSavedRecipeStore.BuildScopedPath(saveFingerprint));
        _savedRecipeKeys.Clear();
        _pendingActionMixes.Clear();
        _cardsByRecipeId.Clear();
        _phoneUiCatalogSaveGeneration = null;
        _phoneUiDiscoveredSnapshot = Array.Empty<LocalMix>();
        _phoneUiSavedSnapshot = Array.Empty<LocalSavedRecipe>();
        _phoneUiPhoneSnapshot = new PhoneRecipeAvailabilityRead
        {
            State = PhoneRecipeAvailabilityState.Empty,
        };
        _filterState.Refresh(Array.Empty<LocalMix>());
        RebuildBaseFilterButtons();
        RebuildEffectFilterButtons();
    }

    /// <summary>
    /// Returns early when no status has arrived or when Home has not been built. The save line
    /// prefers the verified fingerprint over the bridge's own save line, and UnlinkAvailability
    /// decides whether Unlink is shown.
    /// </summary>
    private void ApplyStatus(BridgeStatus? s)
    {
        if (s == null || _statusText == null) return;
        _statusText.text = _homeActionMessage ?? s.Status ?? "";
        if (_pairingText != null)
            _pairingText.text = string.IsNullOrEmpty(s.PairingCode) ? "" : "Pairing code:  " + s.PairingCode;
        if (_saveText != null)
            _saveText.text = !string.IsNullOrWhiteSpace(_saveFingerprint)
                ? "Active save: " + _saveFingerprint
                : s.SaveLine ?? "";
        if (_latestText != null)
            _latestText.text = s.LatestLine ?? "";

        if (_unlinkButton != null)
        {
            _unlinkButton.SetActive(UnlinkAvailability.IsAvailable(s));
        }
    }

    /// <summary>
    /// Caches the result of the community-recipe fetch; the Community screen
    /// renders it when it is shown, or at once if it is already open.
    /// </summary>
    public void PopulateRecipes(List<CommunityMix>? mixes, string error)
    {
        _communityMixes = mixes;
        _communityError = error;
        if (_phoneUiNavigationHandler == null) PopulateCommunityRecipes();
    }

    /// <summary>
    /// Returns unless Community is the current screen. An error takes precedence over any list. A
    /// null or empty list shows a "none found" message; otherwise each mix becomes a card with an
    /// id from PhoneScreenProjectors.CommunityRecipeId.
    /// </summary>
    private void PopulateCommunityRecipes()
    {
        if (_screen != Screen.Community) return;
        ClearListRows();
        if (_communityError != null)
        {
            if (_listStatus != null) _listStatus.text = "Couldn't load recipes:\n" + _communityError;
            return;
        }
        var list = _communityMixes;
        if (list == null || list.Count == 0)
        {
            if (_listStatus != null) _listStatus.text = "No community recipes found.";
            return;
        }

        if (_listStatus != null)
            _listStatus.text = list.Count == 1 ? "1 community mix" : $"{list.Count} community mixes";

        for (int i = 0; i < list.Count; i++)
        {
            string recipeId = PhoneScreenProjectors.CommunityRecipeId(list[i]);
            AddCard($"Recipe{i}", BuildCommunityCard(list[i]), RecipeOpenAction(recipeId, PhoneUiRoute.Community));
        }
    }

    /// <summary>
    /// The action message is stored before ShowHome runs, so the ApplyStatus call inside ShowHome
    /// already uses it. The model's unread count then replaces the one ShowHome took from the
    /// cached advisor view.
    /// </summary>
    void IPhoneUiRenderSink.ShowHome(HomeScreenViewModel model)
    {
        // The action message stands in for the status line until the model drops it.
        _homeActionMessage = model.ActionMessage;
        ShowHome();
        _pairingButton?.SetActive(model.CanOpenPairing);
        _legacyRecoveryButton?.SetActive(model.LegacyRecoveryCount > 0);
        if (_advisorUnreadText != null)
        {
            AdvisorDispatchesDestinationCardUi.SetUnreadCount(
                _advisorUnreadText,
                model.AdvisorUnreadCount);
        }
    }

    internal void SetLegacyRecoveryTargetHandler(Action<string> handler) => _legacyRecoveryTarget = handler;
    internal void ClearLegacyRecoveryTargetHandler() => _legacyRecoveryTarget = null;

    /// <summary>
    /// While a confirmation is open and its entry is still pending in the refreshed model, the
    /// confirmation is shown again. Otherwise the list is drawn: its status text prefers the
    /// integrity error, then a waiting active apply, then the empty case, then the interrupted
    /// explanation. Each pending entry gets a Review button.
    /// </summary>
    void IPhoneUiRenderSink.ShowLayouts(LayoutsScreenViewModel model)
    {
        _legacyRecoveryModel = model;
        _screen = Screen.LayoutRecovery;
        if (_legacyConfirmDescription != null && model.LegacyPending.Contains(_legacyConfirmDescription))
        {
            ShowLegacyConfirmation(_legacyConfirmDescription);
        }
        else
        {
            _legacyConfirmDescription = null;
            ShowList("Layout recovery");
            SetFilterVisible(false);
            if (_listStatus != null) _listStatus.text = "Interrupted layouts";
            LegacyRecoveryText("LegacyStatus", model.LegacyIntegrityError ?? (model.ActiveApply?.Phase == "waiting"
                ? "Waiting to check this apply safely. It will continue when the check is available, or stop if the wait takes too long. Do not start another apply on this property."
                : model.LegacyPending.Count == 0
                    ? "No interrupted layout needs dismissal."
                    : "A layout apply was interrupted and cannot resume safely. Review its recorded progress before dismissing it."));
            foreach (var displayed in model.LegacyPending)
            {
                // Review reports the entry's property code to the target handler, remembers the
                // entry and opens its confirmation.
                LegacyRecoveryButton("Legacy-" + displayed.JobId, displayed.PropertyName + " - " + displayed.StateLabel + " - Review", () =>
                {
                    _legacyRecoveryTarget?.Invoke(displayed.PropertyCode);
                    _legacyConfirmDescription = displayed;
                    ShowLegacyConfirmation(displayed);
                });
            }
        }
    }

    /// <summary>
    /// Confirm builds a dismissal action from the entry, the current catalog generation and the
    /// model's pending list, and sends it only when CreateConfirmed returns one. The open
    /// confirmation is cleared either way. Cancel clears it and redraws the list from the stored
    /// model.
    /// </summary>
    private void ShowLegacyConfirmation(LayoutLegacyDescription displayed)
    {
        ShowList("Dismiss interrupted layout?");
        SetFilterVisible(false);
        if (_listStatus != null) _listStatus.text = displayed.PropertyName;
        LegacyRecoveryText("LegacyFacts", displayed.RecordedFacts);
        LegacyRecoveryText("LegacyExplanation", "Dismiss this interrupted apply? This does not refund money or remove objects. Existing objects stay as they are.");
        LegacyRecoveryButton("LegacyConfirm", "Confirm dismissal", () =>
        {
            if (_legacyRecoveryModel == null) return;
            var action = PhoneUiLegacyDismissalAction.CreateConfirmed(
                displayed,
                true,
                _phoneUiCatalogSaveGeneration,
                _legacyRecoveryModel.LegacyPending);
            if (action != null) _actionRequest?.Invoke(action);
            _legacyConfirmDescription = null;
        });
        LegacyRecoveryButton("LegacyCancel", "Cancel", () =>
        {
            _legacyConfirmDescription = null;
            if (_legacyRecoveryModel != null) ((IPhoneUiRenderSink)this).ShowLayouts(_legacyRecoveryModel);
        });
    }

    /// <summary>
    /// Legacy buttons are 280 wide and 42 tall inside a 46-unit row, and are tracked as list rows
    /// so later clears cover them.
    /// </summary>
    private void LegacyRecoveryButton(string name, string label, Action clicked)
    {
        if (_listContainer is null) return;
        var (go, button, _) = UIFactory.RoundedButtonWithLabel(name, label, _listContainer.transform,
            new Color(0.35f, 0.22f, 0.12f), 280, 42, fontSize: 14, textColor: Color.white);
        SetHeight(go, 46f);
        ButtonUtils.AddListener(button, clicked);
        _listRows.Add(go);
    }

    /// <summary>
    /// Measures wrapped text at a fixed width of 280 and sets the row to the measured height plus
    /// 8, with a minimum of 32. With a pixelsPerUnit of 1, a 40-unit measurement gives 48, and a
    /// 20-unit measurement gives 32.
    /// </summary>
    private void LegacyRecoveryText(string name, string copy)
    {
        if (_listContainer is null) return;
        var text = UIFactory.Text(name, copy, _listContainer.transform, fontSize: 14, anchor: TextAnchor.UpperLeft);
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 280);
        var settings = text.GetGenerationSettings(new Vector2(280, 0));
        float preferred = text.cachedTextGeneratorForLayout.GetPreferredHeight(copy, settings) / text.pixelsPerUnit;
        SetHeight(text.gameObject, Math.Max(32, preferred + 8));
        _listRows.Add(text.gameObject);
    }

    /// <summary>
    /// Stores the model so community recipe ids can be matched for detail actions. It shows only a
    /// loading line while loading, and otherwise draws the cached fetch result.
    /// </summary>
    void IPhoneUiRenderSink.ShowCommunity(CommunityScreenViewModel model)
    {
        _communityModel = model;
        _screen = Screen.Community;
        ShowList("Community Recipes");
        SetFilterVisible(false);
        // The mod starts the fetch when it opens the route, so the sink only draws the state.
        if (model.State == PhoneUiLoadState.Loading)
        {
            if (_listStatus != null) _listStatus.text = "Loading community recipes...";
        }
        else
        {
            PopulateCommunityRecipes();
        }
    }

    /// <summary>
    /// The route and the model's source must agree, or ArgumentException is thrown. The discovered
    /// case recomputes the filter state from the snapshot (or from nothing when the generation
    /// differs) and rebuilds both filter rows before populating.
    /// </summary>
    void IPhoneUiRenderSink.ShowCatalog(PhoneUiRoute route, RecipeCatalogViewModel model)
    {
        switch (route)
        {
            case PhoneUiRoute.DiscoveredMixes when model.Source == RecipeSource.Discovered:
                _discoveredModel = model;
                _screen = Screen.DiscoveredMixes;
                ShowList("Discovered Mixes");
                SetFilterVisible(true);
                _filterState.Refresh(string.Equals(_phoneUiCatalogSaveGeneration, _saveFingerprint, StringComparison.Ordinal)
                    ? _phoneUiDiscoveredSnapshot
                    : Array.Empty<LocalMix>());
                RebuildBaseFilterButtons();
                RebuildEffectFilterButtons();
                PopulateDiscoveredMixes();
                break;
            case PhoneUiRoute.SavedRecipes when model.Source == RecipeSource.Saved:
                _savedModel = model;
                _screen = Screen.SavedRecipes;
                ShowList("Saved Recipes");
                SetFilterVisible(false);
                PopulateSavedRecipes();
                break;
            case PhoneUiRoute.PhoneRecipes when model.Source == RecipeSource.Phone:
                _phoneModel = model;
                _screen = Screen.PhoneRecipes;
                ShowList("Phone Recipes");
                SetFilterVisible(false);
                PopulatePhoneRecipes();
                break;
            default:
                throw new ArgumentException("Catalog model does not match its S1API route.", nameof(model));
        }
    }

    /// <summary>
    /// Stores the model, updates the badge from the model's count and redraws from the cached
    /// dispatch view.
    /// </summary>
    void IPhoneUiRenderSink.ShowAdvisor(AdvisorScreenViewModel model)
    {
        _advisorModel = model;
        _screen = Screen.AdvisorDispatches;
        ShowList("Advisor Dispatches");
        SetFilterVisible(false);
        if (_advisorUnreadText != null)
        {
            AdvisorDispatchesDestinationCardUi.SetUnreadCount(_advisorUnreadText, model.UnreadCount);
        }
        PopulateAdvisorDispatches();
    }

    /// <summary>
    /// Detail content comes entirely from the model: the recipe name is the heading, the freshness
    /// label is the status, and one formatted card is the body.
    /// </summary>
    void IPhoneUiRenderSink.ShowRecipe(RecipeDetailViewModel model)
    {
        _screen = Screen.RecipeDetail;
        ShowList(model.Summary.Name);
        SetFilterVisible(false);
        ClearListRows();
        if (_listStatus != null) _listStatus.text = model.FreshnessLabel;
        AddCard("RecipeDetail", RecipeDetailPresentation.Format(model));
    }

    /// <summary>
    /// The status line prefers a model error, then a missing code, then whether a decoded QR
    /// exists. The QR panel, manual code card and guidance card follow in that order.
    /// </summary>
    void IPhoneUiRenderSink.ShowPairing(PairingScreenViewModel model)
    {
        _screen = Screen.Pairing;
        _pairingQrImage.Set(model);
        ShowList("Pair your phone");
        SetFilterVisible(false);
        ClearListRows();
        if (_listStatus != null)
            _listStatus.text = model.Error?.Message
                ?? (model.PairingCode == null
                    ? "Pairing code is not available yet."
                    : _pairingQrImage.Current != null
                        ? "Scan the QR or enter the manual code below."
                        : "Enter the manual code below.");
        AddPairingQr(model);
        if (model.PairingCode != null) AddCard("ManualPairingCode", "Manual pairing code: " + model.PairingCode);
        AddCard("PairingDetails",
            model.CanContinueWithoutPairing
                ? "Pairing is optional. You can continue browsing local recipes without pairing."
                : "Follow the pairing instructions in DraveVan.");
    }

    /// <summary>
    /// Formats with invariant culture and at most two decimals: 12.5 gives "$12.5", 12 gives "$12",
    /// 3.456 gives "$3.46", and null gives "Unavailable".
    /// </summary>
    private static string FormatOptionalMoney(decimal? value) =>
        value == null
            ? "Unavailable"
            : "$" + value.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A catalog model counts only when it exists, belongs to the expected source and was built for
    /// the current save fingerprint.
    /// </summary>
    private bool CatalogApplies(RecipeCatalogViewModel? model, RecipeSource source) =>
        model != null
        && model.Source == source
        && string.Equals(model.SaveGeneration, _saveFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// A linear, ordinal, case-sensitive search over the model's recipe ids.
    /// </summary>
    private static bool ContainsRecipe(RecipeCatalogViewModel model, string recipeId)
    {
        for (int i = 0; i < model.Recipes.Count; i++)
        {
            if (string.Equals(model.Recipes[i].Id, recipeId, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null, and so gives the card no details action, when no open handler is set or the
    /// recipe is missing from the projected model of its route.
    /// </summary>
    private Action? RecipeOpenAction(string recipeId, PhoneUiRoute returnRoute)
    {
        if (_phoneUiRecipeOpenHandler == null || !ContainsProjectedRecipe(recipeId, returnRoute)) return null;
        return () => _phoneUiRecipeOpenHandler(recipeId, returnRoute);
    }

    /// <summary>
    /// Community ids are looked up in the community model's recipe details. The catalog routes use
    /// their own stored model, and any other route finds nothing.
    /// </summary>
    private bool ContainsProjectedRecipe(string recipeId, PhoneUiRoute route)
    {
        if (route == PhoneUiRoute.Community)
        {
            IReadOnlyList<RecipeDetailViewModel>? communityDetails = _communityModel?.RecipeDetails;
            if (communityDetails == null) return false;
            for (int i = 0; i < communityDetails.Count; i++)
            {
                if (string.Equals(communityDetails[i].Summary.Id, recipeId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        RecipeCatalogViewModel? model = route switch
        {
            PhoneUiRoute.DiscoveredMixes => _discoveredModel,
            PhoneUiRoute.SavedRecipes => _savedModel,
            PhoneUiRoute.PhoneRecipes => _phoneModel,
            _ => null,
        };
        return model != null && ContainsRecipe(model, recipeId);
    }

    private static bool ContainsAdvisorDispatch(AdvisorScreenViewModel model, string dispatchId)
    {
        for (int i = 0; i < model.Dispatches.Count; i++)
        {
            if (string.Equals(model.Dispatches[i].Id, dispatchId, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// True only when every row's id appears in the model. An empty row list counts as covered.
    /// </summary>
    private static bool CoversRecipes<T>(RecipeCatalogViewModel model, IReadOnlyList<T> rows, Func<T, string> recipeId)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (!ContainsRecipe(model, recipeId(rows[i]))) return false;
        }
        return true;
    }

    private static bool CoversAdvisorDispatches(AdvisorScreenViewModel model,
        IReadOnlyList<AdvisorDispatchMessage> dispatches)
    {
        for (int i = 0; i < dispatches.Count; i++)
        {
            if (!ContainsAdvisorDispatch(model, dispatches[i].Id)) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds four lines: title with product, then price, margin, addiction and upvotes, then the
    /// ingredient chain, then effects. Addiction uses one invariant decimal, so 2 reads "2.0".
    /// </summary>
    private static string BuildCommunityCard(CommunityMix m)
    {
        string effects = FriendlyEffects(m.Effects);
        string addictionText = m.Addiction.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        string productName = GameDatasetIds.FriendlyName(m.Product);

        string ingText = m.Ingredients.Count > 0
            ? string.Join(" > ", m.Ingredients.ConvertAll(GameDatasetIds.FriendlyName))
            : "(no ingredients)";
        string recipeTitle = RecipeCardPresentation.FriendlyRecipeTitle(m.Name, m.Product);

        return $"{recipeTitle}   ({productName})\n" +
               $"${m.SellPrice} - {m.ProfitMargin}% margin" +
               $" - addiction {addictionText}" +
               $" - Up{m.Upvotes}\n" +
               $"{ingText}\n" +
               $"Effects: {effects}";
    }

    /// <summary>
    /// Copies the ingredient and step lists into new lists, so changes to the mix's lists do not
    /// reach the saved recipe.
    /// </summary>
    private static LocalMix SavedRecipeAsMix(LocalSavedRecipe recipe)
    {
        return new LocalMix
        {
            Name = recipe.Name,
            GameName = recipe.Name,
            ProductId = recipe.ProductId,
            Base = recipe.Base,
            Ingredients = new List<string>(recipe.Ingredients),
            Steps = new List<LocalMixStep>(recipe.Steps),
        };
    }

    /// <summary>
    /// The step count shown is the ingredient count, and a recipe with no ingredients reads "(base
    /// product only)".
    /// </summary>
    private static string BuildSavedRecipeCard(LocalSavedRecipe recipe, LocalMix mix, string economicsText)
    {
        string baseName = GameDatasetIds.FriendlyName(mix.Base);
        string ingText = mix.Ingredients.Count > 0
            ? string.Join(" > ", mix.Ingredients.ConvertAll(GameDatasetIds.FriendlyName))
            : "(base product only)";
        string effectText = ObservedEffects.FromMix(mix).DisplayText;
        string cardTitle = RecipeCardPresentation.FriendlyRecipeTitle(recipe.Name, recipe.ProductId);
        return $"{cardTitle}   ({baseName})\n" +
               $"{mix.Ingredients.Count}-step mix - " +
               $"saved locally\n{ingText}\n" +
               $"Effects: {effectText}\n" +
               economicsText;
    }

    /// <summary>
    /// Wraps the phone recipe in a one-step LocalMix so ObservedEffects can format its effects the
    /// same way as local mixes; null effects become an empty list. A ProfileMode of exactly
    /// "seeded" reads as seeded, and any other value reads as standard.
    /// </summary>
    private static string BuildPhoneRecipeCard(BridgePhoneRecipe recipe, PhoneRecipeAvailabilityState state)
    {
        string ingredientText = recipe.IngredientIds.Count > 0
            ? string.Join(" > ", recipe.IngredientIds.ConvertAll(GameDatasetIds.FriendlyName))
            : "(no ingredients)";
        string effectText = ObservedEffects.FromMix(new LocalMix
        {
            Steps = new()
            {
                new LocalMixStep
                {
                    EffectsAvailable = recipe.EffectsAvailable,
                    OutputProductId = recipe.ProductId,
                    OutputEffects = recipe.Effects == null ? new() : new(recipe.Effects),
                },
            },
        }).DisplayText;
        string profileText = recipe.ProfileMode == "seeded"
            ? "Seeded profile"
            : "Standard profile";
        string snapshotSuffix = state switch
        {
            PhoneRecipeAvailabilityState.Stale => " - stale snapshot",
            PhoneRecipeAvailabilityState.Offline => " - offline snapshot",
            _ => "",
        };
        string recipeTitle = RecipeCardPresentation.FriendlyRecipeTitle(recipe.Name, recipe.ProductId);
        return $"{recipeTitle}   ({GameDatasetIds.FriendlyName(recipe.ProductId)})\n" +
               $"{profileText} - " +
               $"private from phone{snapshotSuffix}\n{ingredientText}\n" +
               RecipeCardPresentation.FormatPhoneEconomics(
                   recipe.SellPrice,
                   recipe.Profit,
                   recipe.ProfitMargin) + "\n" +
               $"Effects: {effectText}";
    }

    /// <summary>
    /// Reuses the same one-step wrapping for community effects, marking effects as available and
    /// using a fixed output product id.
    /// </summary>
    private static string FriendlyEffects(List<string> effects)
    {
        return ObservedEffects.FromMix(new LocalMix
        {
            Steps = new()
            {
                new LocalMixStep
                {
                    EffectsAvailable = true,
                    OutputProductId = "community",
                    OutputEffects = new(effects),
                },
            },
        }).DisplayText;
    }

    private static string BuildLocalCard(LocalMix m, string economicsText)
    {
        string baseName = GameDatasetIds.FriendlyName(m.Base);
        string ingText = m.Ingredients.Count > 0
            ? string.Join(" > ", m.Ingredients.ConvertAll(GameDatasetIds.FriendlyName))
            : "(base product only)";

        string recipeTitle = RecipeCardPresentation.FriendlyRecipeTitle(m.GameName, m.Name);
        string effects = ObservedEffects.FromMix(m).DisplayText;
        return $"{recipeTitle}   ({baseName})\n" +
               $"{m.Ingredients.Count}-step mix\n" +
               $"{ingText}\n" +
               $"Effects: {effects}\n" +
               economicsText;
    }

    /// <summary>
    /// Chooses the full economics line for an available result, and the unavailable text otherwise.
    /// </summary>
    private static string EconomicsText(EconomicsResult result)
    {
        return result.Available
            ? RecipeCardPresentation.FormatEconomics(
                result.SellPrice,
                result.ProductionCost,
                result.Profit,
                result.ProfitMargin)
            : RecipeCardPresentation.FormatEconomicsUnavailable();
    }

    /// <summary>
    /// Called every frame. Emits an economics request when the player
    /// scrolls the visible card window.
    /// </summary>
    public void TickEconomics()
    {
        if (_screen != Screen.DiscoveredMixes && _screen != Screen.SavedRecipes) return;
        if (_mixScroll == null) return;

        float pos = _mixScroll.verticalNormalizedPosition;
        if (float.IsNaN(_lastScrollPosition) || Math.Abs(pos - _lastScrollPosition) > 0.001f)
        {
            _lastScrollPosition = pos;
            QueueVisibleEconomics();
        }
    }

    /// <summary>
    /// The first available result on Discovered Mixes creates the Priced toggle. Every card
    /// registered under the result key then has its body rebuilt. With priced-only active, the list
    /// is repopulated, because a newly priced mix may now pass the filter.
    /// </summary>
    public void ApplyEconomics(EconomicsResult result)
    {
        if (result.Available && _screen == Screen.DiscoveredMixes)
        {
            EnsurePriceFilterButton();
        }

        if (!_economicsCards.TryGetValue(result.Key, out List<LocalMixCard>? cards)) return;
        foreach (LocalMixCard card in cards)
        {
            card.Ui.Body.text = card.Render(result);
            card.Ui.RefreshHeight();
        }

        if (result.Available && PricedOnly && _screen == Screen.DiscoveredMixes)
        {
            PopulateDiscoveredMixes();
        }
    }

    /// <summary>
    /// Flattens all registered cards into one list and asks EconomicsViewport for a window of
    /// EconomicsWindowSize cards around the current scroll position, defaulting to 1 (the top) when
    /// there is no scroll view. Only mixes in that window are enqueued.
    /// </summary>
    private void QueueVisibleEconomics()
    {
        if ((_screen != Screen.DiscoveredMixes && _screen != Screen.SavedRecipes)
            || _economicsCards.Count == 0) return;

        var cards = new List<LocalMixCard>();
        foreach (List<LocalMixCard> list in _economicsCards.Values) cards.AddRange(list);
        (int start, int end) = EconomicsViewport.GetWindow(
            cards.Count,
            _mixScroll?.verticalNormalizedPosition ?? 1f,
            EconomicsWindowSize);
        for (int i = start; i < end; i++)
        {
            EconomicsService.Enqueue(cards[i].Mix);
        }
    }

    /// <summary>
    /// Checks a discovered mix and requests saving it privately for the
    /// current game save.
    /// </summary>
    private void SaveRecipeAndSend(LocalMix mix, RecipeCardUi card)
    {
        if (mix.Steps.Count != mix.Ingredients.Count
            || HasInvalidSteps(mix))
        {
            card.Status.text = "Mix data incomplete; refresh and try again.";
            card.RefreshHeight();
            return;
        }
        if (_savedRecipeStore == null)
        {
            card.Status.text = "Load a game save before saving a recipe.";
            card.RefreshHeight();
            return;
        }

        RequestRecipeAction(PhoneUiActionKind.SaveDiscovered, mix, card);
    }

    private void TrySendToPhone(LocalMix mix, RecipeCardUi card)
    {
        RequestRecipeAction(PhoneUiActionKind.SendSaved, mix, card);
    }

    /// <summary>
    /// The card is marked only when the handler exists and returns true; a missing handler compares
    /// as null, not true, so nothing changes. An accepted request records the mix as pending, adds
    /// its saved key for saves only, and shows pending delivery on the card.
    /// </summary>
    private void RequestRecipeAction(
        PhoneUiActionKind kind,
        LocalMix mix,
        RecipeCardUi card)
    {
        string contentKey = RecipeProjectionIdentity.ContentIdentity(mix.Base, mix.Ingredients);
        if (_actionRequest?.Invoke(new PhoneUiQueuedAction(kind, contentKey, _saveFingerprint)) != true)
        {
            return;
        }
        _pendingActionMixes[contentKey] = mix;
        if (kind == PhoneUiActionKind.SaveDiscovered)
        {
            _savedRecipeKeys.Add(contentKey);
            card.SetSaved(true);
        }
        card.Status.text = RecipeCardPresentation.FormatSaveStatus(true, RecipePhoneDeliveryState.Pending);
        card.ShowPhoneAction(false, "Retry phone");
        card.RefreshHeight();
    }

    /// <summary>
    /// recipeId here is the content identity used by the pending and card indexes. A pending entry
    /// is dropped only once delivery is no longer in flight, and a false saved flag removes the
    /// saved key. Every card indexed under the id then gets the new status, saved flag and phone
    /// action.
    /// </summary>
    internal void ApplyRecipeActionStatus(
        string recipeId,
        string actionStatus,
        bool saved,
        RecipePhoneDeliveryState delivery)
    {
        if (string.IsNullOrWhiteSpace(recipeId)) return;
        if (!RecipeCardPresentation.IsDeliveryInFlight(delivery))
        {
            _pendingActionMixes.Remove(recipeId);
        }
        if (!saved) _savedRecipeKeys.Remove(recipeId);
        if (!_cardsByRecipeId.TryGetValue(recipeId, out List<RecipeCardUi>? cards)) return;
        for (int i = 0; i < cards.Count; i++)
        {
            RecipeCardUi card = cards[i];
            card.Status.text = actionStatus;
            card.SetSaved(saved);
            card.ShowPhoneAction(
                RecipeCardPresentation.ShowsPhoneAction(saved, delivery),
                RecipeCardPresentation.PhoneActionLabel(delivery));
            card.RefreshHeight();
        }
    }

    /// <summary>
    /// Writes the status line directly without changing _homeActionMessage, so the next ApplyStatus
    /// replaces this text.
    /// </summary>
    internal void ShowActionMessage(string message)
    {
        if (_statusText != null) _statusText.text = message;
    }

    internal void SetActionRequestHandler(Func<PhoneUiQueuedAction, bool>? handler) => _actionRequest = handler;

    private static bool HasInvalidSteps(LocalMix mix) => RecipeCardPresentation.HasInvalidSteps(mix);

    private void OnUnlinkClicked()
    {
        _actionRequest?.Invoke(new PhoneUiQueuedAction(PhoneUiActionKind.Unlink, null, null));
    }
    /// <summary>
    /// Sets up a top-aligned vertical stack with 8-unit spacing where children keep their own
    /// heights instead of being stretched.
    /// </summary>
    private static void PackTop(GameObject panel)
    {
        UIFactory.VerticalLayoutOnGO(panel, 8, null);
        var vlg = panel.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        if (vlg == null) return;
        vlg.childForceExpandHeight = false;
        vlg.childControlHeight = true;
        vlg.childAlignment = TextAnchor.UpperCenter;
        vlg.spacing = 8f;
    }

    /// <summary>
    /// Equal minimum and preferred heights with zero flexibility pin the row height; a height of 0
    /// collapses the row.
    /// </summary>
    private static void SetHeight(GameObject go, float height)
    {
        var le = go.GetComponent<UnityEngine.UI.LayoutElement>();
        if (le == null) le = go.AddComponent<UnityEngine.UI.LayoutElement>();
        le.minHeight = height;
        le.preferredHeight = height;
        le.flexibleHeight = 0f;
    }

    /// <summary>Turns a panel row into a flexible fill area that grows to use space.</summary>
    private static void SetFlexibleFill(GameObject go)
    {
        var le = go.GetComponent<UnityEngine.UI.LayoutElement>();
        if (le == null) le = go.AddComponent<UnityEngine.UI.LayoutElement>();
        le.minHeight = 220f;
        le.flexibleHeight = 1f;
    }
    /// <summary>
    /// Hides through alpha, interactability and raycasts while leaving the object active, so hidden
    /// panels keep their children and layout.
    /// </summary>
    private static void SetViewVisible(CanvasGroup? group, bool visible)
    {
        if (group == null) return;
        group.alpha = visible ? 1f : 0f;
        group.interactable = visible;
        group.blocksRaycasts = visible;
    }

    private static readonly Color Bg = new(0.08f, 0.09f, 0.12f);
    // Cards priced per scroll position.
    private const int EconomicsWindowSize = 8;

    /// <summary>
    /// RecipeDetail, Pairing and LayoutRecovery are drawn only by sink calls; Go without a handler
    /// throws for the first two and draws nothing for LayoutRecovery.
    /// </summary>
    private enum Screen
    {
        Home = 0,
        Community = 1,
        DiscoveredMixes = 2,
        SavedRecipes = 3,
        PhoneRecipes = 4,
        AdvisorDispatches = 5,
        RecipeDetail = 6,
        Pairing = 7,
        LayoutRecovery = 8,
    }
}
