using System.Net;
using System.Net.Sockets;
using System.Text;
using DraveVan.BridgeContracts;
using DraveVan.PhoneTile;
using Xunit;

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
}
