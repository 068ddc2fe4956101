/*
 * Covers the layout feature without a game world: the journal store that keeps each apply's
 * sequence, debit and state on disk, and dismissal of journals written under another runtime
 * tuple. It also covers the planner's motel-grid checks and the culture-independent save
 * fingerprint. The backend client and sync manager run through a recording message handler.
 * LayoutsGameTests then joins capture, the local library, apply, rollback and recovery on
 * in-process game singletons. It advances a frame clock and load/save generation counters by hand
 * so each phase can be observed.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraveVan.BridgeContracts;
using DraveVan.PhoneTile;
using DraveVan.PhoneTile.Layouts;
using DraveVan.PhoneTile.Layouts.Catalog;
using DraveVan.PhoneTile.Layouts.Engine;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tiles;
using S1API.Money;
using UnityEngine;
using Xunit;
using NativeProperty = Il2CppScheduleOne.Property.Property;
using Geometry = DraveVan.PhoneTile.Layouts.Targeting.GeneratedLayoutApplyProperties;

namespace DraveVan.Tests;

public sealed class LayoutsTests : IDisposable
{
    /// <summary>
    /// Grid GUID the planner accepts for the motel; the theory below shows a different grid id is
    /// refused.
    /// </summary>
    private const string MotelGrid = "efc3aaed-d40e-4075-8fc5-79664c851628";
    private const string Save = "v2-layout-save";
    /// <summary>
    /// Runtime identity that stores and jobs are bound to; OtherTuple differs only in the phone mod
    /// version, and that alone makes its journals foreign to a Tuple store.
    /// </summary>
    private static readonly LayoutApplyRuntimeTuple Tuple = new("0.4.7f12", "ml", "s1", "absent", "core", "phone", "absent");
    private static readonly LayoutApplyRuntimeTuple OtherTuple = Tuple with { PhoneModVersion = "phone-old" };
    /// <summary>
    /// Each test instance gets its own temp root, deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-layouts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Admission is delegated to LayoutRuntimeSupportPolicy for the same tuple the store is bound
    /// to.
    /// </summary>
    private LayoutApplyJournalStore Store(LayoutApplyRuntimeTuple tuple) =>
        new(Path.Combine(_root, "layout-journals"), tuple, journal => LayoutRuntimeSupportPolicy.AdmitsJournal(tuple, journal));

    /// <summary>
    /// One grid operation at cell (5,3) of the motel grid, priced 2500 cents. The -2500 and 10000
    /// pair with Debited's post-debit balance of 7500 (10000 − 2500). Placeholder GUIDs are allowed
    /// so Guid.Empty can stand as the object id.
    /// </summary>
    private static LayoutPrimitiveJob Job(LayoutApplyRuntimeTuple tuple) => LayoutPrimitiveJob.CreateBound(
        "layout-" + Guid.NewGuid().ToString("N"), -2500, 10000, tuple, Save, "motelroom", new string('a', 64),
        GeneratedLayoutApplyCatalog.CatalogRevision, Geometry.LayoutRevision, "binding",
        [new LayoutPrimitiveOperation(Guid.Empty, "pot", LayoutPlacementClass.Grid, null)
            { GameItemId = "airpot", GridOrSurfaceId = MotelGrid, NativeX = 5, NativeY = 3, RequiredConfiguration = "cfg" }],
        allowGuidPlaceholders: true, confirmedPriceCents: [2500]);

    private static string Json(LayoutApplyJournal journal) => JsonSerializer.Serialize(journal);

    /// <summary>
    /// Moves a journal one step to Debited; sequences must grow by exactly one per save, and 7500
    /// is 10000 minus the 2500 debit.
    /// </summary>
    private static LayoutApplyJournal Debited(LayoutApplyJournal journal) => journal with
    {
        State = LayoutApplyState.Debited, DebitApplied = true, DebitOutcome = LayoutDebitOutcome.Applied,
        PostDebitBalanceCents = 7500, Sequence = journal.Sequence + 1,
    };

    [Fact]
    public void JournalStore_CreatesSavesNextSequenceAndLoadsItBack()
    {
        var store = Store(Tuple);
        var job = Job(Tuple);
        var created = store.Create(LayoutPrimitiveJob.ToJournal(job, LayoutApplyState.Journaled, false, false));
        // A fresh journal is admitted and rebuilds its job (its debit is not yet observed).
        Assert.True(store.TryAdmitRecovery(created, out _));
        // Round trip: the operations rebuilt from the journal equal the job's.
        Assert.Equal(job.Operations, LayoutPrimitiveJob.FromJournal(created).Operations);

        // Save returns the stored journal. Created at sequence 1 plus one step gives 2. The loaded
        // file serialises identically, and a debited journal keeps the property Active.
        var saved = store.Save(Debited(created));

        Assert.Equal(Json(saved), Json(store.Load(job.JobId)));
        Assert.Equal(2, saved.Sequence);
        Assert.Equal(LayoutJournalState.Active, store.GetPropertyJournalState(Save, "motelroom"));
    }

    [Fact]
    public void JournalStore_RefusesSaveOutOfSequence()
    {
        var store = Store(Tuple);
        var created = store.Create(LayoutPrimitiveJob.ToJournal(Job(Tuple), LayoutApplyState.Journaled, false, false));

        // A jump of two in sequence and a second Create of the same job are both refused, and the
        // file on disk keeps the created contents.
        Assert.Throws<InvalidDataException>(() => store.Save(Debited(created) with { Sequence = created.Sequence + 2 }));
        Assert.Throws<InvalidDataException>(() => store.Create(created));
        Assert.Equal(Json(created), Json(store.Load(created.JobId)));
    }

    [Fact]
    public void JournalStore_RefusesAnotherBindingAndIllegalTransition()
    {
        var store = Store(Tuple);
        var created = store.Create(LayoutPrimitiveJob.ToJournal(Job(Tuple), LayoutApplyState.Journaled, false, false));

        // Changing the debit delta away from the job's binding is a data error. Jumping straight
        // from Journaled to Succeeded is an illegal transition and throws a different exception
        // type.
        Assert.Throws<InvalidDataException>(() => store.Save(Debited(created) with { DebitDeltaCents = -1 }));
        Assert.Throws<InvalidOperationException>(() => store.Save(created with { State = LayoutApplyState.Succeeded, Sequence = 2 }));
    }

    [Fact]
    public void JournalStore_TagsMissingAndForeignJournals()
    {
        // Journal written by a store bound to OtherTuple, then read by a store bound to Tuple.
        var old = Store(OtherTuple);
        var journal = old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false));
        var store = Store(Tuple);

        var foreign = Assert.Throws<InvalidDataException>(() => store.Load(journal.JobId));
        var missing = Assert.Throws<InvalidDataException>(() => store.Load("layout-" + Guid.NewGuid().ToString("N")));
        // A job id with a relative path segment must not resolve outside the journal directory; it
        // is tagged like a foreign journal.
        var escape = Assert.Throws<InvalidDataException>(() => store.JournalPath("../bridge-auth"));

        Assert.Equal(LayoutAdmissionFailure.OutsideTrustedNamespace, LayoutAdmissionErrors.Reason(foreign));
        Assert.Equal(LayoutAdmissionFailure.MissingAuthority, LayoutAdmissionErrors.Reason(missing));
        Assert.Equal(LayoutAdmissionFailure.OutsideTrustedNamespace, LayoutAdmissionErrors.Reason(escape));
        // Create also refuses this foreign journal under an altered job id.
        Assert.Throws<InvalidDataException>(() => store.Create(journal with { JobId = "layout-x" }));
    }

    [Fact]
    public void JournalStore_ForeignTupleIsLegacyUntilDismissed()
    {
        var old = Store(OtherTuple);
        // The foreign journal is debited, so this store cannot resume it and the property reads
        // RecoveryRequired until the journal is dismissed.
        var journal = old.Save(Debited(old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false))));
        var store = Store(Tuple);

        Assert.False(store.TryAdmitRecovery(journal, out _));
        Assert.Equal(LayoutJournalState.RecoveryRequired, store.GetPropertyJournalState(Save, "motelroom"));
        // The pending description carries the SHA-256 of the journal file's bytes in lowercase hex
        // and the 2500 cents charged.
        var described = Assert.Single(LayoutLegacyDismissalConfirmation.DescribePending(store, () => Save, _ => false).Pending);
        var bytes = File.ReadAllBytes(store.JournalPath(journal.JobId));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), described.SourceJournalSha256);
        Assert.Equal(2500, described.ChargedAmountCents);

        // Confirming against another property code is refused; only the journal's own property,
        // motelroom, is accepted.
        Assert.False(LayoutLegacyDismissalConfirmation.Confirm(store, described, true, true, Save, "barn"));
        Assert.True(LayoutLegacyDismissalConfirmation.Confirm(store, described, true, true, Save, "motelroom"));

        // After dismissal the property is unblocked and nothing is pending, yet the journal file's
        // bytes are unchanged, so dismissal does not rewrite the journal itself.
        Assert.Equal(LayoutJournalState.None, store.GetPropertyJournalState(Save, "motelroom"));
        Assert.Empty(LayoutLegacyDismissalConfirmation.DescribePending(store, () => Save, _ => false).Pending);
        Assert.Equal(bytes, File.ReadAllBytes(store.JournalPath(journal.JobId)));
    }

    [Fact]
    public void JournalStore_DismissalOfChangedJournalIsRefused()
    {
        var old = Store(OtherTuple);
        var journal = old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false));
        var store = Store(Tuple);
        // The description is taken before the old runtime saves again. The changed file no longer
        // matches it, so confirmation fails and the property stays RecoveryRequired.
        var described = store.DescribeLegacy(journal.JobId);
        old.Save(Debited(journal));

        Assert.False(LayoutLegacyDismissalConfirmation.Confirm(store, described, true, true, Save, "motelroom"));
        Assert.Equal(LayoutJournalState.RecoveryRequired, store.GetPropertyJournalState(Save, "motelroom"));
    }

    [Fact]
    public void JournalStore_CompletedHistoryNoLongerBlocks()
    {
        var store = Store(Tuple);
        var journal = store.Create(LayoutPrimitiveJob.ToJournal(Job(Tuple), LayoutApplyState.Journaled, false, false));
        // Cancelled with no debit certain is terminal history: it neither blocks the property nor
        // appears among recovery-pending journals.
        store.Save(journal with { State = LayoutApplyState.Cancelled, DebitOutcome = LayoutDebitOutcome.NoDebitCertain, Sequence = 2 });

        Assert.Equal(LayoutJournalState.None, store.GetPropertyJournalState(Save, "motelroom"));
        Assert.Empty(store.LoadRecoveryPending(Save));
    }

    [Fact]
    public void JournalStore_UnreadableFileIsKeptAndReported()
    {
        var store = Store(Tuple);
        Directory.CreateDirectory(Path.Combine(_root, "layout-journals"));
        // An unparseable file placed in the journal directory.
        File.WriteAllText(Path.Combine(_root, "layout-journals", "layout-broken.journal.json"), "{not json");

        // Discovery reports the integrity warning instead of throwing and leaves the broken file
        // in place.
        var discovery = LayoutLegacyDismissalConfirmation.DescribePending(store, () => Save, _ => false);

        Assert.Equal(LayoutRecoveryCopy.IntegrityWarning, discovery.IntegrityError);
        Assert.True(File.Exists(Path.Combine(_root, "layout-journals", "layout-broken.journal.json")));
    }

    [Fact]
    public void LegacyDismissal_QueuedUnderBridgeGenerationRunsAgainstLayoutSave()
    {
        var old = Store(OtherTuple);
        var journal = old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false));
        var store = Store(Tuple);
        var visible = LayoutLegacyDismissalConfirmation.DescribePending(store, () => Save, _ => false).Pending;
        var queue = new PhoneUiActionQueue();
        // The queue's generation is the bridge's token, not the layout save id; an action queued
        // under it must still run against Save.
        queue.SetSaveGeneration("v2-bridge-generation");

        var action = PhoneUiLegacyDismissalAction.CreateConfirmed(visible[0], true, "v2-bridge-generation", visible);
        Assert.NotNull(action);
        Assert.True(queue.TryEnqueue(action!));
        Assert.True(queue.TryDequeue(out var dequeued));

        // Execute refuses a different save. It also refuses when the last predicate returns true
        // for this journal's id. With the save matching and the predicate false it succeeds.
        Assert.False(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, "v2-other-save", "motelroom", _ => false));
        Assert.False(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, Save, "motelroom", id => id == journal.JobId));
        Assert.True(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, Save, "motelroom", _ => false));
        Assert.Equal(LayoutJournalState.None, store.GetPropertyJournalState(Save, "motelroom"));
    }

    /// <summary>
    /// Captured GridItemData object on the given grid at (x, y), rotation 0, with a fresh object
    /// GUID.
    /// </summary>
    private static BridgeLayoutObject GridObject(string itemId, int x, int y, string grid = MotelGrid) => new()
    {
        DataType = "GridItemData", ItemId = itemId, ObjectGuid = Guid.NewGuid().ToString(), GridGuid = grid,
        X = x, Y = y, Rotation = 0,
    };

    /// <summary>
    /// Turns captured objects into a reviewed placement scope for motelroom, failing the test with
    /// the adapter's reason if it cannot.
    /// </summary>
    private static ReviewedPrimitivePlacementScope MotelScope(params BridgeLayoutObject[] objects)
    {
        var property = new BridgeLayoutProperty { PropertyCode = "motelroom", Objects = [.. objects] };
        var adapted = LayoutCapturedScopeAdapter.Create(property, "motelroom");
        Assert.True(adapted.Succeeded, adapted.Reason);
        return adapted.Scope!;
    }

    /// <summary>
    /// The only item ids the planner knows in these tests, both grid-placed.
    /// </summary>
    private static readonly LayoutRuntimeCatalogItem[] RuntimeCatalog =
        [new("airpot", LayoutPlacementClass.Grid), new("mushroombed", LayoutPlacementClass.Grid)];

    [Fact]
    public void Planner_FindsTheGeometryGridOfACapturedLayout()
    {
        var scope = MotelScope(GridObject("airpot", 5, 3), GridObject("mushroombed", 5, 0));

        // Both objects fall inside the motel geometry, so each operation targets the motel grid
        // id.
        var plan = LayoutPlacementPlanner.Plan("layout-plan", RuntimeCatalog, scope);

        Assert.Null(plan.FailureCode);
        Assert.Equal(2, plan.Operations.Count);
        Assert.All(plan.Operations, operation => Assert.Equal(MotelGrid, operation.GridOrSurfaceId));
        Assert.True(GateBReviewedPrimitive.IsExactMotelScope(GateBReviewedPrimitive.MotelScope));
        // The game's MOTEL_ROOM code resolves to the lower-case property code used everywhere
        // else.
        Assert.Equal("motelroom", LayoutPropertyCode.ResolveGameCode("MOTEL_ROOM"));
    }

    /// <summary>
    /// Cell (8,0) lies outside the motel geometry and the second case names a grid that isn't the
    /// motel's; both give PRIMITIVE_SCOPE_INVALID.
    /// </summary>
    [Theory]
    [InlineData(8, 0, MotelGrid)]
    [InlineData(5, 3, "00000000-0000-0000-0000-000000000001")]
    public void Planner_RefusesCellsAndGridsOutsideTheGeometry(int x, int y, string grid)
    {
        var scope = MotelScope(GridObject("airpot", x, y, grid));

        Assert.Equal("PRIMITIVE_SCOPE_INVALID", LayoutPlacementPlanner.Plan("layout-plan", RuntimeCatalog, scope).FailureCode);
    }

    [Fact]
    public void SaveFingerprint_OfANegativeSeedIsTheSameUnderEveryRegionalFormat()
    {
        // A save slot holding a creation date and a negative seed, the inputs the fingerprint
        // reads.
        var slot = Path.Combine(_root, "account", "SaveGame_1");
        Directory.CreateDirectory(slot);
        File.WriteAllText(Path.Combine(slot, "Metadata.json"),
            """{"CreationDate":{"Year":2026,"Month":1,"Day":2,"Hour":3,"Minute":4,"Second":5}}""");
        File.WriteAllText(Path.Combine(slot, "Game.json"), """{"Seed":-918273645}""");
        // Computes the fingerprint under one current culture, restoring the previous culture even
        // when the assertion throws.
        string Fingerprint(string culture)
        {
            var previous = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try { Assert.True(LayoutSaveFingerprint.TryCreate(slot, out var fingerprint)); return fingerprint; }
            finally { CultureInfo.CurrentCulture = previous; }
        }

        // en-US and sv-SE can format negative numbers with different minus signs, so equal results
        // show the seed is formatted culture-independently.
        Assert.Equal(Fingerprint("en-US"), Fingerprint("sv-SE"));
    }

    /// <summary>
    /// Recording HttpMessageHandler: it stores each request with its body read as text, then
    /// returns what the supplied function builds. Tests can then check the URL, headers and
    /// payload.
    /// </summary>
    private sealed class Backend(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return respond(request);
        }
    }

    /// <summary>
    /// JSON reply with the given status code.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    [Fact]
    public async Task BackendClient_PushesWithTokenAndReadsTheRevision()
    {
        var backend = new Backend(_ => Reply(HttpStatusCode.OK, new { layoutId = "layout-1", revisionId = "rev-1", contentHash = "abc", created = true }));
        var client = new LayoutBackendClient("http://backend.test/", new HttpClient(backend));

        var result = await client.PushLayoutAsync("tok", new LayoutPushRequest("Motel", "motelroom", "motelroom", 2500, 1, "{}"), CancellationToken.None);

        Assert.Equal(new LayoutPushResult(LayoutSyncOutcome.Ok, null, "layout-1", "rev-1", "abc", true), result);
        var (request, body) = Assert.Single(backend.Seen);
        // The trailing slash on the base address is not doubled: the push posts to /api/layouts.
        Assert.Equal("http://backend.test/api/layouts", request.RequestUri!.ToString());
        // The token goes out as a Bearer Authorization header, and the body carries the property
        // code as propertyId.
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal("motelroom", JsonDocument.Parse(body!).RootElement.GetProperty("propertyId").GetString());
    }

    /// <summary>
    /// Each status maps to one outcome. On error bodies error.code is surfaced as result.Code. A
    /// success body carries no code, so Code stays null.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, null, LayoutSyncOutcome.Ok)]
    [InlineData(HttpStatusCode.Unauthorized, "UNAUTHORIZED", LayoutSyncOutcome.ReauthRequired)]
    [InlineData(HttpStatusCode.NotFound, "LAYOUT_NOT_FOUND", LayoutSyncOutcome.NotFound)]
    [InlineData(HttpStatusCode.Conflict, "OWNER_NOT_ESTABLISHED", LayoutSyncOutcome.OwnerNotEstablished)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "DOWN", LayoutSyncOutcome.Retryable)]
    [InlineData(HttpStatusCode.BadRequest, "INVALID_NAME", LayoutSyncOutcome.Rejected)]
    public async Task BackendClient_MapsStatusesToOutcomes(HttpStatusCode status, string? code, LayoutSyncOutcome expected)
    {
        var client = new LayoutBackendClient("http://backend.test", new HttpClient(new Backend(_ => code is null
            ? Reply(status, new { id = "layout-1", name = "New", deleted = false })
            : Reply(status, new { error = new { code, message = "x" } }))));

        var result = await client.RenameLayoutAsync("tok", "layout-1", "New", CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(code, result.Code);
    }

    [Fact]
    public async Task BackendClient_TransportFailureAndOversizeBodyAreResults()
    {
        // A thrown HttpRequestException becomes a Retryable result rather than an exception. A
        // body one byte over MaxResponseBytes is Rejected.
        var offline = new LayoutBackendClient("http://backend.test", new HttpClient(new Backend(_ => throw new HttpRequestException("down"))));
        var oversize = new LayoutBackendClient("http://backend.test", new HttpClient(new Backend(_ =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[LayoutBackendClient.MaxResponseBytes + 1]) })));

        Assert.Equal(LayoutSyncOutcome.Retryable, (await offline.DeleteLayoutAsync("tok", "layout-1", CancellationToken.None)).Outcome);
        Assert.Equal(LayoutSyncOutcome.Rejected, (await oversize.ListLayoutsAsync("tok", null!, CancellationToken.None)).Outcome);
    }

    /// <summary>
    /// Serialises a scope to the HHL v1 canonical payload that revisions carry.
    /// </summary>
    private static string Hhl(ReviewedPrimitivePlacementScope scope) => HhlV1Canonical.Serialize(HhlV1Canonical.Create(scope));

    [Fact]
    public async Task CloudLayout_ListedThenMaterialisedThroughTheClient()
    {
        var payload = Hhl(MotelScope(GridObject("airpot", 5, 3)));
        // Routes by path. The listing returns one summary pointing at rev-9, and the revision
        // endpoint returns the payload. Any other path is 404.
        var backend = new Backend(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/layouts" => Reply(HttpStatusCode.OK, new
            {
                layouts = new[] { new { id = "layout-9", name = "Cloud motel", propertyId = "motel_room", propertyType = "motelroom",
                    currentRevisionId = "rev-9", estCostCents = 2500, objectCount = 1, updatedAt = "2026-01-01T00:00:00Z" } },
                nextCursor = (string?)null,
            }),
            "/api/layouts/revisions/rev-9" => Reply(HttpStatusCode.OK, new { revisionId = "rev-9", hhlPayloadJson = payload }),
            _ => Reply(HttpStatusCode.NotFound, new { error = new { code = "NOPE" } }),
        });
        var client = new LayoutBackendClient("http://backend.test", new HttpClient(backend));
        var store = new LocalLayoutStore(Path.Combine(_root, "layouts"));

        // The calls LayoutSyncManager makes once paired (pairing needs DPAPI, so not here).
        var list = await client.ListLayoutsAsync("tok", null!, CancellationToken.None);
        // A listed summary is stored without a scope until its revision payload is fetched and
        // materialised.
        store.UpsertSummary(Assert.Single(list.Summaries));
        Assert.Null(store.Get("layout-9")!.Scope);
        var revision = await client.FetchRevisionAsync("tok", store.Get("layout-9")!.RevisionId!, CancellationToken.None);
        store.Materialize("layout-9", revision.HhlPayloadJson!);

        var scope = store.Get("layout-9")!.Scope!;
        // The materialised scope takes its property code and targets from the payload.
        Assert.Equal("motelroom", scope.PropertyCode);
        Assert.Equal("airpot", Assert.Single(scope.Targets).GameItemId);
    }

    [Fact]
    public void SyncManager_UnpairedPullsCommunityWithoutToken()
    {
        var backend = new Backend(request => Reply(HttpStatusCode.OK, new
        {
            layouts = new[] { new { id = "community-1", name = "Shared barn", propertyId = "barn", propertyType = "barn",
                currentRevisionId = "rev-1", estCostCents = 100, objectCount = 2, updatedAt = "" } },
        }));
        var store = new LocalLayoutStore(Path.Combine(_root, "layouts"));
        // A missing auth file leaves the manager unpaired. The scheduler runs each work item to
        // completion synchronously, so the pull has finished when RequestPull returns.
        var sync = new LayoutSyncManager(new LayoutBackendClient("http://backend.test", new HttpClient(backend)),
            new PhoneBridgeAuthReader(Path.Combine(_root, "missing-bridge-auth.json")), store, work => { work().GetAwaiter().GetResult(); return Task.CompletedTask; });

        sync.RequestPull(true);
        // Fetched results are applied on the main-thread drain, which the test expects to report
        // true here.
        Assert.True(sync.DrainMainThread());

        Assert.Equal("Unpaired", sync.Status);
        Assert.Equal("community-1", Assert.Single(sync.CommunityLayouts).Id);
        var (request, _) = Assert.Single(backend.Seen);
        // Unpaired, the single request goes to the community endpoint with no Authorization
        // header.
        Assert.Equal("/api/layouts/community", request.RequestUri!.AbsolutePath);
        Assert.Null(request.Headers.Authorization);
    }
}

/// <summary>
/// Capture, library and apply on the game stand-in's world, joined as PhoneTileMod joins them.
/// </summary>
[Collection("GameStatics")]
public sealed class LayoutsGameTests : IDisposable
{
    private const string MotelGrid = "efc3aaed-d40e-4075-8fc5-79664c851628";
    /// <summary>
    /// Written into both save files so the slot matches the version the identity reader reports.
    /// </summary>
    private const string GameVersion = "0.4.7f12";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-layouts-game-" + Guid.NewGuid().ToString("N"));
    private readonly string _saveDirectory;
    private readonly NativeProperty _motel;
    private readonly S1ApiLayoutGameRuntime _runtime;
    private readonly LocalLayoutStore _layouts;
    /// <summary>
    /// The frame clock, generation counters and session are advanced by the tests themselves. The
    /// port factory reads them through closures, so a change takes effect on the next call.
    /// </summary>
    private readonly Frames _clock = new();
    private LayoutApplyJournalStore _journals = null!;
    private long _loadGeneration;
    private long _saveGeneration;
    private string _session = "first-session";

    private sealed class Frames : ILayoutFrameClock
    {
        public long Frame { get; set; }
    }

    /// <summary>
    /// Builds a host-side world: a registry with two buildables priced 25 and 40, and an owned
    /// motel whose single grid has MotelGrid's GUID. An on-disk save slot becomes the active save,
    /// and the online balance starts at 100. The journal store is created inside the identity
    /// session's callback because it is bound to the runtime tuple the diagnostics report, and it
    /// is then bound to the runtime.
    /// </summary>
    public LayoutsGameTests()
    {
        InstanceFinder.IsServer = true;
        Registry.Instance = new GameObject("Registry").AddComponent<Registry>();
        Registry.Instance.Items["airpot"] = Buildable("airpot", 25f);
        Registry.Instance.Items["mushroombed"] = Buildable("mushroombed", 40f);
        BuildManager.Instance = new GameObject("BuildManager").AddComponent<BuildManager>();
        _motel = new GameObject("Motel").AddComponent<NativeProperty>();
        _motel.PropertyCode = "motelroom";
        var grid = new GameObject("Grid").AddComponent<Grid>();
        grid.GUID = Guid.Parse(MotelGrid);
        grid.ParentProperty = _motel;
        _motel.Grids.Add(grid);
        // OwnedProperties is static, so it is cleared before use here and again in Dispose.
        NativeProperty.OwnedProperties.Clear();
        NativeProperty.OwnedProperties.Add(_motel);
        _saveDirectory = Path.Combine(_root, "Saves", "account", "SaveGame_1");
        Directory.CreateDirectory(_saveDirectory);
        File.WriteAllText(Path.Combine(_saveDirectory, "Metadata.json"), JsonSerializer.Serialize(new
        {
            GameVersion,
            CreationDate = new { Year = 2026, Month = 1, Day = 2, Hour = 3, Minute = 4, Second = 5 },
        }));
        File.WriteAllText(Path.Combine(_saveDirectory, "Game.json"), JsonSerializer.Serialize(new { GameVersion, Seed = 42 }));
        LoadManager.Instance = new GameObject("LoadManager").AddComponent<LoadManager>();
        LoadManager.Instance.ActiveSaveInfo = new SaveInfo(_saveDirectory);
        SetBalance(100f);
        _runtime = new S1ApiLayoutGameRuntime(null, new LayoutRuntimeIdentityReader(
            () => GameVersion, () => typeof(MelonLoader.MelonMod).Assembly, () => typeof(S1API.Items.ItemManager).Assembly,
            () => null!, () => Assembly.Load("DraveVan.BridgeMod"), () => typeof(PhoneTileMod).Assembly, () => null!));
        _runtime.IdentitySession.Initialize(diagnostics =>
        {
            _journals = new LayoutApplyJournalStore(Path.Combine(_root, "DraveVan", "layout-journals"), diagnostics.RuntimeTuple,
                journal => LayoutRuntimeSupportPolicy.AdmitsJournal(_runtime.RuntimeTuple, journal));
            _runtime.BindJournalStore(_journals);
        });
        _layouts = new LocalLayoutStore(Path.Combine(_root, "DraveVan", "layouts"));
    }

    public void Dispose()
    {
        NativeProperty.OwnedProperties.Clear();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private static BuildableItemDefinition Buildable(string id, float price) => new()
    {
        ID = id, Name = id, BasePurchasePrice = price, BuiltItem = new GameObject(id).AddComponent<GridItem>(),
    };

    /// <summary>
    /// Sets the balance by posting the difference as one transaction; going from 100 to 99 posts
    /// -1.
    /// </summary>
    private static void SetBalance(float balance) =>
        Money.CreateOnlineTransaction("test", balance - Money.GetOnlineBalance(), 1f, "test");

    /// <summary>
    /// Projects owned properties for the adapter, converting the balance to cents and falling back
    /// to 0 when conversion fails.
    /// </summary>
    private IReadOnlyList<OwnedProperty> OwnedProperties() =>
        S1API.Property.PropertyManager.GetOwnedProperties()
            .Select(property => new OwnedProperty(property.PropertyCode, property.PropertyCode, _runtime.IsHost, true,
                LayoutPreflight.TryToCents(_runtime.OnlineBalance, out var cents) ? cents : 0))
            .ToArray();

    private string GateRoot => Path.Combine(_root, "DraveVan");

    /// <summary>
    /// Wires the adapter as the mod does. The catalog is built from the scope's own targets, and
    /// dependent targets get a captured host. Each apply runs a frame driver over a transaction
    /// port bound to the journals, counters and gate root. A fault point, when given, is injected
    /// into that driver.
    /// </summary>
    private LiveLayoutEngineAdapter Adapter(LayoutFaultPoint? fault = null) => new(
        _layouts, _runtime, code => _runtime.CaptureProperty(code),
        scope => scope.Targets.Select(target => new LayoutRuntimeCatalogItem(target.GameItemId, target.PlacementClass,
            target.PlacementClass == LayoutPlacementClass.Dependent ? "captured-host" : null)).ToArray(),
        OwnedProperties,
        job => new FrameLayoutApplyDriver(new LayoutApplyFrameDriver(
            LayoutTransactionPortFactory.Create(_runtime, _journals, () => _loadGeneration, () => _saveGeneration, () => _session, GateRoot),
            _clock, faults: fault is null ? null : new FaultInjector(fault))));

    /// <summary>
    /// Recovery port for one journal's job, reading the same counters and gate root as live
    /// applies.
    /// </summary>
    private ILayoutPrimitiveTransactionPort RecoveryPort(LayoutPrimitiveJob job) => LayoutTransactionPortFactory.CreateRecovery(
        job, _runtime, _journals, () => _loadGeneration, () => _saveGeneration, () => _session, GateRoot);

    /// <summary>
    /// Saves a motel layout to the local library with an estimated cost of 6500 cents and returns
    /// the stored document.
    /// </summary>
    private LocalLayoutDocument SaveLayout(params (string Item, int X, int Y)[] objects)
    {
        var property = new BridgeLayoutProperty
        {
            PropertyCode = "motelroom",
            Objects = [.. objects.Select(o => new BridgeLayoutObject
            {
                DataType = "GridItemData", ItemId = o.Item, ObjectGuid = Guid.NewGuid().ToString(), GridGuid = MotelGrid,
                X = o.X, Y = o.Y, Rotation = 0,
            })],
        };
        var scope = LayoutCapturedScopeAdapter.Create(property, "motelroom").Scope!;
        return _layouts.Save(new LocalLayoutDocument("motel-layout", "Motel", "motelroom", objects.Length, 6500, "hhl-v1",
            DateTimeOffset.UtcNow, scope, null!));
    }

    /// <summary>
    /// Advances the frame clock one tick per poll, for at most 100 frames, until the predicate
    /// holds; not reaching it fails the test.
    /// </summary>
    private LayoutApplyProgress Run(LiveLayoutEngineAdapter adapter, LayoutApplyHandle handle, Func<LayoutApplyProgress, bool> until)
    {
        for (var frame = 0; frame < 100; frame++)
        {
            _clock.Frame++;
            var progress = adapter.Progress(handle);
            if (until(progress)) return progress;
        }
        throw new Xunit.Sdk.XunitException("The apply did not reach the expected phase.");
    }

    /// <summary>
    /// Preflight must succeed with an authoritative debit of 6500 cents (airpot 25 + mushroombed
    /// 40) before Apply is called.
    /// </summary>
    private LayoutApplyHandle Confirmed(LiveLayoutEngineAdapter adapter, string layoutId)
    {
        var preflight = adapter.Preflight(layoutId, "motelroom");
        Assert.True(preflight.Succeeded, preflight.Error);
        Assert.Equal(6500, preflight.AuthoritativeDebitCents);
        var handle = adapter.Apply(layoutId, "motelroom");
        Assert.Null(handle.Error);
        return handle;
    }

    [Fact]
    public void Apply_DebitsPlacesVerifiesAfterSaveAndSucceeds()
    {
        var adapter = Adapter();
        var handle = Confirmed(adapter, SaveLayout(("airpot", 5, 3), ("mushroombed", 5, 0)).Id);

        // The apply waits in the saving phase with both items placed and 65 taken from 100,
        // leaving 35.
        var saving = Run(adapter, handle, progress => progress.Phase == "saving");
        Assert.Equal(2, saving.Placed);
        Assert.Equal(35f, Money.GetOnlineBalance());
        Assert.Equal(2, _motel.BuildableItems.Count);

        // Completion needs a newer save generation before the save-complete notice. The receipt
        // file is then written and the journal marked complete.
        _saveGeneration++;
        adapter.NotifySaveComplete();
        var done = adapter.Progress(handle);

        Assert.Equal(("succeeded", 2, 2), (done.Phase, done.Placed, done.Total));
        Assert.True(_journals.Load(handle.Id).ReceiptCompleted);
        Assert.True(File.Exists(Path.Combine(GateRoot, "receipts", "primitive-transaction.json")));
        Assert.Equal(LayoutJournalState.None, _runtime.GetJournalState("motelroom"));
    }

    [Fact]
    public void Apply_PlacementFailureAfterDebitRollsBackRemovesAndRefunds()
    {
        var adapter = Adapter();
        var handle = Confirmed(adapter, SaveLayout(("airpot", 5, 3), ("mushroombed", 5, 0)).Id);
        // Removing the second item from the registry after the first is placed makes its placement
        // fail.
        Run(adapter, handle, progress => progress.Placed == 1);
        Registry.Instance!.Items.Remove("mushroombed");

        // Rollback removes the placed item and refunds back to 100 before the saving phase.
        var saving = Run(adapter, handle, progress => progress.Phase == "saving");
        Assert.Equal(100f, Money.GetOnlineBalance());
        Assert.Empty(_motel.BuildableItems);

        adapter.NotifySaveComplete();
        var done = adapter.Progress(handle);

        Assert.Equal(("rolled_back", 0, "PLACEMENT_FAILED"), (done.Phase, done.Placed, done.FailureReason));
        Assert.Equal(0, saving.Placed);
        Assert.True(_journals.Load(handle.Id).RefundApplied);
    }

    [Theory]
    [InlineData(LayoutFaultPoint.AfterDebitAccepted)]
    [InlineData(LayoutFaultPoint.AfterItemPlacement)]
    public void Recovery_StoppedApplyIsRefundedRemovedAndRolledBackOnNextLoad(LayoutFaultPoint stop)
    {
        var layout = SaveLayout(("airpot", 5, 3), ("mushroombed", 5, 0));
        // The injected fault throws ProcessStopException at the chosen point, leaving the debit
        // taken and the journal Active.
        var adapter = Adapter(stop);
        Assert.True(adapter.Preflight(layout.Id, "motelroom").Succeeded);
        Assert.Throws<FaultInjector.ProcessStopException>(() => Run(adapter, adapter.Apply(layout.Id, "motelroom"), _ => false));
        Assert.Equal(35f, Money.GetOnlineBalance());
        Assert.Equal(LayoutJournalState.Active, _runtime.GetJournalState("motelroom"));

        // The next start's load, as HandleLayoutLoadComplete runs it.
        _session = "next-session";
        _loadGeneration++;
        var save = _runtime.SaveFingerprint;
        // The reconciler runs first over non-terminal journals; the dispatcher then takes the
        // admitted pending journal once the load is observed.
        new LayoutLoadReconciler(s => _journals.LoadNonTerminal(s), RecoveryPort, j => _journals.TryAdmitRecovery(j, out _)).Reconcile(save);
        var dispatcher = new LayoutRecoveryDispatcher(8, () => true, RecoveryPort);
        var journal = Assert.Single(_journals.LoadRecoveryPending(save));
        Assert.True(_journals.TryAdmitRecovery(journal, out _));
        Assert.True(dispatcher.TryEnqueue(journal));
        dispatcher.ObserveLoad(true, save, _loadGeneration, true, _session);

        // The first drain refunds and removes the items but asks for a retry. After a save
        // completes in this session and a further load is observed, the next drain finishes the
        // rollback.
        Assert.Equal("RECOVERY_RETRY_REQUIRED", dispatcher.DrainOne());
        Assert.Equal(100f, Money.GetOnlineBalance());
        Assert.Empty(_motel.BuildableItems);
        Assert.Equal("SAVE_COMPLETE_RECORDED", dispatcher.ObserveSaveComplete(_session));
        _loadGeneration++;
        dispatcher.ObserveLoad(true, save, _loadGeneration, true, _session);

        Assert.Equal("RECOVERY_ROLLED_BACK", dispatcher.DrainOne());
        Assert.Equal(LayoutApplyState.RolledBack, _journals.Load(journal.JobId).State);
        Assert.Equal(LayoutJournalState.None, _runtime.GetJournalState("motelroom"));
    }

    [Fact]
    public void Apply_ConfirmationRefusedAfterBalanceChanged()
    {
        var adapter = Adapter();
        var layout = SaveLayout(("airpot", 5, 3));
        Assert.True(adapter.Preflight(layout.Id, "motelroom").Succeeded);
        // Changing the balance after preflight makes the confirmation stale. Apply refuses before
        // any debit, placement or journal directory.
        SetBalance(99f);

        var handle = adapter.Apply(layout.Id, "motelroom");

        Assert.Equal("CONFIRMATION_STALE", handle.Error);
        Assert.Equal(99f, Money.GetOnlineBalance());
        Assert.Empty(_motel.BuildableItems);
        Assert.False(Directory.Exists(Path.Combine(GateRoot, "layout-journals")));
    }

    /// <summary>
    /// Writes the property save file in the game's shape, where each object's BaseData and
    /// ItemString are themselves JSON strings.
    /// </summary>
    private void WriteSavedProperty(params (string Item, int X, int Y)[] objects) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_saveDirectory, "Properties")).FullName, "Motel Room.json"),
            JsonSerializer.Serialize(new
            {
                DataType = "PropertyData", GameVersion, PropertyCode = "motelroom", IsOwned = true,
                Objects = objects.Select(o => new
                {
                    DataType = "GridItemData",
                    BaseData = JsonSerializer.Serialize(new
                    {
                        GUID = Guid.NewGuid().ToString(), GridGUID = MotelGrid, Rotation = 0,
                        OriginCoordinate = new { x = o.X, y = o.Y }, ItemString = JsonSerializer.Serialize(new { ID = o.Item }),
                    }),
                }),
            }));

    [Fact]
    public void Capture_AfterSaveStoresTheSavedPropertyThenRenameAndDeleteComplete()
    {
        WriteSavedProperty(("airpot", 5, 3), ("mushroombed", 5, 0));
        var coordinator = new PhoneUiLayoutsCoordinator(Adapter());
        // Capture first requests a save and proceeds only on the host; the save-complete notice
        // resumes it.
        var capture = new LayoutCaptureCoordinator(() => { _runtime.RequestSave(); return _runtime.IsHost; },
            code => coordinator.Capture(code), () => coordinator.HasActiveApply, TimeSpan.FromSeconds(15));

        Assert.True(capture.BeginCapture("motelroom", _saveGeneration, DateTimeOffset.UtcNow).Saving);
        // A notice carrying the generation seen at BeginCapture returns null; only a newer
        // generation triggers the capture.
        Assert.Null(capture.OnSaveComplete(_saveGeneration));
        var result = capture.OnSaveComplete(++_saveGeneration);

        Assert.True(result!.Succeeded, result.Error);
        var row = Assert.Single(coordinator.Project().Mine);
        // The captured row is local, with the 6500 cents both registry items cost.
        Assert.Equal(("local", "motelroom", 6500L), (row.Source, row.PropertyCode, row.EstCostCents));
        Assert.Equal(["airpot", "mushroombed"], _layouts.Get(row.Id)!.Scope!.Targets.Select(t => t.GameItemId).Order());

        coordinator.Rename(row.Id, "Motel copy");
        // Rename and delete finish at once, leaving no pending mutation in the projection.
        Assert.Null(coordinator.Project().LayoutMutation);
        Assert.Equal("Motel copy", Assert.Single(coordinator.Project().Mine).Name);
        coordinator.Delete(row.Id);
        Assert.Null(coordinator.Project().LayoutMutation);
        Assert.Empty(coordinator.Project().Mine);
    }

    [Fact]
    public void Capture_OfAPropertyNotOwnedOrNotSavedFails()
    {
        var adapter = Adapter();

        // barn isn't owned. motelroom is owned but has no property save file, so no target is
        // found and nothing is stored.
        Assert.Equal("property_not_owned", adapter.Capture("barn").Error);
        Assert.Equal("target_not_found", adapter.Capture("motelroom").Error);
        Assert.Empty(_layouts.List());
    }
}
