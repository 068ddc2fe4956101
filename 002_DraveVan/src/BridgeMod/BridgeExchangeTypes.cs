using System.Net;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

internal enum BridgeDownlinkApplyOutcome
{
    Applied,
    Unchanged,
    Cleared,
    NotPublished,
    NotConsented,
    EntitlementUnavailable,
    TemporarilyUnavailable,
    Unsupported,
    Malformed,
    PersistenceFailed,
}

/// <summary>
/// Continue and Stop leave the exchange state unchanged; the runner decides what they mean.
/// </summary>
internal enum BridgeRetryAction
{
    Retry,
    Resynchronize,
    StickyLegacy,
    Repair,
    Continue,
    Stop,
}

/// <summary>
/// Negotiating is the zero value, so a fresh exchange state may attempt an exchange.
/// </summary>
internal enum BridgeExchangeMode
{
    Negotiating = 0,
    Exchange,
    Legacy,
    Repair,
}

/// <summary>
/// A non-2xx answer from the bridge backend; Code and RetryAfter come from the error body or the
/// Retry-After header.
/// </summary>
internal sealed class BridgeClientException : Exception
{
    public BridgeClientException(
        HttpStatusCode statusCode,
        string? code = null,
        TimeSpan? retryAfter = null,
        string? message = null)
        : base(message ?? $"Bridge backend answered {(int)statusCode}{(code is null ? "" : " " + code)}.")
    {
        StatusCode = statusCode;
        Code = code;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }
    public string? Code { get; }
    public TimeSpan? RetryAfter { get; }
    public bool IsTransient => (int)StatusCode >= 500 || StatusCode == HttpStatusCode.RequestTimeout;
}

/// <summary>
/// An oversized, unparseable or contract-violating response body.
/// </summary>
internal sealed class BridgePayloadException : Exception
{
    public BridgePayloadException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The challenge the bridge publishes in bridge-status.json; the tile accepts version 1, protocol 1
/// and a non-blank challenge of at most 128 characters.
/// </summary>
internal sealed record TileChallengeStatus(int Version, string Challenge, int ProtocolVersion);

/// <summary>
/// The verified scope of a claimed pairing: which device and profile it belongs to and which save.
/// </summary>
internal sealed class PairingScope
{
    private const int MaxIdLength = 128;

    public string PairingId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public BridgeSaveFingerprint SaveFingerprint { get; set; } = new();

    public bool IsValid()
        => IsBounded(PairingId, MaxIdLength)
            && IsBounded(DeviceId, MaxIdLength)
            && IsBounded(ProfileId, MaxIdLength)
            && SaveFingerprint is not null
            && SaveGenerationIdentity.IsV2Fingerprint(SaveFingerprint.Fingerprint)
            && RuntimeActiveSaveReader.ExtractSaveSlot(SaveFingerprint.SlotId) is not null;

    /// <summary>
    /// Non-blank and at most maxLength characters; null is never bounded.
    /// </summary>
    public static bool IsBounded(string? value, int maxLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength;
}

/// <summary>
/// What the bridge keeps between runs. Both revisions name content already saved in the caches.
/// </summary>
internal sealed class BridgeLocalSettings
{
    public string? ProtectedBridgeToken { get; set; }
    public PairingScope? VerifiedScope { get; set; }
    public long LastSequence { get; set; }
    public string? PhoneRecipesRevision { get; set; }
    public string? AdvisorDispatchesRevision { get; set; }
}

internal enum AdvisorDispatchCacheState
{
    Missing,
    Fresh,
    Expired,
    Malformed,
    Unavailable,
}
