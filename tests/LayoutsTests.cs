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
using Xunit;
using Geometry = DraveVan.PhoneTile.Layouts.Targeting.GeneratedLayoutApplyProperties;

namespace DraveVan.Tests;

public sealed class LayoutsTests : IDisposable
{
    private const string MotelGrid = "efc3aaed-d40e-4075-8fc5-79664c851628";
    private const string Save = "v2-layout-save";
    private static readonly LayoutApplyRuntimeTuple Tuple = new("0.4.7f12", "ml", "s1", "absent", "core", "phone", "absent");
    private static readonly LayoutApplyRuntimeTuple OtherTuple = Tuple with { PhoneModVersion = "phone-old" };
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dv-layouts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private LayoutApplyJournalStore Store(LayoutApplyRuntimeTuple tuple) =>
        new(Path.Combine(_root, "layout-journals"), tuple, journal => LayoutRuntimeSupportPolicy.AdmitsJournal(tuple, journal));

    private static LayoutPrimitiveJob Job(LayoutApplyRuntimeTuple tuple) => LayoutPrimitiveJob.CreateBound(
        "layout-" + Guid.NewGuid().ToString("N"), -2500, 10000, tuple, Save, "motelroom", new string('a', 64),
        GeneratedLayoutApplyCatalog.CatalogRevision, Geometry.LayoutRevision, "binding",
        [new LayoutPrimitiveOperation(Guid.Empty, "pot", LayoutPlacementClass.Grid, null)
            { GameItemId = "airpot", GridOrSurfaceId = MotelGrid, NativeX = 5, NativeY = 3, RequiredConfiguration = "cfg" }],
        allowGuidPlaceholders: true, confirmedPriceCents: [2500]);

    private static string Json(LayoutApplyJournal journal) => JsonSerializer.Serialize(journal);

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
        Assert.Equal(job.Operations, LayoutPrimitiveJob.FromJournal(created).Operations);

        var saved = store.Save(Debited(created));

        Assert.Equal(Json(saved), Json(store.Load(job.JobId)));
        Assert.Equal(2, saved.Sequence);
        Assert.Equal(LayoutJournalState.Active, store.GetPropertyJournalState(Save, "motelroom"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void JournalStore_RefusesSaveOutOfSequence(int step)
    {
        var store = Store(Tuple);
        var created = store.Create(LayoutPrimitiveJob.ToJournal(Job(Tuple), LayoutApplyState.Journaled, false, false));

        Assert.Throws<InvalidDataException>(() => store.Save(Debited(created) with { Sequence = created.Sequence + step }));
        Assert.Throws<InvalidDataException>(() => store.Create(created));
        Assert.Equal(Json(created), Json(store.Load(created.JobId)));
    }

    [Fact]
    public void JournalStore_RefusesAnotherBindingAndIllegalTransition()
    {
        var store = Store(Tuple);
        var created = store.Create(LayoutPrimitiveJob.ToJournal(Job(Tuple), LayoutApplyState.Journaled, false, false));

        Assert.Throws<InvalidDataException>(() => store.Save(Debited(created) with { DebitDeltaCents = -1 }));
        Assert.Throws<InvalidOperationException>(() => store.Save(created with { State = LayoutApplyState.Succeeded, Sequence = 2 }));
    }

    [Fact]
    public void JournalStore_TagsMissingAndForeignJournals()
    {
        var old = Store(OtherTuple);
        var journal = old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false));
        var store = Store(Tuple);

        var foreign = Assert.Throws<InvalidDataException>(() => store.Load(journal.JobId));
        var missing = Assert.Throws<InvalidDataException>(() => store.Load("layout-" + Guid.NewGuid().ToString("N")));
        var escape = Assert.Throws<InvalidDataException>(() => store.JournalPath("../bridge-auth"));

        Assert.Equal(LayoutAdmissionFailure.OutsideTrustedNamespace, LayoutAdmissionErrors.Reason(foreign));
        Assert.Equal(LayoutAdmissionFailure.MissingAuthority, LayoutAdmissionErrors.Reason(missing));
        Assert.Equal(LayoutAdmissionFailure.OutsideTrustedNamespace, LayoutAdmissionErrors.Reason(escape));
        Assert.Throws<InvalidDataException>(() => store.Create(journal with { JobId = "layout-x" }));
    }

