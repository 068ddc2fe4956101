// Stand-in for the product's four backends (bridge, community mixes, economics, layout sync), in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var db = new Store();
const int PageSize = 20;

// ---- Bridge backend ----
app.MapPost("/api/bridge/pairing", (JsonObject? body) => db.Locked(() =>
{
    var p = new Pairing
    {
        Id = NewId("pair"),
        Code = NewCode(),
        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
        SaveFingerprint = body?["saveFingerprint"]?.DeepClone() as JsonObject ?? new JsonObject(),
        DeviceId = (string?)body?["deviceId"] ?? NewId("device"),
    };
    db.Pairings.Add(p);
    return Results.Ok(new { pairingId = p.Id, code = p.Code, expiresAt = Iso(p.ExpiresAt) });
}));

app.MapGet("/api/bridge/pairing/{pairingId}", (string pairingId) => db.Locked(() =>
{
    var p = db.Pairings.FirstOrDefault(x => x.Id == pairingId);
    if (p is null) return Error(404, "PAIRING_NOT_FOUND");
    if (p.Revoked) return Results.Ok(new { status = "revoked" });
    if (p.Token is null)
        return Results.Ok(new { status = DateTimeOffset.UtcNow > p.ExpiresAt ? "expired" : "pending" });
    return Results.Ok(new
    {
        status = "claimed", bridgeToken = p.Token,
        scope = new { deviceId = p.DeviceId, profileId = p.ProfileId, saveFingerprint = p.SaveFingerprint.DeepClone() },
    });
}));

app.MapPost("/api/bridge/exchange", (HttpRequest req, JsonObject body) => db.Locked(() =>
{
    if (db.Paired(req) is not { } p) return Error(401, "UNAUTHORIZED");
    if (body["envelope"] is not JsonObject envelope) return Error(400, "INVALID_ENVELOPE");
    if (!p.InScope(envelope)) return Error(403, "SAVE_SCOPE_MISMATCH");
    var known = body["downlink"];
    return Results.Ok(new JsonObject
    {
        ["ingest"] = p.Ingest(envelope),
        ["downlink"] = new JsonObject
        {
            ["phoneRecipes"] = p.Recipes.Slice((string?)known?["phoneRecipes"]),
            ["advisorDispatches"] = p.AdvisorEntitled ? p.Advisor.Slice((string?)known?["advisorDispatches"])
                : new JsonObject { ["state"] = "entitlementUnavailable" },
        },
        ["pollHintSeconds"] = p.PollHintSeconds,
    });
}));

app.MapPost("/api/bridge/envelopes", (HttpRequest req, JsonObject envelope) => db.Locked(() =>
    db.Paired(req) is not { } p ? Error(401, "UNAUTHORIZED")
    : !p.InScope(envelope) ? Error(403, "SAVE_SCOPE_MISMATCH")
    : Results.Ok(p.Ingest(envelope))));

app.MapGet("/api/bridge/latest", (HttpRequest req) => db.Locked(() =>
    db.Paired(req) is not { } p ? Error(401, "UNAUTHORIZED")
    : Results.Ok(new { sequence = p.Envelopes.Count == 0 ? (long?)null : p.LastSequence })));

app.MapGet("/api/bridge/phone-recipes", (HttpRequest req) => db.Locked(() =>
    db.Paired(req) is not { } p ? Error(401, "UNAUTHORIZED")
    : p.Recipes.Payload is { } payload ? Results.Ok(payload.DeepClone()) : Results.NotFound()));

app.MapPost("/api/bridge/pending-mixes", (HttpRequest req, JsonObject mix) => db.Locked(() =>
{
    if (db.Paired(req) is not { } p) return Error(401, "UNAUTHORIZED");
    var key = (string?)mix["mixId"] is { Length: > 0 } id ? id
        : "mix-" + Hash((string?)mix["productId"] + "|" + mix["ingredientIds"]?.ToJsonString())[..16];
    bool deduped = p.PendingMixes.ContainsKey(key);
    if (!deduped) p.PendingMixes[key] = mix;
    return Results.Ok(new { accepted = true, deduped, mixId = key });
}));

app.MapPost("/api/bridge/unlink", (HttpRequest req) => db.Locked(() =>
{
    if (db.Paired(req) is not { } p) return Error(401, "UNAUTHORIZED");
    p.Revoked = true;
    return Results.NoContent();
}));

