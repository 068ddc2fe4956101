using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraveVan.BridgeContracts;
using DraveVan.BridgeContracts.Pairing;

namespace DraveVan.BridgeMod;

internal sealed class PairingStartRequest
{
    [JsonPropertyName("saveFingerprint")] public BridgeSaveFingerprint SaveFingerprint { get; set; } = new();
    [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = BridgeConstants.ModVersion;
    [JsonPropertyName("gameVersion")] public string GameVersion { get; set; } = "";
}

internal sealed class PairingStartResponse
{
    [JsonPropertyName("pairingId")] public string PairingId { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>
/// The bridge backend's HTTP surface. The bridge token goes in an Authorization: Bearer header;
/// a non-2xx answer throws BridgeClientException, a body that is oversized, unparseable or breaks
/// the contract throws BridgePayloadException; network failures and timeouts surface as-is.
/// </summary>
internal sealed class BridgeClient : IDisposable
{
    private const int MaxResponseBytes = 256 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly HttpClient _http;

    public BridgeClient(string baseUrl, MelonBridgeLogger logger)
        : this(baseUrl, new HttpClientHandler())
    {
    }

    internal BridgeClient(string baseUrl, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<PairingStartResponse> StartPairingAsync(PairingStartRequest request, CancellationToken ct)
    {
        var response = await SendAsync<PairingStartResponse>(HttpMethod.Post, "api/bridge/pairing", null, request, ct)
            .ConfigureAwait(false);
        if (response is null
            || string.IsNullOrWhiteSpace(response.PairingId)
            || PairingLink.TryCreate(response.Code, long.MaxValue, 0) is null)
        {
            throw new BridgePayloadException("Pairing start response was invalid.");
        }
        return response;
    }

    public async Task<PairingStatusResponse> GetPairingStatusAsync(string pairingId, CancellationToken ct)
        => await SendAsync<PairingStatusResponse>(
                HttpMethod.Get, "api/bridge/pairing/" + Uri.EscapeDataString(pairingId), null, null, ct)
            .ConfigureAwait(false)
            ?? throw new BridgePayloadException("Pairing status response was empty.");

    public async Task<BridgeExchangeResponse> ExchangeAsync(string token, BridgeExchangeRequest request, CancellationToken ct)
        => await SendAsync<BridgeExchangeResponse>(HttpMethod.Post, "api/bridge/exchange", token, request, ct)
            .ConfigureAwait(false)
            ?? throw new BridgePayloadException("Exchange response was empty.");

    public async Task<BridgeIngestAcknowledgement> IngestAsync(string token, BridgeEnvelope envelope, CancellationToken ct)
        => await SendAsync<BridgeIngestAcknowledgement>(HttpMethod.Post, "api/bridge/envelopes", token, envelope, ct)
            .ConfigureAwait(false)
            ?? throw new BridgePayloadException("Ingest acknowledgement was empty.");

    public async Task<LatestStateResponse> GetLatestStateAsync(string token, CancellationToken ct)
        => await SendAsync<LatestStateResponse>(HttpMethod.Get, "api/bridge/latest", token, null, ct)
            .ConfigureAwait(false)
            ?? new LatestStateResponse();

    /// <summary>Null when nothing is published (404 or an empty answer).</summary>
    public async Task<BridgePhoneRecipeSnapshot?> GetPhoneRecipesAsync(string token, CancellationToken ct)
    {
        try
        {
            return await SendAsync<BridgePhoneRecipeSnapshot>(HttpMethod.Get, "api/bridge/phone-recipes", token, null, ct)
                .ConfigureAwait(false);
        }
        catch (BridgeClientException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<PendingMixPostResponse> PostPendingMixAsync(string token, BridgePendingMix mix, CancellationToken ct)
        => await SendAsync<PendingMixPostResponse>(HttpMethod.Post, "api/bridge/pending-mixes", token, mix, ct)
            .ConfigureAwait(false)
            ?? throw new BridgePayloadException("Pending mix response was empty.");

    public Task UnlinkAsync(string token, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, "api/bridge/unlink", token, null, ct);

    public void Dispose() => _http.Dispose();

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
        where T : class
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");
        }

        // The client's timeout stops at the headers, so the body read gets its own.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_http.Timeout);
        ct = timeout.Token;
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await ToClientExceptionAsync(response, ct).ConfigureAwait(false);
        }

        byte[] bytes;
        try
        {
            bytes = await ReadBoundedAsync(response, ct).ConfigureAwait(false);
        }
        catch (InvalidDataException ex)
        {
            throw new BridgePayloadException(ex.Message);
        }
        if (typeof(T) == typeof(object) || bytes.Length == 0)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new BridgePayloadException($"Bridge backend answered {path} with an unreadable body: {ex.Message}");
        }
    }

    private static async Task<BridgeClientException> ToClientExceptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        BridgeStructuredError? error = null;
        try
        {
            var bytes = await ReadBoundedAsync(response, ct).ConfigureAwait(false);
            if (bytes.Length > 0)
            {
                error = JsonSerializer.Deserialize<BridgeExchangeError>(bytes, JsonOptions)?.Error;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
        }

        var retryAfter = response.Headers.RetryAfter switch
        {
            { Delta: { } delta } => delta,
            { Date: { } date } => date - DateTimeOffset.UtcNow,
            _ => error?.RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null,
        };
        return new BridgeClientException(response.StatusCode, error?.Code, retryAfter);
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength is > MaxResponseBytes)
        {
            throw new InvalidDataException("Bridge backend response exceeded the local byte limit.");
        }

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (destination.Length + read > MaxResponseBytes)
            {
                throw new InvalidDataException("Bridge backend response exceeded the local byte limit.");
            }
            destination.Write(buffer, 0, read);
        }
        return destination.ToArray();
    }
}
