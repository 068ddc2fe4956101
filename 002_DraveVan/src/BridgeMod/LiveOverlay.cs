/*
 * Defines a live-facts overlay (rank, elapsed days, owned properties, money), a strict
 * size-bounded JSON serializer and parser for it, and a merger that folds the parsed facts into a
 * ParsedSnapshot. Bytes enter through LiveOverlaySerializer.TryParse, which checks exact key sets,
 * value ranges and formats in a fixed order and returns the first failing field as its reason,
 * producing a LiveOverlayDocument only on full success. LiveFactMerger.Merge then lets the
 * injected baseline combine disk and runtime values for rank, days and owned count, writes the
 * results into the snapshot in place, and tags the matching capability slices. Domains tagged with
 * the runtime-baseline reason during a Merge are held in merger state until
 * TakeRuntimeBaselineDomains drains them, so that call belongs after Merge and before the next
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveVan.BridgeMod;

/// <summary>
/// Canonical reducer. Marks runtime-derived slices without inventing
/// unavailable fields.
/// </summary>
internal sealed class LiveFactMerger
{
    /// <summary>
    /// Reason values written to a capability slice by Label, chosen by whether the baseline reports
    /// a runtime baseline for that domain.
    /// </summary>
    internal const string ReasonRuntimeBaseline = "runtimeBaseline";
    internal const string ReasonRuntimeCoreDiskRetained = "runtimeCoreDiskRetained";

    private readonly LiveFactBaseline _baseline;
    /// <summary>
    /// Domains labelled with ReasonRuntimeBaseline during the latest Merge; each Merge step labels
    /// at most once, so a single Merge adds each domain no more than once.
    /// </summary>
    private readonly List<LiveFactDomain> _runtimeBaselineDomains = new();

    internal LiveFactMerger(LiveFactBaseline baseline) { _baseline = baseline; }

    /// <summary>
    /// Mutates the snapshot in place and returns that same instance, in the order rank, time,
    /// properties, money; a null overlay still runs every step with null runtime facts, so the
    /// baseline can merge disk values alone.
    /// </summary>
    internal ParsedSnapshot Merge(ParsedSnapshot parsed, LiveOverlayDocument overlay)
    {
        // Clearing here discards any domains from an earlier Merge that were never taken.
        _runtimeBaselineDomains.Clear();
        MergeRank(parsed, overlay?.Facts.Rank);
        MergeTime(parsed, overlay?.Facts.ElapsedDays);
        MergeProperties(parsed, overlay?.Facts.Properties);
        MergeMoney(parsed, overlay?.Facts.Money);
        return parsed;
    }

    /// <summary>
    /// Hands back a copy and empties the list, so each labelled domain is reported to one caller
    /// only.
    /// </summary>
    internal IReadOnlyList<LiveFactDomain> TakeRuntimeBaselineDomains()
    {
        var copy = new List<LiveFactDomain>(_runtimeBaselineDomains);
        _runtimeBaselineDomains.Clear();
        return copy;
    }

    private void MergeRank(ParsedSnapshot parsed, LiveRankFact? runtime)
    {
        var rank = parsed.Snapshot.Rank;
        if (rank is null) return;

        // A disk rank counts only when its tier is known; missing Xp or TotalXp become 0 before
        // the int casts.
        var disk = rank.Tier is null
            ? null
            : new RankQuartet(rank.Rank, rank.Tier.Value, (int)(rank.Xp ?? 0), (int)(rank.TotalXp ?? 0));
        // The runtime label is normalized together with the tier so it can be compared with the
        // disk label by the baseline.
        var observed = runtime is null
            ? null
            : new RankQuartet(
                RankLabelNormalizer.Normalize(runtime.RankName, runtime.Tier),
                runtime.Tier, runtime.Xp, runtime.TotalXp);

        // The baseline picks the values to keep and says whether any of them came from the runtime
        // fact.
        var (merged, usedRuntime) = _baseline.MergeRank(disk, observed);
        // A null result leaves every rank field untouched.
        if (merged is null) return;

        rank.Rank = merged.Label;
        rank.Tier = merged.Tier;
        rank.Xp = merged.Xp;
        rank.TotalXp = merged.TotalXp;
        // The slice is relabelled only when the runtime fact actually contributed.
        if (usedRuntime) Label(parsed, "rank", LiveFactDomain.Rank);
    }

    private void MergeTime(ParsedSnapshot parsed, LiveElapsedDaysFact? runtime)
    {
        var time = parsed.Snapshot.Time;
        if (time is null) return;

        // Runtime elapsed days enter as a nullable int, so an absent fact reaches the baseline as
        // null instead of 0.
        var (merged, usedRuntime) = _baseline.MergeElapsedDays(time.ElapsedDays, runtime?.Value);
        if (merged is null) return;
        time.ElapsedDays = merged;
        if (usedRuntime) Label(parsed, "time", LiveFactDomain.ElapsedDays);
    }

    private void MergeProperties(ParsedSnapshot parsed, LivePropertiesFact? runtime)
    {
        var props = parsed.Snapshot.Properties;
        if (props is null) return;

        // The runtime owned count is the number of property codes; business codes do not affect
        // it, and after TryParse the codes are unique because TryCodes rejects repeats.
        var (merged, usedRuntime) = _baseline.MergeOwnedCount(props.OwnedCount, runtime?.Codes.Count);
        if (merged is null) return;
        props.OwnedCount = merged.Value;
        if (usedRuntime) Label(parsed, "properties", LiveFactDomain.Properties);
    }

    private void MergeMoney(ParsedSnapshot parsed, LiveMoneyFact? runtime)
    {
        var money = parsed.Snapshot.Money;
        // Money skips the baseline: when both sides exist the runtime figures overwrite the
        // snapshot outright, and cash on hand fills both the total and the app profile field.
        if (money is null || runtime is null) return;
        money.CashOnHandTotal = (decimal)runtime.CashOnHand.Value;
        money.AppProfileCash = (decimal)runtime.CashOnHand.Value;
        money.OnlineBalance = (decimal)runtime.OnlineBalance.Value;
        money.Networth = (decimal)runtime.NetWorth.Value;
        Label(parsed, "money", LiveFactDomain.Money);
        // Only money marks its slice present, after Label has set its source and reason.
        if (parsed.Capabilities.Slices.TryGetValue("money", out var slice)) slice.Status = "present";
    }

    /// <summary>
    /// Does nothing when the snapshot has no slice of that name, so a domain is recorded for
    /// TakeRuntimeBaselineDomains only if its slice exists.
    /// </summary>
    private void Label(ParsedSnapshot parsed, string sliceName, LiveFactDomain domain)
    {
        if (!parsed.Capabilities.Slices.TryGetValue(sliceName, out var slice)) return;
        slice.Source = "runtime";
        if (_baseline.PeekRuntimeBaseline(domain))
        {
            slice.Reason = ReasonRuntimeBaseline;
            _runtimeBaselineDomains.Add(domain);
        }
        else slice.Reason = ReasonRuntimeCoreDiskRetained;
    }
}

/// <summary>Schema version 1 canonical live overlay contract.</summary>
internal sealed class LiveOverlayDocument
{
    /// <summary>
    /// TryParse accepts only this version, since it is both the minimum and the maximum it checks.
    /// </summary>
    public const int SchemaVersionCurrent = 1;
    /// <summary>
    /// Upper bound in bytes used by both TrySerialize and TryParse.
    /// </summary>
    public const int MaxSerializedBytes = 8192;

    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = SchemaVersionCurrent;
    [JsonPropertyName("playthroughGeneration")] public string PlaythroughGeneration { get; set; } = "";
    [JsonPropertyName("runtimeSession")] public string RuntimeSession { get; set; } = "";
    [JsonPropertyName("tileInstanceId")] public string TileInstanceId { get; set; } = "";
    [JsonPropertyName("loadEpoch")] public int LoadEpoch { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("observedAt")] public string ObservedAt { get; set; } = "";
    [JsonPropertyName("tileVersion")] public string TileVersion { get; set; } = "";
    [JsonPropertyName("s1ApiVersion")] public string S1ApiVersion { get; set; } = "";
    /// <summary>
    /// Defaults to an empty facts object, so Merge can read overlay?.Facts without a further null
    /// check.
    /// </summary>
    [JsonPropertyName("facts")] public LiveOverlayFacts Facts { get; set; } = new();
}
internal sealed class LiveOverlayFacts
{
    /// <summary>
    /// Each fact is optional; TryParse leaves a fact null when its key is absent from the JSON.
    /// </summary>
    [JsonPropertyName("rank")] public LiveRankFact? Rank { get; set; }
    [JsonPropertyName("elapsedDays")] public LiveElapsedDaysFact? ElapsedDays { get; set; }
    [JsonPropertyName("properties")] public LivePropertiesFact? Properties { get; set; }
    [JsonPropertyName("money")] public LiveMoneyFact? Money { get; set; }
}

internal sealed class LiveRankFact
{
    /// <summary>
    /// TryParseRank requires scope "shared" but never sets Scope, so this default carries the
    /// checked value.
    /// </summary>
    [JsonPropertyName("scope")] public string Scope { get; set; } = "shared";
    [JsonPropertyName("rankName")] public string RankName { get; set; } = "";
    [JsonPropertyName("tier")] public int Tier { get; set; }
    [JsonPropertyName("xp")] public int Xp { get; set; }
    [JsonPropertyName("totalXp")] public int TotalXp { get; set; }
}
internal sealed class LiveElapsedDaysFact
{
    [JsonPropertyName("scope")] public string Scope { get; set; } = "shared";
    [JsonPropertyName("value")] public int Value { get; set; }
}
internal sealed class LivePropertiesFact
{
    [JsonPropertyName("scope")] public string Scope { get; set; } = "shared";
    [JsonPropertyName("codes")] public List<string> Codes { get; set; } = new();
    [JsonPropertyName("businessCodes")] public List<string> BusinessCodes { get; set; } = new();
}
internal sealed class LiveMoneyFact
{
    /// <summary>
    /// Cash on hand defaults to scope "player", the scope TryParseMoney requires for it; the other
    /// two amounts use "shared".
    /// </summary>
    [JsonPropertyName("cashOnHand")] public LiveMoneyValue CashOnHand { get; set; } = new() { Scope = "player" };
    [JsonPropertyName("onlineBalance")] public LiveMoneyValue OnlineBalance { get; set; } = new();
    [JsonPropertyName("netWorth")] public LiveMoneyValue NetWorth { get; set; } = new();
}
internal sealed class LiveMoneyValue
{
    [JsonPropertyName("scope")] public string Scope { get; set; } = "shared";
    /// <summary>
    /// Held as a double, although TryMoneyValue validates the text as a decimal with at most two
    /// fraction digits.
    /// </summary>
    [JsonPropertyName("value")] public double Value { get; set; }
}

/// <summary>Bounded, fail-closed parse of schema version 1 canonical bytes.</summary>
internal static class LiveOverlaySerializer
{
    /// <summary>
    /// Allowed key sets for CheckExactKeys: every top-level key is required, while facts may hold
    /// any subset of FactKeys.
    /// </summary>
    private static readonly string[] TopLevelKeys =
    {
        "schemaVersion", "playthroughGeneration", "runtimeSession", "tileInstanceId",
        "loadEpoch", "sequence", "observedAt", "tileVersion", "s1ApiVersion", "facts",
    };
    private static readonly string[] FactKeys = { "rank", "elapsedDays", "properties", "money" };
    private static readonly string[] RankKeys = { "scope", "rankName", "tier", "xp", "totalXp" };
    private static readonly string[] ValueFactKeys = { "scope", "value" };
    private static readonly string[] PropertiesKeys = { "scope", "codes", "businessCodes" };
    private static readonly string[] MoneyKeys = { "cashOnHand", "onlineBalance", "netWorth" };

    /// <summary>
    /// Null facts are left out when writing, which matches the parser treating each fact key as
    /// optional.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serializes the whole document first and then applies the byte budget; on overflow the bytes
    /// are replaced by an empty array and the reason is "overBudget".
    /// </summary>
    internal static bool TrySerialize(LiveOverlayDocument document,
        out byte[] utf8, out string? reason)
    {
        utf8 = JsonSerializer.SerializeToUtf8Bytes(document, Options);
        if (utf8.Length > LiveOverlayDocument.MaxSerializedBytes)
        {
            reason = "overBudget";
            utf8 = Array.Empty<byte>();
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Fails closed: document stays null unless every check passes, and reason names the first
    /// failing check, or "ok" on success.
    /// </summary>
    internal static bool TryParse(byte[] utf8, out LiveOverlayDocument? document, out string reason)
    {
        document = null;
        if (utf8 is null || utf8.Length == 0) { reason = "empty"; return false; }
        // The size limit is applied to the raw bytes before any JSON parsing.
        if (utf8.Length > LiveOverlayDocument.MaxSerializedBytes)
        {
            reason = "overBudget";
            return false;
        }
        try
        {
            // Malformed JSON makes Parse throw JsonException, caught below as "malformedJson".
            using var json = JsonDocument.Parse(utf8);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { reason = "rootNotObject"; return false; }
            // Requiring every key here is what keeps the later GetProperty calls from throwing for
            // missing properties; duplicates and unknown names are also rejected.
            if (!CheckExactKeys(root, TopLevelKeys, true, out reason)) return false;

            var parsed = new LiveOverlayDocument();
            // Minimum and maximum are both the current version, so any other number fails as
            // "schemaVersion".
            if (!TryInt(root, "schemaVersion", LiveOverlayDocument.SchemaVersionCurrent, LiveOverlayDocument.SchemaVersionCurrent, out var schema, out reason)) return false;
            parsed.SchemaVersion = schema;

            var generation = root.GetProperty("playthroughGeneration");
            if (generation.ValueKind != JsonValueKind.String ||
                !SaveGenerationIdentity.IsV2Fingerprint(generation.GetString()))
            { reason = "playthroughGeneration"; return false; }
            parsed.PlaythroughGeneration = generation.GetString()!;

            if (!TryBoundedString(root, "runtimeSession", 1, 64,
                    out var session, out reason)) return false;
            parsed.RuntimeSession = session;
            // Exactly 32 characters, which must then all be lowercase hex.
            if (!TryBoundedString(root, "tileInstanceId", 32, 32,
                    out var instance, out reason)) return false;
            if (!IsLowerHex(instance)) { reason = "tileInstanceId"; return false; }
            parsed.TileInstanceId = instance;

            if (!TryInt(root, "loadEpoch", 1, 1_000_000, out var loadEpoch, out reason)) return false;
            parsed.LoadEpoch = loadEpoch;
            // A long is needed because the upper bound of 999,999,999,999 is above int range.
            if (!TryLong(root, "sequence", 1, 999_999_999_999, out var sequence, out reason)) return false;
            parsed.Sequence = sequence;

            if (!TryBoundedString(root, "observedAt", 1, 40,
                    out var observedAt, out reason)) return false;
            // The timestamp only has to parse; the original string is stored, not a reformatted
            // value.
            if (!DateTimeOffset.TryParse(observedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out _)) { reason = "observedAt"; return false; }
            parsed.ObservedAt = observedAt;
            if (!TryBoundedString(root, "tileVersion", 1, 64, out var tileVersion, out reason)) return false;
            parsed.TileVersion = tileVersion;
            if (!TryBoundedString(root, "s1ApiVersion", 1, 64,
                    out var s1ApiVersion, out reason)) return false;
            parsed.S1ApiVersion = s1ApiVersion;

            var facts = root.GetProperty("facts");
            if (facts.ValueKind != JsonValueKind.Object) { reason = "facts"; return false; }
            // Unknown or duplicate fact names fail, but an empty facts object is valid and leaves
            // all four facts null.
            if (!CheckExactKeys(facts, FactKeys, false, out reason)) return false;
            if (facts.TryGetProperty("rank", out var rank))
            {
                if (!TryParseRank(rank, out var parsedRank, out reason)) return false;
                parsed.Facts.Rank = parsedRank;
            }
            if (facts.TryGetProperty("elapsedDays", out var days))
            {
                if (!TryParseElapsedDays(days, out var parsedDays, out reason)) return false;
                parsed.Facts.ElapsedDays = parsedDays;
            }
            if (facts.TryGetProperty("properties", out var properties))
            {
                if (!TryParseProperties(properties, out var parsedProperties, out reason)) return false;
                parsed.Facts.Properties = parsedProperties;
            }
            if (facts.TryGetProperty("money", out var money))
            {
                if (!TryParseMoney(money, out var parsedMoney, out reason)) return false;
                parsed.Facts.Money = parsedMoney;
            }
            document = parsed;
            reason = "ok";
            return true;
        }
        catch (JsonException)
        {
            reason = "malformedJson";
            return false;
        }
    }

    /// <summary>
    /// The detailed reason from CheckExactKeys is replaced by "rank", and sub-helper reasons are
    /// discarded in favour of dotted field names such as "rank.tier".
    /// </summary>
    private static bool TryParseRank(JsonElement element, out LiveRankFact? fact, out string reason)
    {
        fact = null;
        if (element.ValueKind != JsonValueKind.Object ||
            !CheckExactKeys(element, RankKeys, true, out reason))
        { reason = "rank"; return false; }
        if (!IsScope(element, "shared")) { reason = "rank.scope"; return false; }
        if (!TryBoundedString(element, "rankName", 1, 32, out var rankName, out _))
        { reason = "rank.rankName"; return false; }
        if (!TryInt(element, "tier", 1, 99_999, out var tier, out _))
        { reason = "rank.tier"; return false; }
        if (!TryInt(element, "xp", 0, 999_999_999, out var xp, out _))
        { reason = "rank.xp"; return false; }
        if (!TryInt(element, "totalXp", 0, 999_999_999, out var total, out _))
        { reason = "rank.totalXp"; return false; }
        // The rank name is kept as sent; normalization happens later in LiveFactMerger.MergeRank.
        fact = new LiveRankFact { RankName = rankName, Tier = tier, Xp = xp, TotalXp = total };
        reason = "ok"; return true;
    }

    private static bool TryParseElapsedDays(JsonElement element,
        out LiveElapsedDaysFact? fact, out string reason)
    {
        fact = null;
        if (element.ValueKind != JsonValueKind.Object ||
            !CheckExactKeys(element, ValueFactKeys, true, out reason))
        { reason = "elapsedDays"; return false; }
        if (!IsScope(element, "shared")) { reason = "elapsedDays.scope"; return false; }
        // Days must lie between 0 and 99,999 inclusive.
        if (!TryInt(element, "value", 0, 99_999, out var value, out _))
        { reason = "elapsedDays.value"; return false; }
        fact = new LiveElapsedDaysFact { Value = value };
        reason = "ok"; return true;
    }

    private static bool TryParseProperties(JsonElement element,
        out LivePropertiesFact? fact, out string reason)
    {
        fact = null;
        if (element.ValueKind != JsonValueKind.Object ||
            !CheckExactKeys(element, PropertiesKeys, true, out reason))
        { reason = "properties"; return false; }
        if (!IsScope(element, "shared")) { reason = "properties.scope"; return false; }
        // At most 64 property codes and 32 business codes, each unique within its own array.
        if (!TryCodes(element, "codes", 64, out var codes))
        { reason = "properties.codes"; return false; }
        if (!TryCodes(element, "businessCodes", 32, out var businessCodes))
        { reason = "properties.businessCodes"; return false; }
        // Business codes must be a subset of codes: codes ["a"] with businessCodes ["b"] fails as
        // "properties.businessSubset".
        foreach (var code in businessCodes)
        {
            if (!codes.Contains(code)) { reason = "properties.businessSubset"; return false; }
        }
        // The lists are built from hash sets, so their order follows set enumeration, which need
        // not match the input array order.
        fact = new LivePropertiesFact
        {
            Codes = new List<string>(codes),
            BusinessCodes = new List<string>(businessCodes),
        };
        reason = "ok"; return true;
    }

    private static bool TryParseMoney(JsonElement element, out LiveMoneyFact? fact, out string reason)
    {
        fact = null;
        if (element.ValueKind != JsonValueKind.Object ||
            !CheckExactKeys(element, MoneyKeys, true, out reason))
        { reason = "money"; return false; }
        // Cash and online balance must be non-negative; net worth may go down to -1,000,000,000.
        if (!TryMoneyValue(element, "cashOnHand", "player", 0,
                out var cash)) { reason = "money.cashOnHand"; return false; }
        if (!TryMoneyValue(element, "onlineBalance", "shared", 0,
                out var online)) { reason = "money.onlineBalance"; return false; }
        if (!TryMoneyValue(element, "netWorth", "shared", -1_000_000_000,
                out var net)) { reason = "money.netWorth"; return false; }
        fact = new LiveMoneyFact { CashOnHand = cash!, OnlineBalance = online!, NetWorth = net! };
        reason = "ok"; return true;
    }

    /// <summary>
    /// The raw number text is parsed as a decimal so the digits sent can be checked exactly before
    /// conversion to double.
    /// </summary>
    private static bool TryMoneyValue(JsonElement parent, string name, string scope,
        double minimum, out LiveMoneyValue? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Object) return false;
        if (!CheckExactKeys(element, ValueFactKeys, true, out _)) return false;
        if (!IsScope(element, scope)) return false;
        // NumberStyles.Float admits exponent forms, so 1.5e2 reads as 150 and passes.
        if (!element.TryGetProperty("value", out var number) ||
            number.ValueKind != JsonValueKind.Number ||
            !decimal.TryParse(number.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var amount)) return false;
        // More than two decimal places fails: 12.345 rounds to a different value and is rejected,
        // while 12.30 passes; the upper bound of 1,000,000,000 is exclusive.
        if (amount != decimal.Round(amount, 2) || amount < (decimal)minimum ||
            amount >= 1_000_000_000m) return false;
        value = new LiveMoneyValue { Scope = scope, Value = (double)amount };
        return true;
    }

    /// <summary>
    /// Rejects a missing or non-array property, more than max entries, non-string entries, codes
    /// that are empty, longer than 48 or non-canonical, and repeats; an empty array is accepted.
    /// </summary>
    private static bool TryCodes(JsonElement parent, string name, int max,
        out HashSet<string> codes)
    {
        codes = new HashSet<string>(StringComparer.Ordinal);
        if (!parent.TryGetProperty(name, out var array) ||
            array.ValueKind != JsonValueKind.Array) return false;
        var count = 0;
        foreach (var member in array.EnumerateArray())
        {
            // The count is checked before the element type, so an oversized array fails on its
            // first extra entry whatever that entry holds.
            if (++count > max) return false;
            if (member.ValueKind != JsonValueKind.String) return false;
            var code = member.GetString()!;
            if (string.IsNullOrEmpty(code) || code.Length > 48 ||
                !IsCanonicalCode(code)) return false;
            if (!codes.Add(code)) return false;
        }
        return true;
    }

    /// <summary>
    /// Permits only 0-9, a-z, underscore and hyphen; an empty string returns true, so callers check
    /// emptiness themselves.
    /// </summary>
    internal static bool IsCanonicalCode(string code)
    {
        foreach (var character in code)
        {
            var digit = character >= '0' && character <= '9';
            var lower = character >= 'a' && character <= 'z';
            if (!digit && !lower && character != '_' && character != '-') return false;
        }
        return true;
    }

    /// <summary>
    /// Uppercase A-F is rejected; length is enforced by the caller.
    /// </summary>
    private static bool IsLowerHex(string value)
    {
        foreach (var character in value)
        {
            var digit = character >= '0' && character <= '9';
            var letter = character >= 'a' && character <= 'f';
            if (!digit && !letter) return false;
        }
        return true;
    }

    /// <summary>
    /// Scope must be a JSON string equal to the expected value under ordinal string equality.
    /// </summary>
    private static bool IsScope(JsonElement element, string expected)
        => element.TryGetProperty("scope", out var scope) &&
           scope.ValueKind == JsonValueKind.String && scope.GetString() == expected;

    /// <summary>
    /// Reports the first unknown or repeated name, truncated by Bound, and when requireAll is set
    /// the first missing key in the order of the allowed array; unknown and duplicate names fail
    /// even when requireAll is false.
    /// </summary>
    private static bool CheckExactKeys(JsonElement element, string[] allowed,
        bool requireAll, out string reason)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (Array.IndexOf(allowed, property.Name) < 0)
            { reason = "unknownField:" + Bound(property.Name); return false; }
            if (!found.Add(property.Name))
            { reason = "duplicateField:" + Bound(property.Name); return false; }
        }
        if (requireAll)
        {
            foreach (var key in allowed) if (!found.Contains(key))
            { reason = "missingField:" + key; return false; }
        }
        reason = "ok"; return true;
    }

    /// <summary>
    /// Keeps echoed property names at 32 characters or fewer inside reason strings.
    /// </summary>
    private static string Bound(string value) => value.Length <= 32 ? value : value.Substring(0, 32);

    /// <summary>
    /// Whitespace-only text fails even if its length fits; lengths are counted in UTF-16
    /// characters, and any failure reports the field name as the reason.
    /// </summary>
    private static bool TryBoundedString(JsonElement parent, string name, int minLength,
        int maxLength, out string value, out string reason)
    {
        value = "";
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        { reason = name; return false; }
        var text = element.GetString() ?? "";
        if (text.Trim().Length == 0 || text.Length < minLength || text.Length > maxLength)
        { reason = name; return false; }
        value = text; reason = "ok"; return true;
    }

    /// <summary>
    /// TryGetInt32 fails for fractions such as 1.5 and for values outside int range, and both fail
    /// with the field name as reason.
    /// </summary>
    private static bool TryInt(JsonElement parent, string name, int minimum,
        int maximum, out int value, out string reason)
    {
        value = 0;
        if (!parent.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out var candidate) ||
            candidate < minimum || candidate > maximum) { reason = name; return false; }
        value = candidate; reason = "ok"; return true;
    }

    /// <summary>
    /// Same rules as TryInt over the int64 range.
    /// </summary>
    private static bool TryLong(JsonElement parent, string name, long minimum,
        long maximum, out long value, out string reason)
    {
        value = 0;
        if (!parent.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt64(out var candidate) ||
            candidate < minimum || candidate > maximum) { reason = name; return false; }
        value = candidate; reason = "ok"; return true;
    }
}

/// <summary>
/// Bundles a read status, a rotation flag, a possibly null parsed document and a reason string.
/// </summary>
internal sealed record LiveOverlayReadResult(
    LiveOverlayReadStatus Status,
    bool Rotation,
    LiveOverlayDocument? Document,
    string Reason);