    [Fact]
    public void JournalStore_ForeignTupleIsLegacyUntilDismissed()
    {
        var old = Store(OtherTuple);
        var journal = old.Save(Debited(old.Create(LayoutPrimitiveJob.ToJournal(Job(OtherTuple), LayoutApplyState.Journaled, false, false))));
        var store = Store(Tuple);

        Assert.False(store.TryAdmitRecovery(journal, out _));
        Assert.Equal(LayoutJournalState.RecoveryRequired, store.GetPropertyJournalState(Save, "motelroom"));
        var described = Assert.Single(LayoutLegacyDismissalConfirmation.DescribePending(store, () => Save, _ => false).Pending);
        var bytes = File.ReadAllBytes(store.JournalPath(journal.JobId));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), described.SourceJournalSha256);
        Assert.Equal(2500, described.ChargedAmountCents);

        Assert.False(LayoutLegacyDismissalConfirmation.Confirm(store, described, true, true, Save, "barn"));
        Assert.True(LayoutLegacyDismissalConfirmation.Confirm(store, described, true, true, Save, "motelroom"));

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
        store.Save(journal with { State = LayoutApplyState.Cancelled, DebitOutcome = LayoutDebitOutcome.NoDebitCertain, Sequence = 2 });

        Assert.Equal(LayoutJournalState.None, store.GetPropertyJournalState(Save, "motelroom"));
        Assert.Empty(store.LoadRecoveryPending(Save));
    }

    [Fact]
    public void JournalStore_UnreadableFileIsKeptAndReported()
    {
        var store = Store(Tuple);
        Directory.CreateDirectory(Path.Combine(_root, "layout-journals"));
        File.WriteAllText(Path.Combine(_root, "layout-journals", "layout-broken.journal.json"), "{not json");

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
        queue.SetSaveGeneration("v2-bridge-generation");

        var action = PhoneUiLegacyDismissalAction.CreateConfirmed(visible[0], true, "v2-bridge-generation", visible);
        Assert.NotNull(action);
        Assert.True(queue.TryEnqueue(action!));
        Assert.True(queue.TryDequeue(out var dequeued));

        Assert.False(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, "v2-other-save", "motelroom", _ => false));
        Assert.False(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, Save, "motelroom", id => id == journal.JobId));
        Assert.True(PhoneUiLegacyDismissalAction.Execute(dequeued!, store, true, Save, "motelroom", _ => false));
        Assert.Equal(LayoutJournalState.None, store.GetPropertyJournalState(Save, "motelroom"));
    }

    private static BridgeLayoutObject GridObject(string itemId, int x, int y, string grid = MotelGrid) => new()
    {
        DataType = "GridItemData", ItemId = itemId, ObjectGuid = Guid.NewGuid().ToString(), GridGuid = grid,
        X = x, Y = y, Rotation = 0,
    };

    private static ReviewedPrimitivePlacementScope MotelScope(params BridgeLayoutObject[] objects)
    {
        var property = new BridgeLayoutProperty { PropertyCode = "motelroom", Objects = [.. objects] };
        var adapted = LayoutCapturedScopeAdapter.Create(property, "motelroom");
        Assert.True(adapted.Succeeded, adapted.Reason);
        return adapted.Scope!;
    }

    private static readonly LayoutRuntimeCatalogItem[] RuntimeCatalog =
        [new("airpot", LayoutPlacementClass.Grid), new("mushroombed", LayoutPlacementClass.Grid)];

    [Fact]
    public void Planner_FindsTheGeometryGridOfACapturedLayout()
    {
        var scope = MotelScope(GridObject("airpot", 5, 3), GridObject("mushroombed", 5, 0));

        var plan = LayoutPlacementPlanner.Plan("layout-plan", RuntimeCatalog, scope);

        Assert.Null(plan.FailureCode);
        Assert.Equal(2, plan.Operations.Count);
        Assert.All(plan.Operations, operation => Assert.Equal(MotelGrid, operation.GridOrSurfaceId));
        Assert.True(GateBReviewedPrimitive.IsExactMotelScope(GateBReviewedPrimitive.MotelScope));
        Assert.Equal("motelroom", LayoutPropertyCode.ResolveGameCode("MOTEL_ROOM"));
    }

    [Theory]
    [InlineData(8, 0, MotelGrid)]
    [InlineData(5, 3, "27613fab-59ab-4e85-8e4d-cde135efe9ef")]
    public void Planner_RefusesCellsAndGridsOutsideTheGeometry(int x, int y, string grid)
    {
        var scope = MotelScope(GridObject("airpot", x, y, grid));

        Assert.Equal("PRIMITIVE_SCOPE_INVALID", LayoutPlacementPlanner.Plan("layout-plan", RuntimeCatalog, scope).FailureCode);
    }

    private sealed class Backend(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return respond(request);
        }
    }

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
        Assert.Equal("http://backend.test/api/layouts", request.RequestUri!.ToString());
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal("motelroom", JsonDocument.Parse(body!).RootElement.GetProperty("propertyId").GetString());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, null, LayoutSyncOutcome.Ok)]
    [InlineData(HttpStatusCode.Unauthorized, "UNAUTHORIZED", LayoutSyncOutcome.ReauthRequired)]
    [InlineData(HttpStatusCode.Forbidden, "FORBIDDEN", LayoutSyncOutcome.ReauthRequired)]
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
        var offline = new LayoutBackendClient("http://backend.test", new HttpClient(new Backend(_ => throw new HttpRequestException("down"))));
        var oversize = new LayoutBackendClient("http://backend.test", new HttpClient(new Backend(_ =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[LayoutBackendClient.MaxResponseBytes + 1]) })));

        Assert.Equal(LayoutSyncOutcome.Retryable, (await offline.DeleteLayoutAsync("tok", "layout-1", CancellationToken.None)).Outcome);
        Assert.Equal(LayoutSyncOutcome.Rejected, (await oversize.ListLayoutsAsync("tok", null!, CancellationToken.None)).Outcome);
    }

    private static string Hhl(ReviewedPrimitivePlacementScope scope) => HhlV1Canonical.Serialize(HhlV1Canonical.Create(scope));

    [Fact]
    public async Task CloudLayout_ListedThenMaterialisedThroughTheClient()
    {
        var payload = Hhl(MotelScope(GridObject("airpot", 5, 3)));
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
        store.UpsertSummary(Assert.Single(list.Summaries));
        Assert.Null(store.Get("layout-9")!.Scope);
        var revision = await client.FetchRevisionAsync("tok", store.Get("layout-9")!.RevisionId!, CancellationToken.None);
        store.Materialize("layout-9", revision.HhlPayloadJson!);

        var scope = store.Get("layout-9")!.Scope!;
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
        var sync = new LayoutSyncManager(new LayoutBackendClient("http://backend.test", new HttpClient(backend)),
            new PhoneBridgeAuthReader(Path.Combine(_root, "missing-bridge-auth.json")), store, work => { work().GetAwaiter().GetResult(); return Task.CompletedTask; });

        sync.RequestPull(true);
        Assert.True(sync.DrainMainThread());

        Assert.Equal("Unpaired", sync.Status);
        Assert.Equal("community-1", Assert.Single(sync.CommunityLayouts).Id);
        var (request, _) = Assert.Single(backend.Seen);
        Assert.Equal("/api/layouts/community", request.RequestUri!.AbsolutePath);
        Assert.Null(request.Headers.Authorization);
    }
}
