extern alias bridge;

using System.Net;
using System.Net.Sockets;
using System.Text;
using DraveVan.BridgeContracts;
using DraveVan.PhoneTile;
using DraveVan.PhoneTile.Layouts;
using Xunit;
using B = bridge::DraveVan.BridgeMod;

namespace DraveVan.Tests;

[CollectionDefinition("BackendUrlSetting", DisableParallelization = true)]
public sealed class BackendUrlSettingCollection { }

[Collection("BackendUrlSetting")]
public sealed class BackendTests
{
    [Fact]
    public async Task Community_fetch_goes_to_the_backend_url_setting_with_the_same_path()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? previous = Environment.GetEnvironmentVariable(BackendEndpoints.Variable);
        Environment.SetEnvironmentVariable(BackendEndpoints.Variable, $"http://127.0.0.1:{port}/");
        try
        {
            RecipeService.BeginFetch();
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            string pathAndQuery = context.Request.Url!.PathAndQuery;
            byte[] body = Encoding.UTF8.GetBytes("{\"mixes\":[{\"mix_name\":\"Green Wake\",\"upvotes\":3}]}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();

            List<CommunityMix>? mixes = null;
            string? error = null;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!RecipeService.TryTakeResult(out mixes, out error) && DateTime.UtcNow < deadline)
                await Task.Delay(20);

            Assert.Equal("/api/community/mixes?sort=top&page=0", pathAndQuery);
            Assert.Null(error);
            Assert.Equal("Green Wake", Assert.Single(mixes!).Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable(BackendEndpoints.Variable, previous);
        }
    }

    [Fact]
    public async Task A_backend_that_stalls_after_its_headers_fails_each_client_within_its_timeout()
    {
        var stalled = new TcpListener(IPAddress.Loopback, 0);
        stalled.Start();
        var held = new List<TcpClient>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var connection = await stalled.AcceptTcpClientAsync();
                lock (held) held.Add(connection);
                var stream = connection.GetStream();
                _ = await stream.ReadAsync(new byte[16384]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 64\r\n\r\n{"));
            }
        });
        string url = $"http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/";
        string? previous = Environment.GetEnvironmentVariable(BackendEndpoints.Variable);
        Environment.SetEnvironmentVariable(BackendEndpoints.Variable, url);
        try
        {
            var mix = new LocalMix { Base = "ogkush", Ingredients = { "stalled-body-probe" } };
            mix.Steps.Add(new LocalMixStep { IngredientId = "stalled-body-probe", OutputEffects = { "Energizing" }, EffectsAvailable = true });
            RecipeService.BeginFetch();
            EconomicsService.Enqueue(mix);
            var layouts = new LayoutBackendClient(url).ListCommunityAsync("", "", CancellationToken.None);
            using var bridgeClient = new B.BridgeClient(url, new HttpClientHandler());
            var latest = bridgeClient.GetLatestStateAsync("token", CancellationToken.None);

            var deadline = DateTime.UtcNow.AddSeconds(25);
            string? fetchError = null;
            while (!RecipeService.TryTakeResult(out _, out fetchError) && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            EconomicsResult? price = null;
            while (!EconomicsService.TryGetCached(EconomicsService.CacheKey(mix), out price) && DateTime.UtcNow < deadline)
                await Task.Delay(50);

            Assert.NotNull(fetchError);
            Assert.False(price!.Available);
            Assert.Equal(LayoutSyncOutcome.Retryable, (await layouts.WaitAsync(TimeSpan.FromSeconds(5))).Outcome);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => latest.WaitAsync(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(BackendEndpoints.Variable, previous);
            stalled.Stop();
            lock (held) held.ForEach(connection => connection.Dispose());
        }
    }
}
