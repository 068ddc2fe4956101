/*
 * Runs one tick per second off the game thread; each tick reads the save, tracks save changes,
 * writes the mixes file, refreshes preferences and the live overlay, then either pairs (no token)
 * or runs the paired path, and ends by checking the tile's echo and writing the status file.
 * _token and _scope decide which branch runs; Claim and Forget move between the two. _immediate,
 * _heartbeat and the _next* timestamps gate what the paired path sends, and a send's
 * acknowledgement or HandleSendFailure's decision resets them. _settings is one shared object that
 * the store and the downlink coordinator both receive, and changes to it persist only through
 * _store.Save.
 */
using System.Net;
using System.Text.Json;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

/// <summary>
/// The bridge's main loop, off the game thread: detects the save, pairs, sends heartbeats and
/// snapshots, applies the downlink, takes the tile's commands and publishes the status file. The
/// only game-object read (the active save) is captured on the game thread by the mod's OnUpdate
/// and handed to the GameAdapter as a value.
/// </summary>
internal sealed class BridgeRunner : IDisposable
{
    /// <summary>
    /// The delay starts after TickAsync returns, so a slow tick stretches the period rather than
    /// overlapping the next one.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Caps for the two files the tile writes; a missing, empty or larger file is treated as absent
    /// without being parsed.
    /// </summary>
    private const long MaxHandshakeBytes = 4 * 1024;
    private const long MaxScreenActivityBytes = 4 * 1024;
    /// <summary>
    /// Used for both the version and the protocolVersion of the published challenge, and
    /// ReadTileEcho requires both echoed fields to equal it.
    /// </summary>
    private const int TileChallengeVersion = 1;

    private readonly GameAdapter _game;
    private readonly BridgeClient _client;
    private readonly BridgeSettingsStore _store;
    private readonly BridgeLocalSettings _settings;
    private readonly OverlayState _overlay;
    private readonly MelonBridgeLogger _logger;
    private readonly BridgeOperationalCapabilityState _capabilities;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Its Mode selects the legacy or exchange path in SendAsync and HandleSendFailure; Claim and
    /// Forget reset it.
    /// </summary>
    private readonly BridgeExchangeState _exchange = new();
    private readonly BridgeRetryPolicy _policy = new();
    private readonly PhoneRecipeCache _phoneRecipes = new();
    private readonly BridgeDownlinkCoordinator _downlink;
    private readonly BridgeStatusWriter _statusWriter;
    private readonly BridgeCommandReader _commands;
    private readonly BridgeCommandResultWriter _commandResults;
    private readonly MyMixesWriter _myMixes;
    private readonly BridgePreferencesStore _preferences = new();
    private readonly LiveFactBaseline _baseline = new();
    private readonly LiveFactMerger _merger;
    private readonly LiveOverlayReader _liveOverlay;
    private readonly string _handshakePath;
    private readonly string _screenActivityPath;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Empty until the first pairing-eligible save is seen; TrackSave uses that empty value to keep
    /// persisted downlink revisions on the first save after start.
    /// </summary>
    private string _saveFingerprint = "";
    /// <summary>
    /// Null means unpaired and sends TickAsync down the pairing branch; only the constructor
    /// (restored token) and Claim set it, and Forget clears it.
    /// </summary>
    private string? _token;
    private PairingScope? _scope;
    /// <summary>
    /// The pending pairing code; null makes the next PairAsync request a new one.
    /// </summary>
    private PairingStartResponse? _pairing;
    /// <summary>
    /// The last acknowledged sequence floor; each envelope is built with _sequence + 1, and the
    /// value only advances after an acknowledgement.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Starts true so the first paired send is a full snapshot rather than a heartbeat.
    /// </summary>
    private bool _immediate = true;
    /// <summary>
    /// Forces a send on the next paired tick even when no snapshot or exchange is due; any
    /// successful send or a Continue decision clears it.
    /// </summary>
    private bool _heartbeat;
    private bool _tileReady;
    private bool _liveOverlayEnabled;
    /// <summary>
    /// Null keeps the regular exchange cadence; a screen makes the server's poll hint govern it.
    /// </summary>
    private ScreenActivityScreen? _visibleScreen;
    /// <summary>
    /// All deadlines start at the default minimum, so each one is due on the first tick that
    /// reaches it.
    /// </summary>
    private DateTimeOffset _nextPairingAt;
    private DateTimeOffset _nextAttemptAt;
    private DateTimeOffset _nextSnapshotAt;
    private DateTimeOffset _nextExchangeAt;
    /// <summary>
    /// The exchange deadline under the server's poll hint; it equals _nextExchangeAt when no usable
    /// hint came back.
    /// </summary>
    private DateTimeOffset _hintedExchangeAt;
    private DateTimeOffset _nextLatestPollAt;
    private DateTimeOffset _nextRecipePollAt;