// ---- Community mixes ----
app.MapGet("/api/community/mixes", (string? sort, int? page) => db.Locked(() =>
{
    var ordered = sort == "new"
        ? db.Community.AsEnumerable().Reverse()
        : db.Community.OrderByDescending(m => (int?)m["upvotes"] ?? 0);
    var mixes = new JsonArray(ordered.Skip(Math.Max(0, page ?? 0) * PageSize).Take(PageSize)
        .Select(m => (JsonNode)db.Priced(m)).ToArray());
    return Results.Ok(new JsonObject { ["mixes"] = mixes, ["page"] = page ?? 0, ["total"] = db.Community.Count });
}));

// ---- Economics ----
app.MapPost("/api/calculator/mix-observed", (MixQuery q) => db.Locked(() =>
    db.Prices.Compute(q.ProductBase, q.Ingredients, q.Effects, out var error) is { } r
        ? Results.Ok(new { result = r })
        : Results.UnprocessableEntity(new { error })));

// ---- Layout sync ----
var layouts = app.MapGroup("/api/layouts");
layouts.MapPost("", (HttpRequest req, LayoutPush push) => db.Locked(() =>
{
    if (db.Owner(req) is not { } owner) return Error(401, "UNAUTHORIZED");
    if (string.IsNullOrWhiteSpace(push.Name) || string.IsNullOrWhiteSpace(push.HhlPayloadJson))
        return Error(400, "INVALID_LAYOUT");
    string contentHash = Hash(push.HhlPayloadJson);
    var layout = db.Layouts.FirstOrDefault(l => l.Owner == owner && !l.Deleted &&
        l.PropertyId == push.PropertyId && l.Name == push.Name);
    bool created = layout is null;
    layout ??= db.Add(new Layout { Id = NewId("layout"), Owner = owner, Name = push.Name, PropertyId = push.PropertyId });
    if (layout.Revisions.LastOrDefault() is not { } last || last.ContentHash != contentHash)
    {
        layout.Revisions.Add(new Revision(NewId("rev"), contentHash, push.HhlPayloadJson));
        (layout.PropertyType, layout.EstCostCents, layout.ObjectCount) = (push.PropertyType, push.EstCostCents, push.ObjectCount);
        layout.UpdatedAt = DateTimeOffset.UtcNow;
    }
    return Results.Ok(new { layoutId = layout.Id, revisionId = layout.Revisions[^1].Id, contentHash, created });
}));
layouts.MapGet("", (HttpRequest req, string? cursor) => db.Locked(() =>
    db.Owner(req) is not { } owner ? Error(401, "UNAUTHORIZED") : Page(db.Layouts.Where(l => l.Owner == owner), cursor)));
layouts.MapGet("/community", (string? cursor) => db.Locked(() => Page(db.Layouts, cursor)));
layouts.MapGet("/revisions/{revisionId}", (HttpRequest req, string revisionId) => db.Locked(() =>
{
    if (db.Owner(req) is null) return Error(401, "UNAUTHORIZED");
    var rev = db.Layouts.Where(l => !l.Deleted).SelectMany(l => l.Revisions).FirstOrDefault(r => r.Id == revisionId);
    return rev is null ? Error(404, "REVISION_NOT_FOUND")
        : Results.Ok(new { revisionId = rev.Id, contentHash = rev.ContentHash, hhlPayloadJson = rev.Payload });
}));
layouts.MapPatch("/{layoutId}", (HttpRequest req, string layoutId, JsonObject body) => db.Locked(() =>
{
    if (db.Owner(req) is not { } owner) return Error(401, "UNAUTHORIZED");
    if (db.OwnedLayout(owner, layoutId) is not { } l) return Error(404, "LAYOUT_NOT_FOUND");
    if ((string?)body["name"] is not { Length: > 0 } name) return Error(400, "INVALID_NAME");
    (l.Name, l.UpdatedAt) = (name, DateTimeOffset.UtcNow);
    return Results.Ok(l.Mutation());
}));
layouts.MapDelete("/{layoutId}", (HttpRequest req, string layoutId) => db.Locked(() =>
{
    if (db.Owner(req) is not { } owner) return Error(401, "UNAUTHORIZED");
    if (db.OwnedLayout(owner, layoutId) is not { } l) return Error(404, "LAYOUT_NOT_FOUND");
    (l.Deleted, l.UpdatedAt) = (true, DateTimeOffset.UtcNow);
    return Results.Ok(l.Mutation());
}));

