/*
 * Wires the bridge into the game's mod loader and works out which features it reports as
 * available. On init it builds a logger, settings, a backend client, a game adapter and a runner,
 * then starts the runner with a cancellation token. Each frame, OnUpdate stores the active save in
 * a volatile field that the adapter reads through a delegate, and rebuilds the pairing QR texture
 * from the overlay's code and deadline. OnGUI draws the overlay from that shared state until the
 * status reports a synced or paired connection. The capability state is shared by the adapter and
 * the runner.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime;
using DraveVan.BridgeContracts.Pairing;

[assembly: MelonInfo(typeof(DraveVan.BridgeMod.DraveVanBridgeMod), "DraveVan Bridge", DraveVan.BridgeMod.BridgeConstants.ModVersion, "DraveVan")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace DraveVan.BridgeMod;

public static class BridgeFeatureAdvertisement
{
    public const string PhoneRecipeAvailability = "phoneRecipeAvailability";
    public const int PhoneRecipeProtocolVersion = 1;
    public const string BridgeExchange = "bridgeExchange";
    public const string AdvisorDispatches = "advisorDispatches";
    public const int ExchangeProtocolVersion = 1;
    public const int AdvisorDispatchProtocolVersion = 1;

    /// <summary>
    /// The phone recipe entry is always present; the others are added on top of it. For example,
    /// (false, true) yields only the phone recipe entry, because the advisor entry also needs
    /// exchange.
    /// </summary>
    public static Dictionary<string, DraveVan.BridgeContracts.BridgeFeatureCapability> Current(
        bool exchangeOperational = false, bool advisorOperational = false)
    {
        // Keys are matched case-sensitively through the ordinal comparer.
        var capabilities = new Dictionary<string, DraveVan.BridgeContracts.BridgeFeatureCapability>(StringComparer.Ordinal)
        {
            [PhoneRecipeAvailability] = new()
            {
                Supported = true,
                ProtocolVersion = PhoneRecipeProtocolVersion,
            },
        };
        if (exchangeOperational)
        {
            capabilities[BridgeExchange] = new()
            {
                Supported = true,
                ProtocolVersion = ExchangeProtocolVersion,
            };
        }
        // Exchange is checked again so the advisor entry can never appear without the exchange
        // entry, even if a caller passes advisorOperational alone.
        if (exchangeOperational && advisorOperational)
        {
            capabilities[AdvisorDispatches] = new()
            {
                Supported = true,
                ProtocolVersion = AdvisorDispatchProtocolVersion,
            };
        }
        return capabilities;
    }
}

// bridgeExchange is advertised only when the mode is Exchange; advisorDispatches
// additionally requires the tile to be ready and the advisor to be available.
internal sealed class BridgeOperationalCapabilityState
{
    private bool _exchangeOperational;
    private bool _advisorOperational;

    /// <summary>
    /// Returns true only when either stored flag changes, so callers can act on transitions alone.
    /// For example, Exchange mode with tileReady false gives exchange true and advisor false.
    /// </summary>
    public bool Update(BridgeExchangeMode mode, bool tileReady, bool advisorAvailable = true)
    {
        var exchange = mode == BridgeExchangeMode.Exchange;
        var advisor = exchange && tileReady && advisorAvailable;
        if (exchange == _exchangeOperational && advisor == _advisorOperational) return false;
        _exchangeOperational = exchange;
        _advisorOperational = advisor;
        return true;
    }

    /// <summary>
    /// Builds a new dictionary on every call from the two flags stored by the last Update.
    /// </summary>
    public Dictionary<string, DraveVan.BridgeContracts.BridgeFeatureCapability> Current()
        => BridgeFeatureAdvertisement.Current(_exchangeOperational, _advisorOperational);
}

public sealed class DraveVanBridgeMod : MelonMod
{
    private readonly OverlayState _overlay = new();
    private readonly PairingQrCache _qrCache = new();
    private readonly PairingQrTexture _qrTexture = new();
    private string? _qrCode;
    private long? _qrDeadline;

    private CancellationTokenSource? _cts;
    private BridgeRunner? _runner;
    // Captured on the game thread each frame; the runner's save detection reads only this value.
    private volatile RuntimeActiveSave? _activeSave;

    public override void OnInitializeMelon()
    {
        try
        {
            _cts = new CancellationTokenSource();
            var logger = new MelonBridgeLogger(LoggerInstance, _overlay.SetStatus);
            var operationalCapabilities = new BridgeOperationalCapabilityState();
            // The adapter receives a delegate instead of a value, so each read sees the save most
            // recently written by OnUpdate on the game thread.
            var gameAdapter = new GameAdapter(logger, operationalCapabilities.Current, () => _activeSave);
            var settings = BridgeSettingsStore.Create(logger);
            var bridgeClient = new BridgeClient(DraveVan.BridgeContracts.BackendEndpoints.Resolve(BridgeConstants.BackendBaseUrl), logger);
            _runner = new BridgeRunner(gameAdapter, bridgeClient, settings, _overlay, logger, operationalCapabilities);
            // The returned task is not awaited, so initialization carries on immediately while the
            // runner works in the background.
            _runner.RunAsync(_cts.Token);
            _overlay.SetStatus("Starting bridge...");
        }
        catch (Exception ex)
        {
            // If any setup step throws, _runner or _cts may stay null; shutdown handles this
            // through its null-conditional calls.
            LoggerInstance.Warning($"DraveVan Bridge disabled during init: {ex.Message}");
            _overlay.SetStatus("Bridge disabled during init.");
        }
    }

    public override void OnDeinitializeMelon()
    {
        // The token is cancelled before the runner is disposed, so the runner is signalled to stop
        // before its resources are released; the source is disposed last, and any errors are
        // swallowed.
        try { _qrCache.Clear(); _qrTexture.Dispose(); _cts?.Cancel(); _runner?.Dispose(); _cts?.Dispose(); }
        catch { }
    }

    public override void OnUpdate()
    {
        // This runs before the QR work and outside its try block, so a QR failure does not stop
        // the save from being refreshed.
        _activeSave = RuntimeActiveSaveReader.TryRead();
        try
        {
            _overlay.ReadPairing(out var code, out var deadline);
            _qrTexture.Set(_qrCache.Update(code, deadline, Environment.TickCount64));
            _qrCode = code;
            _qrDeadline = deadline;
        }
        catch
        {
            // On any failure the cache and the texture are both released, so no stale QR code is
            // drawn.
            _qrCache.Clear();
            _qrTexture.Dispose();
        }
    }

    public override void OnGUI()
    {
        try
        {
            var snapshot = _overlay.Snapshot();
            // The check is case-sensitive: a status containing "synced" or "Paired" hides the
            // overlay completely.
            if (snapshot.Status is not null &&
                (snapshot.Status.Contains("synced") || snapshot.Status.Contains("Paired")))
            {
                return;
            }
            // Drawing errors are swallowed so that the GUI callback never throws into the game
            // loop.
            OverlayRenderer.Draw(_overlay, _qrTexture.Texture, _qrCode, _qrDeadline);
        }
        catch
        {
        }
    }
}
