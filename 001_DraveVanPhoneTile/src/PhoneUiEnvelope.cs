using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveVan.PhoneTile;

/// <summary>
/// The JSON reply the phone page reads: {"ok":true,"revision":n,"data":…} or
/// {"ok":false,"revision":n,"error":{"code","message","retryable"}}.
/// </summary>
internal static class PhoneUiEnvelope
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    internal static string Success(long revision, object payload)
        => JsonSerializer.Serialize(new SuccessEnvelope(true, revision, payload), Options);

    internal static string Failure(long revision, PhoneUiError error)
        => JsonSerializer.Serialize(new FailureEnvelope(false, revision, error), Options);

    // Data is typed object so the payload is written with its runtime type.
    private sealed record SuccessEnvelope(bool Ok, long Revision, object Data);

    private sealed record FailureEnvelope(bool Ok, long Revision, PhoneUiError Error);
}