// ---- Operator surface (what the phone app or web site would do) ----
var op = app.MapGroup("/operator");
op.MapGet("/pairings", () => db.Locked(() => Results.Ok(db.Pairings.Select(p => new
{
    pairingId = p.Id, code = p.Code, expiresAt = Iso(p.ExpiresAt), saveFingerprint = p.SaveFingerprint.DeepClone(),
    status = p.Revoked ? "revoked" : p.Token is not null ? "claimed" : DateTimeOffset.UtcNow > p.ExpiresAt ? "expired" : "pending",
    profileId = p.ProfileId, lastSequence = p.LastSequence,
}))));
op.MapPost("/pairings/{code}/claim", (string code, JsonObject? body) => db.Locked(() =>
{
    string normalized = code.Replace("-", "").ToUpperInvariant();
    var p = db.Pairings.FirstOrDefault(x => x.Code == normalized && x.Token is null && !x.Revoked);
    if (p is null || DateTimeOffset.UtcNow > p.ExpiresAt) return Error(404, "PAIRING_CODE_NOT_OPEN");
    p.ProfileId = (string?)body?["profileId"] ?? NewId("profile");
    // Advisor dispatches start as an empty published list (that slice has no "notPublished" state).
    p.Advisor.Publish(new JsonArray(), "ad-", _ => new JsonObject());
    p.Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    return Results.Ok(new { pairingId = p.Id, profileId = p.ProfileId });
}));
op.MapPut("/pairings/{pairingId}/phone-recipes", (string pairingId, RecipePublish body) => db.Locked(() =>
{
    if (db.Pairings.FirstOrDefault(x => x.Id == pairingId && x.Token is not null) is not { } p) return Error(404, "PAIRING_NOT_FOUND");
    var recipes = new JsonArray();
    foreach (var r in body.Recipes ?? [])
    {
        if (r.Name is null || r.ProductId is null || r.IngredientIds is not { Count: > 0 }) return Error(400, "INVALID_RECIPE");
        var calc = db.Prices.Compute(r.ProductId, r.IngredientIds, r.Effects ?? [], out var error);
        if ((r.SellPrice is null || r.Profit is null || r.ProfitMargin is null) && calc is null) return Error(422, error!);
        recipes.Add(new JsonObject
        {
            ["recipeId"] = r.RecipeId ?? "recipe-" + Hash(r.ProductId + "|" + string.Join(",", r.IngredientIds))[..16],
            ["name"] = r.Name, ["productId"] = r.ProductId,
            ["ingredientIds"] = new JsonArray(r.IngredientIds.Select(i => (JsonNode)i).ToArray()),
            ["effects"] = r.Effects is null ? null : new JsonArray(r.Effects.Select(e => (JsonNode)e).ToArray()),
            ["effectsAvailable"] = r.Effects is not null,
            ["sellPrice"] = r.SellPrice ?? calc!.SellPrice, ["profit"] = r.Profit ?? calc!.Profit,
            ["profitMargin"] = r.ProfitMargin ?? calc!.ProfitMargin,
            ["profileMode"] = r.ProfileMode ?? "standard", ["source"] = r.Source ?? "app-saved",
        });
    }
    var now = DateTimeOffset.UtcNow;
    string expiresAt = Iso(now.AddHours(body.TtlHours ?? 168));
    bool changed = p.Recipes.Publish(recipes, "pr-", rev =>
    {
        foreach (var r in recipes) { r!["publishedAt"] = Iso(now); r["expiresAt"] = expiresAt; }
        return new JsonObject
        {
            ["schemaVersion"] = 1, ["snapshotId"] = rev, ["publishedAt"] = Iso(now), ["expiresAt"] = expiresAt,
            ["recipes"] = recipes.DeepClone(), ["omittedCount"] = 0,
        };
    });
    return Results.Ok(new { revision = p.Recipes.Revision, changed });
}));
// Advisor dispatches are a paid feature: only this call entitles a pairing to them.
op.MapPut("/pairings/{pairingId}/entitlement", (string pairingId, JsonObject body) => db.Locked(() =>
{
    if (db.Pairings.FirstOrDefault(x => x.Id == pairingId) is not { } p) return Error(404, "PAIRING_NOT_FOUND");
    if (body["advisorDispatches"] is not JsonValue v || !v.TryGetValue(out bool entitled)) return Error(400, "INVALID_ENTITLEMENT");
    p.AdvisorEntitled = entitled;
    return Results.Ok(new { pairingId = p.Id, advisorDispatches = p.AdvisorEntitled });
}));
// The poll hint the pairing's exchange answers; none until set.
op.MapPut("/pairings/{pairingId}/poll-hint", (string pairingId, JsonObject body) => db.Locked(() =>
{
    if (db.Pairings.FirstOrDefault(x => x.Id == pairingId) is not { } p) return Error(404, "PAIRING_NOT_FOUND");
    if (body["pollHintSeconds"] is not JsonValue v || !v.TryGetValue(out int seconds)) return Error(400, "INVALID_POLL_HINT");
    p.PollHintSeconds = seconds;
    return Results.Ok(new { pairingId = p.Id, pollHintSeconds = p.PollHintSeconds });
}));
op.MapPost("/pairings/{pairingId}/advisor-dispatches", (string pairingId, DispatchPublish[] body) => db.Locked(() =>
{
    if (db.Pairings.FirstOrDefault(x => x.Id == pairingId && x.Token is not null) is not { } p) return Error(404, "PAIRING_NOT_FOUND");
    var now = DateTimeOffset.UtcNow;
    foreach (var d in body)
    {
        if (string.IsNullOrWhiteSpace(d.Headline) || string.IsNullOrWhiteSpace(d.Body)) return Error(400, "INVALID_DISPATCH");
        p.Dispatches.Add(new JsonObject
        {
            ["id"] = NewId("dispatch"), ["createdAt"] = Iso(now), ["headline"] = d.Headline, ["body"] = d.Body,
            ["personaId"] = d.PersonaId ?? "default", ["voiceVersion"] = d.VoiceVersion ?? "1",
            ["triggerId"] = d.TriggerId ?? "operator",
        });
    }
    // The tile takes dispatches up to 7 days old and at most 20 of them.
    p.Dispatches.RemoveAll(d => now - DateTimeOffset.Parse((string)d["createdAt"]!) > TimeSpan.FromDays(7));
    if (p.Dispatches.Count > 20) p.Dispatches.RemoveRange(0, p.Dispatches.Count - 20);
    var list = new JsonArray(p.Dispatches.Select(d => d.DeepClone()).ToArray());
    p.Advisor.Publish(list, "ad-", _ => new JsonObject
    {
        ["scopeGeneration"] = p.Id, ["capturedAt"] = Iso(now), ["dispatches"] = list.DeepClone(),
    });
    return Results.Ok(new { revision = p.Advisor.Revision, count = p.Dispatches.Count });
}));
op.MapPost("/community/mixes", (JsonObject mix) => db.Locked(() =>
{
    if ((string?)mix["mix_name"] is not { Length: > 0 } || (string?)mix["product"] is not { Length: > 0 })
        return Error(400, "INVALID_MIX");
    mix["upvotes"] ??= 0;
    db.Community.Add(mix);
    return Results.Ok(db.Priced(mix));
}));
op.MapPost("/economics", (PriceUpdate update) => db.Locked(() =>
{
    foreach (var (id, price) in update.Products ?? []) db.Prices.Products[Prices.Fold(id)] = price;
    foreach (var (id, cost) in update.Ingredients ?? []) db.Prices.Ingredients[Prices.Fold(id)] = cost;
    foreach (var (id, multiplier) in update.Effects ?? []) db.Prices.Effects[Prices.Fold(id)] = multiplier;
    return Results.Ok(db.Prices);
}));
op.MapGet("/economics", () => db.Locked(() => Results.Ok(db.Prices)));
op.MapGet("/envelopes", () => db.Locked(() => Results.Ok(db.Pairings.SelectMany(p => p.Envelopes.Select(e => new
{
    pairingId = p.Id, envelopeType = (string?)e["envelopeType"], sequence = (long?)e["sequence"],
    sentAt = (string?)e["sentAt"], envelope = e.DeepClone(),
})))));
op.MapGet("/pending-mixes", () => db.Locked(() => Results.Ok(db.Pairings.SelectMany(p =>
    p.PendingMixes.Select(m => new { pairingId = p.Id, mixId = m.Key, mix = m.Value.DeepClone() })))));
