/*
 * Fetches the top community mixes from a backend in the background and hands the outcome to a
 * caller that polls for it. BeginFetch sets a shared state flag and starts FetchAsync without
 * awaiting it. FetchAsync reads a size-capped response body, parses it into CommunityMix objects,
 * and stores either the list or an error message before marking the state as done. TryTakeResult
 * hands that outcome over once and resets the state to idle. Parse tolerates missing or mistyped
 * fields by using defaults, and it caps every count and string length.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DraveVan.PhoneTile;

/// <summary>
/// Plain data for one parsed mix. After Parse, Name and Author are never empty, while Product may
/// be "".
/// </summary>
public sealed class CommunityMix
{
    public string Name = "";
    public string Author = "";
    public string Product = "";
    public List<string> Ingredients = new();
    public List<string> Effects = new();
    public int ProfitMargin;
    public double Addiction;
    public int SellPrice;
    public int Upvotes;
}

internal static class RecipeService
{
    private const string Url =
        "https://mix-backend.example/api/community/mixes?sort=top&page=0";

    // Bounds for the response: body size, number of mixes, metadata field
    // lengths and ingredient/effect counts. Strings are normalized and
    // truncated before they become part of a CommunityMix.
    internal const int MaxResponseBytes = 262144;
    internal const int MaxMixes = 20;
    internal const int MaxNameLength = 128;
    internal const int MaxFieldLength = 64;
    internal const int MaxIngredients = 64;
    internal const int MaxEffects = 32;

    /// <summary>
    /// One client is shared by every fetch. Its 15-second timeout is also reused as the total
    /// budget for the headers plus the body in FetchAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // 0 idle / 1 in flight / 2 done
    private static volatile int _state;
    /// <summary>
    /// _result and _error are written by the fetch task and read by TryTakeResult. The volatile
    /// _state is set to 2 only after both, in the finally block.
    /// </summary>
    private static List<CommunityMix>? _result;
    private static string? _error;

    public static void BeginFetch()
    {
        // A call made while a fetch is in flight is ignored. A call made in state 2 starts a new
        // fetch and discards the outcome that was never taken.
        if (_state == 1) return;
        _state = 1;
        _result = null;
        _error = null;
        // The task is discarded. FetchAsync catches every exception itself and records it in
        // _error.
        _ = FetchAsync();
    }

    private static async Task FetchAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, DraveVan.BridgeContracts.BackendEndpoints.Resolve(Url));
            // The client's timeout stops at the headers, so the body read gets its own.
            using var timeout = new CancellationTokenSource(Http.Timeout);
            // ResponseHeadersRead returns once the headers arrive, so the body goes through the
            // bounded reader instead of being buffered whole by the client.
            using var response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // A non-success status throws into the catch, so its message becomes the reported
            // error.
            response.EnsureSuccessStatusCode();
            byte[] body = await BoundedHttpResponse.ReadBytesAsync(
                response, MaxResponseBytes, timeout.Token).ConfigureAwait(false);
            var json = Encoding.UTF8.GetString(body);
            // A timeout, an oversized body, a bad status or malformed JSON all end in the catch
            // with _result set to null. Valid JSON without a "mixes" array gives an empty list,
            // not an error.
            _result = Parse(json);
        }
        catch (Exception e)
        {
            _error = e.Message;
            _result = null;
        }
        finally
        {
            _state = 2;
        }
    }

    public static bool TryTakeResult(out List<CommunityMix>? mixes, out string? error)
    {
        mixes = null;
        error = null;
        // Returns false while idle or in flight. On true, the outcome is handed over and the state
        // goes back to 0, so a second call returns false until another fetch completes.
        if (_state != 2) return false;
        mixes = _result;
        error = _error;
        _state = 0;
        return true;
    }

    internal static List<CommunityMix> Parse(string json)
    {
        var results = new List<CommunityMix>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("mixes", out var mixes) ||
            mixes.ValueKind != JsonValueKind.Array)
            return results;

        foreach (var el in mixes.EnumerateArray())
        {
            // Parsing stops after 20 mixes. Non-object entries are skipped and do not count toward
            // that limit.
            if (results.Count >= MaxMixes) break;
            if (el.ValueKind != JsonValueKind.Object) continue;

            // A missing or blank name becomes "Unnamed mix", and a missing or blank author becomes
            // "anonymous". Numbers that are absent, not numeric, or outside Int32 range become 0.
            var mix = new CommunityMix
            {
                Name = Normalize(GetStr(el, "mix_name"), MaxNameLength, "Unnamed mix"),
                Author = Normalize(GetStr(el, "display_name"), MaxFieldLength, "anonymous"),
                Product = Normalize(GetStr(el, "product"), MaxFieldLength, ""),
                ProfitMargin = GetInt(el, "profit_margin"),
                Addiction = GetDouble(el, "addiction_level"),
                SellPrice = GetInt(el, "sell_price"),
                Upvotes = GetInt(el, "upvotes"),
            };
            AddStrings(el, "ingredients", mix.Ingredients, MaxIngredients);
            AddStrings(el, "effects", mix.Effects, MaxEffects);
            results.Add(mix);
        }
        return results;
    }

    private static void AddStrings(
        JsonElement el,
        string prop,
        List<string> into,
        int maxItems)
    {
        if (!el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return;
        foreach (var item in arr.EnumerateArray())
        {
            // The cap counts only added values. Non-string items and items that normalize to ""
            // are skipped without using up a slot.
            if (into.Count >= maxItems) return;
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = Normalize(item.GetString(), MaxFieldLength, "");
                if (value.Length > 0) into.Add(value);
            }
        }
    }

    /// <summary>
    /// Normalize collapses each run of control or whitespace characters into one space, drops any
    /// leading run, stops once maxLength characters are collected, then trims. Example: "  a\t\n b"
    /// skips the leading spaces, appends 'a', turns '\t' into ' ', skips '\n' and ' ', appends 'b',
    /// and returns "a b". A space at the cap is trimmed, so results can be shorter than maxLength,
    /// and an all-blank result returns the fallback.
    /// </summary>
    private static string Normalize(string? value, int maxLength, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var normalized = new StringBuilder(Math.Min(value.Length, maxLength));
        bool previousSpace = false;
        foreach (var character in value)
        {
            if (normalized.Length >= maxLength) break;
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                if (normalized.Length == 0 || previousSpace) continue;
                normalized.Append(' ');
                previousSpace = true;
                continue;
            }
            normalized.Append(character);
            previousSpace = false;
        }
        var text = normalized.ToString().Trim();
        return text.Length == 0 ? fallback : text;
    }

    private static string? GetStr(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for fractional values such as 12.5 and for values beyond Int32 range, so
    /// both read as 0.
    /// </summary>
    private static int GetInt(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetInt32(out var i) ? i : 0;

    private static double GetDouble(JsonElement el, string p)
        => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetDouble(out var d) ? d : 0;
}