    public BridgeRunner(
        GameAdapter gameAdapter,
        BridgeClient client,
        BridgeSettingsStore settings,
        OverlayState overlay,
        MelonBridgeLogger logger,
        BridgeOperationalCapabilityState capabilities,
        Func<DateTimeOffset>? utcNow = null)
    {
        _game = gameAdapter;
        _client = client;
        _store = settings;
        _overlay = overlay;
        _logger = logger;
        _capabilities = capabilities;
        // All scheduling compares against this clock; only the overlay's pairing countdown uses
        // Environment.TickCount64.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Loaded once; the same instance goes to the downlink coordinator along with the store,
        // and is mutated and saved in place from then on.
        _settings = settings.Load();
        _downlink = new BridgeDownlinkCoordinator(_phoneRecipes, settings, _settings, _utcNow, new AdvisorDispatchCache());
        _statusWriter = new BridgeStatusWriter(logger);
        _commands = new BridgeCommandReader(logger);
        _commandResults = new BridgeCommandResultWriter(logger);
        _myMixes = new MyMixesWriter(logger);
        _merger = new LiveFactMerger(_baseline);
        // The lambdas make the reader see the fingerprint and runtime session current at each
        // call, not the values at construction.
        _liveOverlay = new LiveOverlayReader(() => _saveFingerprint, () => _statusWriter.RuntimeSession);
        // The handshake and screen-activity files sit in the same directory as the status file.
        _handshakePath = Path.Combine(Path.GetDirectoryName(_statusWriter.StatusPath)!, "bridge-tile-handshake.json");
        _screenActivityPath = Path.Combine(Path.GetDirectoryName(_statusWriter.StatusPath)!, "bridge-screen-activity.json");
        // Every snapshot the game adapter builds passes through MergeLiveFacts before it is sent.
        _game.SnapshotPostProcessor = MergeLiveFacts;
        // A new random challenge per runner, 32 hex characters in the "N" format; the tile's echo
        // of it is what marks the tile ready.
        _overlay.TileChallenge = new TileChallengeStatus(TileChallengeVersion, Guid.NewGuid().ToString("N"), TileChallengeVersion);
        // A stored pairing is resumed only when the token unprotects and the stored scope is
        // valid; the sequence then resumes from the last persisted snapshot sequence.
        if (settings.TryReadToken(_settings, out var token, out var scope))
        {
            _token = token;
            _scope = scope;
            _sequence = _settings.LastSequence;
            _overlay.CanUnlink = true;
        }
    }