op.MapGet("/layouts", () => db.Locked(() => Results.Ok(db.Layouts.Select(l => new
{
    l.Id, l.Owner, l.Name, l.PropertyId, l.PropertyType, l.EstCostCents, l.ObjectCount, l.Deleted,
    updatedAt = Iso(l.UpdatedAt), revisions = l.Revisions.Select(r => new { r.Id, r.ContentHash }),
}))));

app.Run();

static IResult Error(int status, string code) =>
    Results.Json(new { error = new { code, message = code.Replace('_', ' ').ToLowerInvariant() } }, statusCode: status);

static IResult Page(IEnumerable<Layout> source, string? cursor)
{
    int offset = int.TryParse(cursor, out var o) ? Math.Max(0, o) : 0;
    var live = source.Where(l => !l.Deleted).OrderByDescending(l => l.UpdatedAt).ToList();
    return Results.Ok(new
    {
        layouts = live.Skip(offset).Take(PageSize).Select(l => l.Summary()),
        nextCursor = offset + PageSize < live.Count ? (offset + PageSize).ToString() : null,
    });
}

static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
static string NewId(string prefix) => prefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
static string NewCode() => new(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());
static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

sealed class Store
{
    public readonly List<Pairing> Pairings = new();
    public readonly List<JsonObject> Community = new();
    public readonly Prices Prices = new();
    public readonly List<Layout> Layouts = new();

