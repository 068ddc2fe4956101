extern alias bridge;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using B = bridge::DraveVan.BridgeMod;

namespace DraveVan.Tests;

/// <summary>
/// The bridge runner as the mod builds it, against an in-process fake of the bridge backend's HTTP
/// side; its files live under a HOME of the test's own.
/// </summary>
[Collection("UserProfileHome")]
public sealed class BridgeRunnerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-runner-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _folder;
    private readonly FakeBackend _backend = new();
    private readonly B.OverlayState _overlay = new();
    private readonly B.BridgeRunner _runner;
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    public BridgeRunnerTests()
    {
        Environment.SetEnvironmentVariable("HOME", _root);
        _folder = Path.Combine(_root, "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");
        var slot = Path.Combine(_root, "AppData", "LocalLow", "TVGS", "Schedule I", "Saves", "account", "SaveGame_1");
        Directory.CreateDirectory(slot);
        File.WriteAllText(Path.Combine(slot, "Metadata.json"),
            """{"DataType":"MetaData","DataVersion":0,"GameVersion":"0.4.7f12","CreationVersion":"0.4.7f12","CreationDate":{"DataType":"DateTimeData","DataVersion":0,"GameVersion":"0.4.7f12","Year":2025,"Month":1,"Day":2,"Hour":3,"Minute":4,"Second":5}}""");
        File.WriteAllText(Path.Combine(slot, "Game.json"),
            """{"DataType":"GameData","DataVersion":0,"GameVersion":"0.4.7f12","Seed":42}""");

        var logger = new B.MelonBridgeLogger(new MelonLoader.MelonLogger.Instance("test"), _overlay.SetStatus);
        var capabilities = new B.BridgeOperationalCapabilityState();
        var game = new B.GameAdapter(logger, capabilities.Current, () => new B.RuntimeActiveSave(slot));
        var client = new B.BridgeClient("https://bridge-backend.example", _backend);
        _runner = new B.BridgeRunner(game, client, B.BridgeSettingsStore.Create(logger), _overlay, logger, capabilities, () => _now);
    }

    public void Dispose()
    {
        _runner.Dispose();
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Status => _overlay.Snapshot().Status;
    private string PathOf(string name) => Path.Combine(_folder, name);
    private Task Tick() => _runner.TickAsync(CancellationToken.None);

    private async Task Advance(double seconds)
    {
        _now = _now.AddSeconds(seconds);
        await Tick();
    }

    private int Count(string route) => _backend.Requests.Count(r => r.Route == route);

    /// <summary>Code requested, claimed at the stand-in, and (optionally) the first snapshot sent.</summary>
    private async Task Pair(bool firstSync = true)
    {
        await Tick();
        _backend.PairingStatus = "claimed";
        await Advance(5);
        if (firstSync) await Tick();
    }

    private void WriteCommand(string json) => File.WriteAllText(PathOf("bridge-command.json"), json);

    private string SyncNow() =>
        $$"""{"command":"syncNow","version":1,"saveFingerprint":"{{_backend.Fingerprint}}","requestId":"{{Guid.NewGuid():N}}","requestedAt":"2026-01-01T00:00:00Z"}""";

    [Fact]
    public async Task Pairing_shows_the_code_with_a_qr_deadline_then_pairs_on_claim_keeping_the_token_for_the_session_only()
    {
        await Tick();

        _overlay.ReadPairing(out var code, out var deadline);
        Assert.Equal("ABCD2345", code);
        Assert.True(deadline > Environment.TickCount64);
        Assert.Contains("Pairing pending", Status);
        Assert.Contains("\"pairingCode\":\"ABCD2345\"", File.ReadAllText(PathOf("bridge-status.json")));
        Assert.Equal("Save: SaveGame_1", _overlay.SaveLine);

        _backend.PairingStatus = "claimed";
        await Advance(5);

        Assert.Contains("Paired", Status);
        Assert.Null(_overlay.Snapshot().PairingCode);
        Assert.True(_overlay.CanUnlink);
        // DPAPI refuses off Windows: nothing is written for the token and the tile's seam is absent.
        Assert.False(File.Exists(PathOf("bridge-auth.json")));
        Assert.DoesNotContain("tok-1", File.Exists(PathOf("bridge-settings.json")) ? File.ReadAllText(PathOf("bridge-settings.json")) : "");
    }

    [Fact]
    public async Task Paired_runner_uploads_a_snapshot_with_the_bearer_token_and_sync_now_gives_immediate_synced_with_a_higher_sequence()
    {
        await Pair();
        var first = _overlay.Sequence;
        var upload = _backend.Requests.Last(r => r.Route == "POST /api/bridge/exchange");
        Assert.Equal("tok-1", upload.Token);
        Assert.Equal("snapshot", (string?)upload.Body!["envelope"]!["envelopeType"]);
        Assert.Equal(_backend.Fingerprint, (string?)upload.Body["envelope"]!["saveFingerprint"]!["fingerprint"]);

        WriteCommand(SyncNow());
        await Tick();

        Assert.Equal("Immediate snapshot synced.", Status);
        Assert.True(_overlay.Sequence > first);
        var status = JsonNode.Parse(File.ReadAllText(PathOf("bridge-status.json")))!;
        Assert.Equal("Immediate snapshot synced.", (string?)status["status"]);
        Assert.Equal("Save: SaveGame_1", (string?)status["saveLine"]);
        Assert.Equal(_overlay.Sequence, (long)status["sequence"]!);
        Assert.Equal($"Latest: sequence {first}", (string?)status["latestLine"]); // polled in exchange mode too
        Assert.True((bool)status["canUnlink"]!);
        Assert.False(string.IsNullOrEmpty((string?)status["runtimeSession"]));
        Assert.Equal(1, (int)status["tileChallenge"]!["version"]!);
    }

    [Fact]
    public async Task Exchange_downlink_is_written_to_both_cache_files_and_its_revisions_are_sent_back()
    {
        var at = _now.ToString("O");
        _backend.PhoneSlice = new
        {
            state = "changed", revision = "r1",
            payload = new { schemaVersion = 1, snapshotId = "s1", publishedAt = at, expiresAt = _now.AddDays(1).ToString("O"), recipes = Array.Empty<object>(), omittedCount = 0 },
        };
        _backend.AdvisorSlice = new
        {
            state = "changed", revision = "a1",
            payload = new
            {
                scopeGeneration = "g1", capturedAt = at,
                dispatches = new[] { new { id = "d1", createdAt = at, headline = "Margins", body = "Raise prices.", personaId = "default", voiceVersion = "v1", triggerId = "t1" } },
            },
        };
        await Pair();

        Assert.Contains(_backend.Fingerprint, File.ReadAllText(PathOf("phone-recipes-cache.json")));
        Assert.Contains("\"revision\":\"a1\"", File.ReadAllText(PathOf("advisor-dispatches-cache.json")));

        _backend.PhoneSlice = new { state = "unchanged", revision = "r1" };
        _backend.AdvisorSlice = new { state = "unchanged", revision = "a1" };
        await Advance(30);
        var downlink = _backend.Requests.Last(r => r.Route == "POST /api/bridge/exchange").Body!["downlink"]!;
        Assert.Equal("r1", (string?)downlink["phoneRecipes"]);
        Assert.Equal("a1", (string?)downlink["advisorDispatches"]);
    }

    [Fact]
    public async Task Unlink_revokes_at_the_backend_and_clears_token_scoped_caches_and_status()
    {
        _backend.PhoneSlice = new
        {
            state = "changed", revision = "r1",
            payload = new { schemaVersion = 1, snapshotId = "s1", publishedAt = _now.ToString("O"), expiresAt = _now.AddDays(1).ToString("O"), recipes = Array.Empty<object>(), omittedCount = 0 },
        };
        await Pair();
        Assert.True(File.Exists(PathOf("phone-recipes-cache.json")));

        WriteCommand("""{"command":"unlink"}""");
        await Tick();

        Assert.Equal("tok-1", _backend.Requests.Single(r => r.Route == "POST /api/bridge/unlink").Token);
        Assert.Equal("Unlinked.", Status);
        Assert.False(File.Exists(PathOf("phone-recipes-cache.json")));
        Assert.Contains("\"canUnlink\":false", File.ReadAllText(PathOf("bridge-status.json")));

        await Tick();
        Assert.Equal(2, Count("POST /api/bridge/pairing"));
    }

    [Fact]
    public async Task Tile_echo_of_the_published_challenge_advertises_advisor_dispatches_in_a_heartbeat()
    {
        await Pair();
        var challenge = (string?)JsonNode.Parse(File.ReadAllText(PathOf("bridge-status.json")))!["tileChallenge"]!["challenge"];
        File.WriteAllText(PathOf("bridge-tile-handshake.json"),
            $$"""{"version":1,"protocolVersion":1,"challenge":"{{challenge}}","tileBuild":"test"}""");

        await Tick();
        await Tick();

        var heartbeat = _backend.Requests.Last(r => r.Route == "POST /api/bridge/exchange").Body!["envelope"]!;
        Assert.Equal("heartbeat", (string?)heartbeat["envelopeType"]);
        Assert.NotNull(heartbeat["capabilities"]!["features"]!["advisorDispatches"]);
        Assert.NotNull(heartbeat["capabilities"]!["features"]!["bridgeExchange"]);
    }

    [Fact]
    public async Task Exchange_404_switches_to_legacy_ingest_and_the_latest_state_poll()
    {
        await Pair(firstSync: false);
        _backend.Override = route => route == "POST /api/bridge/exchange" ? (HttpStatusCode.NotFound, null, null) : null;

        await Tick();
        Assert.Contains("legacy", Status);

        await Tick();
        Assert.Equal(1, Count("POST /api/bridge/envelopes"));
        Assert.Equal("Immediate snapshot synced.", Status);

        await Advance(30);
        Assert.Equal(2, Count("POST /api/bridge/envelopes"));
        Assert.Equal("Latest: sequence 2", _overlay.LatestLine);
        Assert.Equal(1, Count("POST /api/bridge/exchange"));
    }

    [Theory]
    [InlineData(503, null, 7, 7)]   // transient: the server's Retry-After
    [InlineData(429, null, 5, 5)]   // too many requests: the server's Retry-After
    [InlineData(409, null, 3, 3)]   // resynchronize after the server's delay
    [InlineData(403, null, null, 30)] // continue: keep the cadence
    [InlineData(400, null, null, 10)] // stop: back off by RetryBackoff
    [InlineData(401, null, null, -1)] // repair: re-pair
    [InlineData(403, "SAVE_SCOPE_MISMATCH", null, -1)]
    public async Task Exchange_failures_retry_back_off_or_re_pair_as_the_policy_decides(int status, string? code, int? retryAfter, int waitSeconds)
    {
        _backend.PhoneSlice = new
        {
            state = "changed", revision = "r1",
            payload = new { schemaVersion = 1, snapshotId = "s1", publishedAt = _now.ToString("O"), expiresAt = _now.AddDays(1).ToString("O"), recipes = Array.Empty<object>(), omittedCount = 0 },
        };
        await Pair();
        WriteCommand(SyncNow());
        _backend.Override = route => route == "POST /api/bridge/exchange"
            ? ((HttpStatusCode)status, code is null ? null : new { error = new { code, message = code } }, retryAfter)
            : null;
        await Tick();
        var exchanges = Count("POST /api/bridge/exchange");

        if (waitSeconds < 0)
        {
            Assert.Contains("Pairing revoked", Status);
            Assert.False(_overlay.CanUnlink);
            await Tick();
            Assert.Equal(2, Count("POST /api/bridge/pairing"));
            return;
        }
        // The phone recipes shown are marked offline, as a failed legacy poll marks them.
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(PathOf("phone-recipes-cache.json")))!["offlineSince"]);

        await Advance(waitSeconds - 1);
        Assert.Equal(exchanges, Count("POST /api/bridge/exchange"));
        await Advance(1);
        Assert.Equal(exchanges + 1, Count("POST /api/bridge/exchange"));
    }

    [Theory]
    [InlineData("phoneRecipes", true, true, true)]
    [InlineData(null, true, true, false)]
    [InlineData("phoneRecipes", false, true, false)] // adaptiveCadenceEnabled false
    [InlineData("phoneRecipes", true, false, false)] // written for another runtime session
    public async Task Server_poll_hint_paces_heartbeats_only_while_the_tile_shows_a_bridge_fed_screen(string? screen, bool adaptive, bool ourSession, bool hinted)
    {
        _backend.PollHint = 10;
        await Pair();
        await Tick(); // the heartbeat re-advertising the capabilities
        var session = ourSession ? (string?)JsonNode.Parse(File.ReadAllText(PathOf("bridge-status.json")))!["runtimeSession"] : "other";
        File.WriteAllText(PathOf("bridge-screen-activity.json"), JsonSerializer.Serialize(new
        {
            playthroughGeneration = _backend.Fingerprint, runtimeSession = session, tileInstanceId = "tile-1",
            sequence = 1, updatedAt = _now.ToString("O"), visibleScreen = screen,
        }));
        if (!adaptive) File.WriteAllText(PathOf("bridge-preferences.json"), """{"schemaVersion":1,"adaptiveCadenceEnabled":false}""");
        var exchanges = Count("POST /api/bridge/exchange");

        await Advance(10);

        Assert.Equal(exchanges + (hinted ? 1 : 0), Count("POST /api/bridge/exchange"));
    }

    [Fact]
    public async Task An_expired_pairing_code_is_replaced_by_a_new_one()
    {
        await Tick();
        _backend.PairingStatus = "expired";

        await Advance(5);
        await Tick();

        _overlay.ReadPairing(out var code, out _);
        Assert.Equal("EFGH6789", code);
        Assert.Equal(2, Count("POST /api/bridge/pairing"));
    }

    [Fact]
    public async Task Save_mix_command_is_posted_and_its_result_written_for_the_tile()
    {
        await Pair();
        WriteCommand($$$"""
            {"command":"saveMix","saveFingerprint":"{{{_backend.Fingerprint}}}","requestId":"req-1","mix":{"productId":"ogkush","ingredientIds":["cuke"],"capturedAt":"2026-01-01T00:00:00Z","source":"inGameTile","steps":[{"ingredientId":"cuke","outputProductId":"mix-1","outputEffects":["Energizing"]}]}}
            """);

        await Tick();

        Assert.Equal("ogkush", (string?)_backend.Requests.Single(r => r.Route == "POST /api/bridge/pending-mixes").Body!["productId"]);
        Assert.Contains("\"status\":\"sent\"", File.ReadAllText(PathOf("bridge-command-result-req-1.json")));
    }

    [Theory]
    [InlineData(429, """{"error":{"code":"RATE_LIMITED","retryAfterSeconds":9}}""", "client")]
    [InlineData(200, "not json", "payload")]
    [InlineData(200, "oversized", "payload")]
    public async Task Client_maps_error_statuses_and_bad_bodies(int status, string body, string expected)
    {
        var backend = new FakeBackend
        {
            Override = _ => ((HttpStatusCode)status, null, null),
            RawBody = body == "oversized" ? "\"" + new string('x', 300 * 1024) + "\"" : body,
        };
        using var client = new B.BridgeClient("https://bridge-backend.example", backend);

        var error = await Record.ExceptionAsync(() => client.GetLatestStateAsync("tok", CancellationToken.None));

        if (expected == "payload")
        {
            Assert.IsType<B.BridgePayloadException>(error);
            return;
        }
        var clientError = Assert.IsType<B.BridgeClientException>(error);
        Assert.Equal(HttpStatusCode.TooManyRequests, clientError.StatusCode);
        Assert.Equal("RATE_LIMITED", clientError.Code);
        Assert.Equal(TimeSpan.FromSeconds(9), clientError.RetryAfter);
    }

    /// <summary>The bridge backend's calls, in memory: codes, claim, acknowledgements with the sent sequence.</summary>
    private sealed class FakeBackend : HttpMessageHandler
    {
        private readonly Queue<string> _codes = new(["ABCD2345", "EFGH6789", "JKLM2345"]);
        private int _pairings;
        private long _lastSequence;
        private JsonNode? _pairedSave;

        public List<(string Route, string? Token, JsonNode? Body)> Requests { get; } = [];
        public string PairingStatus { get; set; } = "pending";
        public object PhoneSlice { get; set; } = new { state = "notPublished" };
        public object AdvisorSlice { get; set; } = new { state = "notConsented" };
        public Func<string, (HttpStatusCode, object?, int?)?>? Override { get; set; }
        public string? RawBody { get; set; }
        public int? PollHint { get; set; }
        public string Fingerprint => (string)_pairedSave!["fingerprint"]!;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var route = request.Method + " " + request.RequestUri!.AbsolutePath;
            var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            Requests.Add((route, request.Headers.Authorization?.Parameter, body));
            var (status, json, retryAfter) = Override?.Invoke(route) ?? Route(route, body);
            var response = new HttpResponseMessage(status)
            {
                Content = new StringContent(RawBody ?? (json is null ? "" : JsonSerializer.Serialize(json)), Encoding.UTF8, "application/json"),
            };
            if (retryAfter is { } seconds) response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));
            return response;
        }

        private (HttpStatusCode, object?, int?) Route(string route, JsonNode? body)
        {
            switch (route)
            {
                case "POST /api/bridge/pairing":
                    _pairedSave = body!["saveFingerprint"]!.DeepClone();
                    PairingStatus = "pending";
                    return Ok(new { pairingId = "pair-" + ++_pairings, code = _codes.Dequeue(), expiresAt = DateTimeOffset.UtcNow.AddMinutes(10) });
                case "POST /api/bridge/exchange":
                    return Ok(new JsonObject
                    {
                        ["ingest"] = Ingest(body!["envelope"]!),
                        ["downlink"] = JsonSerializer.SerializeToNode(new { phoneRecipes = PhoneSlice, advisorDispatches = AdvisorSlice }),
                        ["pollHintSeconds"] = PollHint,
                    });
                case "POST /api/bridge/envelopes":
                    return Ok(Ingest(body!));
                case "GET /api/bridge/latest":
                    return Ok(new { sequence = _lastSequence });
                case "POST /api/bridge/pending-mixes":
                    return Ok(new { accepted = true, deduped = false, mixId = "mix-1" });
                case "POST /api/bridge/unlink":
                    return (HttpStatusCode.NoContent, null, null);
            }
            if (route.StartsWith("GET /api/bridge/pairing/", StringComparison.Ordinal))
            {
                return PairingStatus == "claimed"
                    ? Ok(new { status = "claimed", bridgeToken = "tok-" + _pairings, scope = new { deviceId = "device-1", profileId = "profile-1", saveFingerprint = _pairedSave } })
                    : Ok(new { status = PairingStatus });
            }
            return (HttpStatusCode.NotFound, null, null);
        }

        private JsonObject Ingest(JsonNode envelope)
        {
            _lastSequence = (long)envelope["sequence"]!;
            return new JsonObject { ["stored"] = true, ["stale"] = false, ["sequence"] = _lastSequence };
        }

        private static (HttpStatusCode, object?, int?) Ok(object json) => (HttpStatusCode.OK, json, null);
    }
}
