/*
 * Maps a failed bridge call to a retry action and a delay. Network errors, cancellation and
 * payload errors retry with exponential backoff. Client errors are classified by HTTP status and
 * error code, and a server-supplied delay replaces the backoff. Every delay is clamped to between
 * two seconds and two minutes.
 */
using System.Net;
using System.Net.Http;

namespace DraveVan.BridgeMod;

// Client-side retry/backoff decisions: exponential backoff with jitter,
// clamped; a server-provided retry delay replaces the computed backoff.
internal sealed record BridgeRetryDecision(BridgeRetryAction Action, TimeSpan? Delay = null);

internal sealed class BridgeRetryPolicy
{
    public static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(2);

    private readonly Func<double> _nextJitter;

    /// <summary>
    /// The jitter source can be injected for deterministic results; by default it uses
    /// Random.Shared.
    /// </summary>
    public BridgeRetryPolicy(Func<double>? nextJitter = null)
    {
        _nextJitter = nextJitter ?? (() => Random.Shared.NextDouble());
    }

    /// <summary>
    /// Any exception type not listed here stops retrying.
    /// </summary>
    public BridgeRetryDecision Decide(Exception exception, int attempt, DateTimeOffset now)
        => exception switch
        {
            HttpRequestException or TaskCanceledException
                => Retry(attempt, null),
            BridgePayloadException
                => Retry(attempt, null),
            BridgeClientException c => Classify(c, attempt),
            _ => new(BridgeRetryAction.Stop),
        };

    /// <summary>
    /// 401 and scope-mismatch 403 trigger Repair. Any other 403 continues, and 404 switches to
    /// StickyLegacy. 409 resynchronizes and 429 retries, both honouring RetryAfter. Other transient
    /// errors retry, and everything else stops.
    /// </summary>
    private BridgeRetryDecision Classify(BridgeClientException c, int attempt)
        => c.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new(BridgeRetryAction.Repair),
            HttpStatusCode.Forbidden when c.Code is "SAVE_SCOPE_MISMATCH" or "PAIRING_SCOPE_MISMATCH"
                => new(BridgeRetryAction.Repair),
            HttpStatusCode.Forbidden => new(BridgeRetryAction.Continue),
            HttpStatusCode.NotFound => new(BridgeRetryAction.StickyLegacy),
            HttpStatusCode.Conflict => Retry(attempt, c.RetryAfter, BridgeRetryAction.Resynchronize),
            HttpStatusCode.TooManyRequests => Retry(attempt, c.RetryAfter, BridgeRetryAction.Retry),
            _ when c.IsTransient => Retry(attempt, c.RetryAfter, BridgeRetryAction.Retry),
            _ => new(BridgeRetryAction.Stop),
        };

    private BridgeRetryDecision Retry(int attempt, TimeSpan? serverDelay, BridgeRetryAction action = BridgeRetryAction.Retry)
    {
        // A server-provided delay replaces the computed backoff.
        if (serverDelay is { } delay) return new(action, Clamp(delay));

        // Attempt 3 with jitter 0.5 gives 2 × 8 × 0.75 = 12 seconds. Attempt 6 gives 128 seconds ×
        // 0.5–1, which is capped at 120 seconds. Clamping the exponent at 16 keeps Math.Pow
        // bounded.
        var exponent = Math.Clamp(attempt, 0, 16);
        var baseSeconds = MinDelay.TotalSeconds * Math.Pow(2, exponent);
        // The factor lies between 0.5 and 1, and jitter values outside 0–1 are clamped first.
        var jitterFactor = 0.5 + (Math.Clamp(_nextJitter(), 0, 1) / 2);
        return new(action, Clamp(TimeSpan.FromSeconds(baseSeconds * jitterFactor)));
    }

    /// <summary>
    /// Server delays are clamped too: a RetryAfter of 1 second becomes 2 seconds, and 10 minutes
    /// becomes 2 minutes.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan delay)
        => delay < MinDelay ? MinDelay : delay > MaxDelay ? MaxDelay : delay;
}