    public IResult Locked(Func<IResult> action) { lock (this) return action(); }

    public Pairing? Paired(HttpRequest req) =>
        req.Headers.Authorization.ToString() is { Length: > 7 } h && h.StartsWith("Bearer ")
            ? Pairings.FirstOrDefault(p => p.Token == h[7..] && !p.Revoked) : null;

    /// <summary>A community mix added without sell price or margin gets them from the prices held at the time it is listed.</summary>
    public JsonObject Priced(JsonObject mix)
    {
        var copy = (JsonObject)mix.DeepClone();
        var ingredients = mix["ingredients"]?.AsArray().Select(i => (string?)i ?? "");
        var effects = mix["effects"]?.AsArray().Select(e => (string?)e ?? "");
        if (Prices.Compute((string?)mix["product"], ingredients, effects, out _) is { } calc)
        {
            copy["sell_price"] ??= (int)Math.Round(calc.SellPrice);
            copy["profit_margin"] ??= (int)Math.Round(calc.ProfitMargin);
        }
        return copy;
    }

    public string? Owner(HttpRequest req) => Paired(req)?.ProfileId;
    public Layout Add(Layout layout) { Layouts.Add(layout); return layout; }
    public Layout? OwnedLayout(string owner, string id) => Layouts.FirstOrDefault(l => l.Id == id && l.Owner == owner && !l.Deleted);
}

sealed class Pairing
{
    public string Id = "", Code = "", DeviceId = "";
    public string? Token, ProfileId, GameVersion;
    public DateTimeOffset ExpiresAt;
    public JsonObject SaveFingerprint = new();
    public bool Revoked, AdvisorEntitled;
    public int? PollHintSeconds;
    public long LastSequence;
    public readonly List<JsonObject> Envelopes = new();
    public readonly Dictionary<string, JsonObject> PendingMixes = new();
    public readonly Published Recipes = new();
    public readonly Published Advisor = new();
    public readonly List<JsonObject> Dispatches = new();

    public bool InScope(JsonObject envelope) =>
        (string?)envelope["saveFingerprint"]?["fingerprint"] == (string?)SaveFingerprint["fingerprint"] &&
        (string?)envelope["saveFingerprint"]?["slotId"] == (string?)SaveFingerprint["slotId"];

    /// <summary>An envelope below the stored sequence is stale and not kept; the sequence only rises.</summary>
    public JsonObject Ingest(JsonObject envelope)
    {
        long sequence = (long?)envelope["sequence"] ?? 0;
        string receivedAt = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
        if (sequence < LastSequence)
            return new() { ["stored"] = false, ["stale"] = true, ["sequence"] = sequence, ["currentSequence"] = LastSequence, ["receivedAt"] = receivedAt };
        var gameVersion = (string?)envelope["gameVersion"];
        bool versionChanged = GameVersion is not null && gameVersion != GameVersion;
        GameVersion = gameVersion;
        LastSequence = sequence;
        Envelopes.Add((JsonObject)envelope.DeepClone());
        return new()
        {
            ["stored"] = true, ["stale"] = false, ["sequence"] = sequence, ["currentSequence"] = sequence,
            ["receivedAt"] = receivedAt, ["gameVersionChanged"] = versionChanged,
        };
    }
}