    /// <summary>Starts the loop on the thread pool and returns at once; it ends on cancel or Dispose.</summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        // The loop ends on either the caller's token or Dispose's cancellation.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        return Task.Run(async () =>
        {
            var ct = linked.Token;
            // The outer try turns cancellation from TickAsync or Task.Delay into normal
            // completion, and its finally disposes the client only once the loop has ended.
            try
            {
                // A failed tick is logged (throttled) and the loop continues; an exception raised
                // while cancelling escapes the inner catch and ends the loop.
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await TickAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        _logger.WarningThrottled("Bridge tick failed.", ex);
                    }
                    // Forced onto the pool, so a Cancel on the game thread never runs the loop inline.
                    await Task.Delay(TickInterval, ct).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
                }
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
            }
            finally
            {
                _client.Dispose();
            }
        });
    }

    public void Dispose()
    {
        // Dispose only signals the loop; anything Cancel throws, such as from a registered
        // callback, is swallowed so Dispose never throws.
        try { _stop.Cancel(); }
        catch { }
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        // One timestamp for all scheduling in this tick; MergeLiveFacts and the pairing countdown
        // re-read the clock.
        var now = _utcNow();
        // TrackSave runs before anything else in the tick reads _saveFingerprint, so pairing,
        // sending and command checks all see the current save.
        var save = _game.DetectCurrentSave();
        _overlay.SaveLine = save.StatusLine;
        TrackSave(save);
        _myMixes.Write(save);
        _liveOverlayEnabled = _preferences.ReadLiveOverlayEnabled();
        // A rotation reported by the live overlay resets the baseline, but only while the overlay
        // is enabled and the save can pair.
        if (_liveOverlayEnabled && save.IsPairingEligible && _liveOverlay.ReadIfDue(now, false).Rotation)
        {
            _baseline.NotifyRotation();
        }
        // The activity file is read only with adaptive cadence on; otherwise null keeps the
        // regular cadence.
        _visibleScreen = _preferences.ReadAdaptiveCadenceEnabled() ? ReadVisibleScreen() : null;

        if (_token is null)
        {
            // Without a token there is nothing to revoke, so an unlink command here only clears
            // local state; otherwise pairing proceeds.
            if (_commands.TakeUnlink())
            {
                Forget();
                _logger.Info("Unlinked.");
            }
            else
            {
                await PairAsync(save, now, ct).ConfigureAwait(false);
            }
        }
        else
        {
            await RunPairedAsync(save, now, ct).ConfigureAwait(false);
        }

        // Runs after the branch so the capability check sees this tick's exchange mode; a change
        // forces a send on the next paired tick.
        _tileReady = ReadTileEcho();
        if (_capabilities.Update(_exchange.Mode, _tileReady, _downlink.AdvisorDispatchesSupported))
        {
            _heartbeat = true;
        }
        // The status file is written every tick, paired or not.
        _statusWriter.Write(_overlay.Snapshot());
    }

    /// <summary>
    /// A different save drops what belongs to the previous one: the live overlay, its floors, a
    /// pairing code requested for it and the downlink revisions; its first snapshot goes at once.
    /// </summary>
    private void TrackSave(DetectedSave save)
    {
        // Ineligible saves leave the tracked fingerprint alone, so save A, then a menu, then save
        // A again changes nothing, while A then B resets everything below.
        if (!save.IsPairingEligible || save.Fingerprint.Fingerprint == _saveFingerprint) return;
        var previous = _saveFingerprint;
        _saveFingerprint = save.Fingerprint.Fingerprint;
        _liveOverlay.Invalidate();
        _baseline.NotifyRotation();
        // The new save's first snapshot goes on the next paired send.
        _immediate = true;
        if (_pairing is not null)
        {
            _pairing = null;
            _overlay.SetPairing(null, null, null);
            // The minimum deadline makes the next PairAsync request a code for the new save at
            // once.
            _nextPairingAt = DateTimeOffset.MinValue;
        }
        // The ?? is non-null when either revision is set; revisions are dropped only when
        // switching away from a save already tracked in this run, so the first save after start
        // keeps those persisted.
        if (previous.Length > 0 && (_settings.PhoneRecipesRevision ?? _settings.AdvisorDispatchesRevision) is not null)
        {
            _settings.PhoneRecipesRevision = null;
            _settings.AdvisorDispatchesRevision = null;
            _store.Save(_settings);
        }
    }

    private ParsedSnapshot MergeLiveFacts(ParsedSnapshot parsed)
    {
        // With the overlay disabled the parsed snapshot passes through unchanged; otherwise the
        // reader's current document is merged into it.
        if (!_liveOverlayEnabled) return parsed;
        _liveOverlay.TryGetCurrent(_utcNow(), out var document);
        return _merger.Merge(parsed, document!);
    }

    private async Task PairAsync(DetectedSave save, DateTimeOffset now, CancellationToken ct)
    {
        // The deadline moves before any await; the catches overwrite it with now (retry next tick)
        // or RetryBackoff.
        if (!save.IsPairingEligible || now < _nextPairingAt) return;
        _nextPairingAt = now + BridgeConstants.PairingPollInterval;
        try
        {
            // A missing or expired code is replaced, and that tick returns without polling the new
            // code's status.
            if (_pairing is null || now >= _pairing.ExpiresAt)
            {
                _overlay.SetPairing(null, null, null);
                _logger.Info("Requesting pairing code...");
                _pairing = await _client.StartPairingAsync(
                    new PairingStartRequest { SaveFingerprint = save.Fingerprint, GameVersion = save.GameVersion },
                    ct).ConfigureAwait(false);
                // Uses a fresh clock because the request took time; the remaining time is clamped
                // at zero and turned into a TickCount64 deadline, e.g. 300 s left gives
                // TickCount64 + 300000.
                var remaining = _pairing.ExpiresAt - _utcNow();
                _overlay.SetPairing(
                    _pairing.Code,
                    _pairing.ExpiresAt,
                    Environment.TickCount64 + (long)Math.Max(0, remaining.TotalMilliseconds));
                _logger.Info($"Pairing pending: enter code {_pairing.Code} in the DraveVan app.");
                return;
            }

            var status = await _client.GetPairingStatusAsync(_pairing.PairingId, ct).ConfigureAwait(false);
            // An exception from Claim reaches the general catch, which backs off by RetryBackoff;
            // Claim has already cleared _pairing, so a new code is requested after that.
            if (status.Status == "claimed")
            {
                Claim(status, save);
            }
            else if (status.Status != "pending")
            {
                // expired, revoked or unknown: ask for a new code on the next tick.
                _pairing = null;
                _nextPairingAt = now;
            }
        }
        catch (BridgeClientException ex) when (ex.StatusCode == HttpStatusCode.NotFound && _pairing is not null)
        {
            // A 404 while a code is held drops the code and requests a new one on the next tick
            // without backoff.
            _pairing = null;
            _nextPairingAt = now;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.WarningThrottled("Requesting pairing failed; retrying.", ex);
            _nextPairingAt = now + BridgeConstants.RetryBackoff;
        }
    }

    private void Claim(PairingStatusResponse status, DetectedSave save)
    {
        // The id is captured before _pairing is cleared; the code leaves the overlay before
        // validation, so a rejected claim shows no stale code.
        var pairingId = _pairing!.PairingId;
        _pairing = null;
        _overlay.SetPairing(null, null, null);
        // The token must be non-blank and at most 256 characters.
        if (!PairingScope.IsBounded(status.BridgeToken, 256) || status.Scope is null)
        {
            throw new BridgePayloadException("Claimed pairing carried no valid token or scope.");
        }
        // The scope must name the save detected right now; a claim for any other save is rejected.
        status.VerifiedScope = status.Scope.ToPairingScope(pairingId);
        if (status.VerifiedScope.SaveFingerprint.Fingerprint != save.Fingerprint.Fingerprint)
        {
            throw new BridgePayloadException("Claimed pairing is scoped to another save.");
        }

        _token = status.BridgeToken!;
        _scope = status.VerifiedScope;
        // StoreToken's result is ignored: if protection or the write fails, the token still serves
        // this session from _token.
        _store.StoreToken(_settings, _token, _scope);
        // Negotiation restarts, and the cleared attempt deadline plus _immediate make the first
        // snapshot go on the next paired tick.
        _exchange.Reset();
        _immediate = true;
        _nextAttemptAt = DateTimeOffset.MinValue;
        _overlay.CanUnlink = true;
        _logger.Info("Paired. Sending the first snapshot...");
    }

    private async Task RunPairedAsync(DetectedSave save, DateTimeOffset now, CancellationToken ct)
    {
        // Commands run first, and an unlink there clears _token, hence the recheck below.
        await HandleCommandAsync(save, now, ct).ConfigureAwait(false);
        if (_token is null || !save.IsPairingEligible) return;
        // Repair mode, or a scope for a save other than the tracked one, drops the pairing;
        // switching to another save therefore unpairs.
        if (_exchange.Mode == BridgeExchangeMode.Repair || _scope!.SaveFingerprint.Fingerprint != _saveFingerprint)
        {
            _logger.Info("Pairing revoked for this save; requesting a new pairing code.");
            Forget();
            return;
        }

        var legacy = _exchange.Mode == BridgeExchangeMode.Legacy;
        // Legacy mode sends once the attempt deadline has passed; other modes also need the
        // exchange state to allow an attempt.
        var canSend = now >= _nextAttemptAt && (legacy || _exchange.CanAttemptExchange(now));
        var snapshot = _immediate || now >= _nextSnapshotAt;
        // Adaptive cadence: the server's poll hint applies only while the tile shows a screen the
        // exchange feeds.
        var exchangeDue = now >= (_visibleScreen is null ? _nextExchangeAt : _hintedExchangeAt);
        // Sends when a snapshot is due, a heartbeat is forced, or heartbeats are allowed and the
        // exchange cadence is due; e.g. a visible screen with a 10 s hint sends about every 10 s.
        if (canSend && (snapshot || _heartbeat || (_exchange.CanSendHeartbeat && exchangeDue)))
        {
            await SendAsync(save, snapshot, now, ct).ConfigureAwait(false);
        }
        // A Repair decision in SendAsync may have cleared the token, so polling is skipped then.
        if (_token is not null)
        {
            await PollLegacyAsync(now, ct).ConfigureAwait(false);
        }
    }

    private async Task SendAsync(DetectedSave save, bool snapshot, DateTimeOffset now, CancellationToken ct)
    {
        // Captured for the log line, because a resynchronization can set _immediate again before
        // it is read.
        var immediate = _immediate;
        // Not committed to _sequence until an acknowledgement sets the floor.
        var sequence = _sequence + 1;
        try
        {
            var envelope = snapshot ? _game.BuildSnapshot(save, sequence) : _game.BuildHeartbeat(save, sequence);
            BridgeAcknowledgementResult result;
            BridgeIngestAcknowledgement ack;
            int? pollHint = null;
            if (_exchange.Mode == BridgeExchangeMode.Legacy)
            {
                ack = await _client.IngestAsync(_token!, envelope, ct).ConfigureAwait(false);
                // The floor is the largest of the sent, acknowledged and current sequences, e.g.
                // sent 8, ack 7, current 12 gives 12; a stale or unstored ack requires a full
                // resynchronization.
                result = new(Math.Max(sequence, Math.Max(ack.Sequence, ack.CurrentSequence ?? 0)), ack.Stale || !ack.Stored);
            }
            else
            {
                var request = new BridgeExchangeRequest { Envelope = envelope };
                // The request carries the downlink revisions already held locally.
                _downlink.PopulateKnownRevisions(request.Downlink);
                var response = await _client.ExchangeAsync(_token!, request, ct).ConfigureAwait(false);
                ack = response.Ingest;
                result = _exchange.ApplySuccess(ack, sequence, now);
                ApplyDownlink(response.Downlink);
                pollHint = response.PollHintSeconds;
            }

            // Both paths commit the floor, so the next envelope uses floor + 1.
            _sequence = result.SequenceFloor;
            _overlay.Sequence = result.SequenceFloor;
            _heartbeat = false;
            _nextExchangeAt = now + BridgeConstants.SnapshotInterval;
            // A hint counts only when positive and shorter than SnapshotInterval; null, zero or a
            // longer hint leaves the hinted deadline equal to _nextExchangeAt.
            _hintedExchangeAt = pollHint is > 0 && pollHint.Value < BridgeConstants.SnapshotInterval.TotalSeconds
                ? now + TimeSpan.FromSeconds(pollHint.Value)
                : _nextExchangeAt;
            // A required resync, or a heartbeat reporting a changed game version, forces a
            // snapshot; returning skips the baseline commit and the persisted sequence.
            if (result.RequiresFullResynchronization || (!snapshot && ack.GameVersionChanged == true))
            {
                _immediate = true;
                return;
            }
            // Heartbeats stop here; only snapshots commit baselines and persist the sequence.
            if (!snapshot) return;

            // The merger's runtime baseline domains are committed only once the snapshot carrying
            // them has been acknowledged.
            foreach (var domain in _merger.TakeRuntimeBaselineDomains())
            {
                _baseline.CommitRuntimeBaseline(domain);
            }
            _immediate = false;
            _nextSnapshotAt = now + BridgeConstants.SnapshotInterval;
            // Only snapshot sequences are persisted, so a restart resumes from the last synced
            // snapshot.
            _settings.LastSequence = _sequence;
            _store.Save(_settings);
            _logger.Info(immediate ? "Immediate snapshot synced." : "Snapshot synced.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Exceptions raised while cancelling skip this catch and end the tick.
            HandleSendFailure(ex, now);
        }
    }

    private void ApplyDownlink(BridgeExchangeResponseDownlink downlink)
    {
        // Both downlink parts are applied independently for the current save; only Malformed and
        // PersistenceFailed outcomes are logged.
        var phone = _downlink.ApplyPhoneRecipes(downlink.PhoneRecipes, _saveFingerprint);
        var advisor = _downlink.ApplyAdvisorDispatches(downlink.AdvisorDispatches, _saveFingerprint);
        if (phone is BridgeDownlinkApplyOutcome.Malformed or BridgeDownlinkApplyOutcome.PersistenceFailed
            || advisor is BridgeDownlinkApplyOutcome.Malformed or BridgeDownlinkApplyOutcome.PersistenceFailed)
        {
            _logger.WarningThrottled($"Bridge downlink not applied (phone recipes {phone}, advisor dispatches {advisor}).");
        }
    }

    /// <summary>
    /// Retry and Resynchronize wait the policy's delay; StickyLegacy resends through the legacy
    /// path at once; Repair re-pairs; Continue keeps the cadence; Stop backs off by RetryBackoff.
    /// </summary>
    private void HandleSendFailure(Exception ex, DateTimeOffset now)
    {
        // Any send failure marks the phone recipe cache offline for the current save.
        _phoneRecipes.MarkOffline(now, _saveFingerprint);
        // Read before ApplyFailure can change the mode; StickyLegacy while already legacy falls to
        // the default RetryBackoff.
        var wasLegacy = _exchange.Mode == BridgeExchangeMode.Legacy;
        var decision = _exchange.ApplyFailure(ex, _policy, now);
        switch (decision.Action)
        {
            case BridgeRetryAction.StickyLegacy when !wasLegacy:
                // Resends on the next tick, and returns before the throttled warning.
                _nextAttemptAt = now;
                _logger.Info("Bridge exchange unavailable; using legacy sync.");
                return;
            case BridgeRetryAction.Repair:
                _logger.Info("Pairing revoked; requesting a new pairing code.");
                Forget();
                return;
            case BridgeRetryAction.Retry:
            case BridgeRetryAction.Resynchronize:
                // Resynchronize also forces a snapshot; a missing delay falls back to MinDelay.
                _immediate |= decision.Action == BridgeRetryAction.Resynchronize;
                _nextAttemptAt = now + (decision.Delay ?? BridgeRetryPolicy.MinDelay);
                break;
            case BridgeRetryAction.Continue:
                // Treats the attempt as done: the pending snapshot and heartbeat are dropped and
                // every cadence moves a full SnapshotInterval ahead, with the attempt deadline
                // untouched.
                _immediate = false;
                _heartbeat = false;
                _nextSnapshotAt = now + BridgeConstants.SnapshotInterval;
                _nextExchangeAt = _hintedExchangeAt = _nextSnapshotAt;
                break;
            default:
                _nextAttemptAt = now + BridgeConstants.RetryBackoff;
                break;
        }
        _logger.WarningThrottled("Bridge sync failed; retrying.", ex);
    }

    /// <summary>
    /// The latest stored state is polled in either mode; phone recipes are polled in legacy mode
    /// and while the exchange reports them unsupported.
    /// </summary>
    private async Task PollLegacyAsync(DateTimeOffset now, CancellationToken ct)
    {
        var legacy = _exchange.Mode == BridgeExchangeMode.Legacy;
        if (now >= _nextLatestPollAt)
        {
            // The deadline moves before the call, so a failure waits a full interval with no extra
            // backoff.
            _nextLatestPollAt = now + BridgeConstants.LatestPollInterval;
            try
            {
                var latest = await _client.GetLatestStateAsync(_token!, ct).ConfigureAwait(false);
                _overlay.LatestLine = latest.Sequence is { } sequence ? $"Latest: sequence {sequence}" : "Latest: none";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.WarningThrottled("Latest state poll failed.", ex);
            }
        }

        // A null answer clears the cache for this save; a failure marks it offline and waits a
        // full poll interval.
        if ((legacy || _downlink.PhoneRecipesRequireLegacyPoll) && now >= _nextRecipePollAt)
        {
            _nextRecipePollAt = now + BridgeConstants.PhoneRecipePollInterval;
            try
            {
                var recipes = await _client.GetPhoneRecipesAsync(_token!, ct).ConfigureAwait(false);
                if (recipes is null) _phoneRecipes.ClearForScope(_saveFingerprint);
                else _phoneRecipes.Write(recipes, now, _saveFingerprint);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _phoneRecipes.MarkOffline(now, _saveFingerprint);
                _logger.WarningThrottled("Phone recipe poll failed.", ex);
            }
        }
    }

    private async Task HandleCommandAsync(DetectedSave save, DateTimeOffset now, CancellationToken ct)
    {
        // One command is taken per tick, compared case-insensitively; null, unknown, and syncnow
        // for another or an ineligible save are dropped.
        var command = _commands.TakeCommand();
        switch (command?.Command?.ToLowerInvariant())
        {
            case "unlink":
                try
                {
                    // A failed revocation still forgets the token locally.
                    await _client.UnlinkAsync(_token!, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.WarningThrottled("Revoking the bridge token failed; forgetting it here.", ex);
                }
                Forget();
                _logger.Info("Unlinked.");
                break;
            case "syncnow" when save.IsPairingEligible && command.SaveFingerprint == _saveFingerprint:
                _immediate = true;
                _logger.Info("Immediate sync requested.");
                break;
            case "savemix":
                // The result is keyed by the request id and tagged with the command's save
                // fingerprint.
                _commandResults.Write(command.RequestId, await PostMixAsync(command, ct).ConfigureAwait(false), command.SaveFingerprint);
                break;
        }
    }

    private async Task<string> PostMixAsync(BridgeCommand command, CancellationToken ct)
    {
        // A command for another save answers without a network call.
        if (command.SaveFingerprint != _saveFingerprint) return "saveMismatch";
        try
        {
            var posted = await _client.PostPendingMixAsync(_token!, command.Mix!, ct).ConfigureAwait(false);
            // e.g. Accepted and Deduped gives "alreadySent"; 401 or 403 give "unauthorized"
            // unlogged, other failures "unavailable" logged.
            return !posted.Accepted ? "rejected" : posted.Deduped ? "alreadySent" : "sent";
        }
        catch (BridgeClientException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return "unauthorized";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.WarningThrottled("Sending the pending mix failed.", ex);
            return "unavailable";
        }
    }

    /// <summary>Drops the token, its scope and everything scoped to it; pairing starts again.</summary>
    private void Forget()
    {
        // Clears the token in memory and on disk, the downlink's token-scoped state and the
        // exchange mode; _saveFingerprint and _sequence remain, and pairing can start on the next
        // tick.
        _token = null;
        _scope = null;
        _pairing = null;
        _overlay.SetPairing(null, null, null);
        _downlink.ClearTokenScopedState();
        _store.ForgetToken(_settings);
        _exchange.Reset();
        _overlay.CanUnlink = false;
        _nextPairingAt = DateTimeOffset.MinValue;
    }

    /// <summary>True while the tile's bridge-tile-handshake.json echoes the published challenge.</summary>
    private bool ReadTileEcho()
    {
        try
        {
            // Missing, empty or oversized files, wrong values, and malformed JSON all give false;
            // TryGetInt32 throws InvalidOperationException on a non-number, hence that catch.
            var info = new FileInfo(_handshakePath);
            if (!info.Exists || info.Length is <= 0 or > MaxHandshakeBytes) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(_handshakePath));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("version", out var version) && version.TryGetInt32(out var v) && v == TileChallengeVersion
                && root.TryGetProperty("protocolVersion", out var protocol) && protocol.TryGetInt32(out var p) && p == TileChallengeVersion
                && root.TryGetProperty("challenge", out var challenge) && challenge.ValueKind == JsonValueKind.String
                && challenge.GetString() == _overlay.TileChallenge?.Challenge;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The bridge-fed screen bridge-screen-activity.json reports for this run and save, if any.</summary>
    private ScreenActivityScreen? ReadVisibleScreen()
    {
        try
        {
            var info = new FileInfo(_screenActivityPath);
            if (!info.Exists || info.Length is <= 0 or > MaxScreenActivityBytes) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(_screenActivityPath));
            var root = document.RootElement;
            // Only a file written for this runtime session and the current save counts; an earlier
            // run's file gives null and the regular cadence.
            if (root.ValueKind != JsonValueKind.Object
                || Text(root, "runtimeSession") != _statusWriter.RuntimeSession
                || Text(root, "playthroughGeneration") != _saveFingerprint) return null;
            return Text(root, "visibleScreen") switch
            {
                "phoneRecipes" => ScreenActivityScreen.PhoneRecipes,
                "advisorDispatches" => ScreenActivityScreen.AdvisorDispatches,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        // The ValueKind check keeps GetString from throwing; a missing or non-string property
        // gives null, which never matches.
        static string? Text(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
