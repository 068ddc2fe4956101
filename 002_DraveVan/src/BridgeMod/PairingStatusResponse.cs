/*
 * JSON shapes for pairing status, pairing scope, latest sequence, pending mix post results and
 * bridge command files, bound to lower camel property names. PairingScopeResponse turns the
 * server's scope into a PairingScope and refuses one that fails validation.
 */
using System.Text.Json.Serialization;
using DraveVan.BridgeContracts;
namespace DraveVan.BridgeMod;

internal sealed class PairingStatusResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("bridgeToken")]
    public string? BridgeToken { get; set; }

    [JsonPropertyName("scope")]
    public PairingScopeResponse? Scope { get; set; }

    /// <summary>
    /// Excluded from JSON in both directions, so only code ever sets it.
    /// </summary>
    [JsonIgnore]
    public PairingScope VerifiedScope { get; set; }
}

internal sealed class PairingScopeResponse
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("profileId")]
    public string ProfileId { get; set; } = "";

    [JsonPropertyName("saveFingerprint")]
    public BridgeSaveFingerprint? SaveFingerprint { get; set; }

    /// <summary>
    /// A missing save fingerprint becomes a new default fingerprint, which must then pass IsValid
    /// with the rest of the scope. An invalid scope throws InvalidOperationException instead of
    /// being returned.
    /// </summary>
    public PairingScope ToPairingScope(string pairingId)
    {
        var scope = new PairingScope
        {
            PairingId = pairingId,
            DeviceId = DeviceId,
            ProfileId = ProfileId,
            SaveFingerprint = SaveFingerprint ?? new(),
        };
        if (!scope.IsValid())
        {
            throw new InvalidOperationException(
                "Claimed pairing response contained an invalid verified scope.");
        }

        return scope;
    }
}

internal sealed class LatestStateResponse
{
    [JsonPropertyName("sequence")]
    public long? Sequence { get; set; }
}

internal sealed class PendingMixPostResponse
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; set; }

    [JsonPropertyName("deduped")]
    public bool Deduped { get; set; }

    [JsonPropertyName("mixId")]
    public string? MixId { get; set; }
}

/// <summary>
/// Every property is nullable, so a missing field deserializes to null and the command reader's
/// value checks can reject it.
/// </summary>
internal sealed class BridgeCommand
{
    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("version")]
    public int? Version { get; set; }

    [JsonPropertyName("saveFingerprint")]
    public string? SaveFingerprint { get; set; }

    [JsonPropertyName("requestId")]
    public string? RequestId { get; set; }

    [JsonPropertyName("requestedAt")]
    public string? RequestedAt { get; set; }

    [JsonPropertyName("mix")]
    public BridgePendingMix? Mix { get; set; }
}