/// <summary>One downlink slice's content; its revision is a hash of the content, so it changes only when the content does.</summary>
sealed class Published
{
    public string? Revision;
    public JsonObject? Payload;
    bool _empty = true;

    public bool Publish(JsonArray items, string prefix, Func<string, JsonObject> build)
    {
        string revision = prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(items.ToJsonString())))[..24].ToLowerInvariant();
        if (revision == Revision) return false;
        (Revision, Payload, _empty) = (revision, build(revision), items.Count == 0);
        return true;
    }

    public JsonObject Slice(string? known)
    {
        if (Revision is null) return new() { ["state"] = "notPublished" };
        if (known == Revision) return new() { ["state"] = "unchanged", ["revision"] = Revision };
        if (_empty) return new() { ["state"] = "cleared", ["revision"] = Revision };
        return new() { ["state"] = "changed", ["revision"] = Revision, ["payload"] = Payload!.DeepClone() };
    }
}

sealed class Prices
{
    public Dictionary<string, ProductPrice> Products { get; } = new();
    public Dictionary<string, double> Ingredients { get; } = new();
    public Dictionary<string, double> Effects { get; } = new();

    /// <summary>Sell price is the product's base price raised by each effect's multiplier; costs are the base cost plus each ingredient used.</summary>
    public Economics? Compute(string? productBase, IEnumerable<string>? ingredients, IEnumerable<string>? effects, out string? error)
    {
        error = null;
        if (productBase is null || !Products.TryGetValue(Fold(productBase), out var product)) { error = $"no price held for product '{productBase}'"; return null; }
        double ingredientCost = 0, multiplier = 0;
        foreach (var i in ingredients ?? [])
            if (Ingredients.TryGetValue(Fold(i), out var cost)) ingredientCost += cost;
            else { error = $"no price held for ingredient '{i}'"; return null; }
        foreach (var e in effects ?? [])
            if (Effects.TryGetValue(Fold(e), out var m)) multiplier += m;
            else { error = $"no multiplier held for effect '{e}'"; return null; }
        double sellPrice = Math.Round(product.BasePrice * (1 + multiplier), 2);
        double productionCost = Math.Round(product.BaseCost + ingredientCost, 2);
        double profit = Math.Round(sellPrice - productionCost, 2);
        return new(sellPrice, Math.Round(ingredientCost, 2), product.BaseCost, productionCost, profit,
            sellPrice == 0 ? 0 : Math.Round(profit / sellPrice * 100, 1));
    }

    public static string Fold(string raw) => new(raw.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

sealed class Layout
{
    public string Id = "", Owner = "", Name = "", PropertyId = "", PropertyType = "";
    public long EstCostCents;
    public int ObjectCount;
    public bool Deleted;
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
    public readonly List<Revision> Revisions = new();

    public object Summary() => new
    {
        id = Id, name = Name, propertyId = PropertyId, propertyType = PropertyType, currentRevisionId = Revisions[^1].Id,
        estCostCents = EstCostCents, objectCount = ObjectCount, updatedAt = UpdatedAt.UtcDateTime.ToString("O"),
    };

    public object Mutation() => new { id = Id, name = Name, updatedAt = UpdatedAt.UtcDateTime.ToString("O"), deleted = Deleted };
}

sealed record Revision(string Id, string ContentHash, string Payload);
sealed record ProductPrice(double BaseCost, double BasePrice);
sealed record Economics(double SellPrice, double IngredientCost, double BaseCostPerUnit, double ProductionCost, double Profit, double ProfitMargin);
sealed record MixQuery(string? ProductBase, List<string>? Ingredients, List<string>? Effects);
sealed record LayoutPush(string Name, string PropertyId, string PropertyType, long EstCostCents, int ObjectCount, string HhlPayloadJson);
sealed record PriceUpdate(Dictionary<string, ProductPrice>? Products, Dictionary<string, double>? Ingredients, Dictionary<string, double>? Effects);
sealed record DispatchPublish(string? Headline, string? Body, string? PersonaId, string? VoiceVersion, string? TriggerId);
sealed record RecipeInput(string? RecipeId, string? Name, string? ProductId, List<string>? IngredientIds, List<string>? Effects,
    double? SellPrice, double? Profit, double? ProfitMargin, string? ProfileMode, string? Source);
sealed record RecipePublish(List<RecipeInput>? Recipes, int? TtlHours);
