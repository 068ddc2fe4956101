/*
 * Fetches sell-price and cost figures for a mix from a backend service, keeps one cached result
 * per mix key, and hands finished results back through a queue. Enqueue reuses a cached result,
 * records an immediate unavailable result for mixes without usable final effects, or queues a
 * request. PumpLocked starts fetches until the queue's concurrency limit is reached. Each
 * FetchAsync stores its result, frees its slot and pumps again. Callers poll TryTakeResult for new
 * results and TryGetCached for the latest stored one. Gate guards all of the shared state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using System.Text.Json;


namespace DraveVan.PhoneTile;

public sealed class EconomicsResult
{
    public string Key = "";
    public bool Available;
    public string Error = "Price unavailable";
    public double SellPrice;
    public double IngredientCost;
    public double BaseCostPerUnit;
    public double ProductionCost;
    public double Profit;
    public double ProfitMargin;
}

/// <summary>
/// Valid is false when the mix has no steps or its last step has no effects available; such
/// requests are never sent.
/// </summary>
internal sealed class ObservedEconomicsRequest
{
    public bool Valid;
    public string Key = "";
    public string Base = "";
    public List<string> Ingredients = new();
    public List<string> Effects = new();
}

internal static class EconomicsService
{
    private const string Url = "https://calculator-backend.example/api/calculator/mix-observed";
    private const int MaxResponseBytes = 64 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();
    private static readonly EconomicsRequestQueue<ObservedEconomicsRequest> Queue = new();
    internal static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(45);
    private static readonly Dictionary<string, CacheEntry> Cache = new();
    private static readonly Queue<EconomicsResult> Completed = new();

    public static string CacheKey(LocalMix mix)
    {
        return RecipeProjectionIdentity.EconomicsCacheKey(mix);
    }

    public static bool TryGetCached(string key, out EconomicsResult result)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out CacheEntry entry))
            {
                result = entry.Result;
                return true;
            }
        }
        result = null!;
        return false;
    }

    public static void Enqueue(LocalMix mix)
    {
        ObservedEconomicsRequest request = BuildRequest(mix);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            // A cached entry blocks a new request unless it is an unavailable result whose retry
            // time has passed. Available results, and failures stored without a retry time, stay
            // cached permanently.
            if (Cache.TryGetValue(request.Key, out CacheEntry entry) &&
                !ShouldRefetch(entry.Result.Available, entry.RetryAfter, now)) return;
            // An invalid mix is cached with no retry time, so later Enqueue calls for the same key
            // return early.
            if (!request.Valid)
            {
                EconomicsResult result = Unavailable(request.Key);
                Cache[request.Key] = new CacheEntry(result, null);
                Completed.Enqueue(result);
                return;
            }
            // Queue.Enqueue rejects a key that is already pending or in flight, so a duplicate
            // request neither queues nor pumps.
            if (Queue.Enqueue(request.Key, request)) PumpLocked();
        }
    }

    /// <summary>
    /// Example: an unavailable result stored at time t gets RetryAfter t+45s. An Enqueue at t+30s
    /// returns early, and one at t+45s or later fetches again.
    /// </summary>
    internal static bool ShouldRefetch(bool available, DateTimeOffset? retryAfter,
        DateTimeOffset now) => !available && retryAfter.HasValue && now >= retryAfter.Value;

    /// <summary>
    /// Server errors (5xx) are retried after the cooldown; other non-success codes are cached with
    /// no retry.
    /// </summary>
    internal static bool IsTransientHttpFailure(int statusCode) => statusCode >= 500;

    public static bool TryTakeResult(out EconomicsResult result)
    {
        lock (Gate)
        {
            if (Completed.Count == 0) { result = null!; return false; }
            result = Completed.Dequeue();
            return true;
        }
    }

    private static ObservedEconomicsRequest BuildRequest(LocalMix mix)
    {
        // Only the last step's output effects are sent, in canonical form. The ingredients are
        // copied, so later changes to the mix do not alter a queued request.
        bool valid = mix.Steps.Count > 0 && mix.Steps[^1].EffectsAvailable;
        List<string> effects = new();
        if (valid)
            foreach (string effect in mix.Steps[^1].OutputEffects)
                effects.Add(ObservedEffects.CanonicalizeEffectForRequest(effect));
        return new ObservedEconomicsRequest
        {
            Key = CacheKey(mix), Valid = valid, Base = mix.Base,
            Ingredients = new List<string>(mix.Ingredients), Effects = effects
        };
    }

    private static void PumpLocked()
    {
        while (Queue.TryStart(out ObservedEconomicsRequest request)) _ = FetchAsync(request);
    }

    private static async Task FetchAsync(ObservedEconomicsRequest request)
    {
        EconomicsResult result;
        bool retryable;
        try
        {
            string requestBody = JsonSerializer.Serialize(new
            {
                productBase = request.Base,
                ingredients = request.Ingredients,
                effects = request.Effects
            });
            using HttpRequestMessage httpRequest = new(HttpMethod.Post, DraveVan.BridgeContracts.BackendEndpoints.Resolve(Url))
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
            };
            // The client's timeout stops at the headers, so the body read gets its own.
            using CancellationTokenSource timeout = new(Http.Timeout);
            using System.Net.Http.HttpResponseMessage response = await Http
                .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // The read is given the 64 KiB limit and the same timeout token that was used for the
            // headers.
            byte[] responseBody = await BoundedHttpResponse.ReadBytesAsync(
                response, MaxResponseBytes, timeout.Token).ConfigureAwait(false);
            string body = Encoding.UTF8.GetString(responseBody);
            result = response.IsSuccessStatusCode ? ParseResult(request.Key, body) : Unavailable(request.Key);
            // A success status whose body does not parse into a complete result is treated as
            // retryable.
            retryable = response.IsSuccessStatusCode
                ? !result.Available
                : IsTransientHttpFailure((int)response.StatusCode);
        }
        catch
        {
            // Any exception, including a timeout or a network error, produces a retryable
            // unavailable result.
            result = Unavailable(request.Key);
            retryable = true;
        }
        lock (Gate)
        {
            // A null retry time marks the entry as final, because ShouldRefetch never returns true
            // without one.
            DateTimeOffset? retryAfter = result.Available || !retryable
                ? null : DateTimeOffset.UtcNow + RetryCooldown;
            Cache[request.Key] = new CacheEntry(result, retryAfter);
            Completed.Enqueue(result);
            // The slot and key are released before pumping, so the next queued request can start
            // while Gate is still held.
            Queue.Complete(request.Key);
            PumpLocked();
        }
    }

    private static EconomicsResult ParseResult(string key, string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // If the "result" property is missing or is not an object, the whole response counts
            // as unavailable.
            if (!document.RootElement.TryGetProperty("result", out JsonElement result) ||
                result.ValueKind != JsonValueKind.Object) return Unavailable(key);
            EconomicsResult parsed = new()
            {
                Key = key,
                Available = true,
                SellPrice = GetNumber(result, "sellPrice"),
                IngredientCost = GetNumber(result, "ingredientCost"),
                BaseCostPerUnit = GetNumber(result, "baseCostPerUnit"),
                ProductionCost = GetNumber(result, "productionCost"),
                Profit = GetNumber(result, "profit"),
                ProfitMargin = GetNumber(result, "profitMargin")
            };
            // GetNumber returns NaN for a missing or non-numeric field, so any absent figure makes
            // the whole result unavailable and therefore retryable.
            return double.IsFinite(parsed.SellPrice) && double.IsFinite(parsed.IngredientCost) &&
                   double.IsFinite(parsed.BaseCostPerUnit) && double.IsFinite(parsed.ProductionCost) &&
                   double.IsFinite(parsed.Profit) && double.IsFinite(parsed.ProfitMargin)
                ? parsed : Unavailable(key);
        }
        catch { return Unavailable(key); }
    }

    private static double GetNumber(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number)
            ? number : double.NaN;

    private static EconomicsResult Unavailable(string key) =>
        new() { Key = key };

    private readonly record struct CacheEntry(EconomicsResult Result, DateTimeOffset? RetryAfter);
}
