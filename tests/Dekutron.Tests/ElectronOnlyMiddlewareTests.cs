using System.Net;
using Dekutron.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;

namespace Dekutron.Tests;

public class ElectronOnlyMiddlewareTests
{
    private static async Task<HttpResponseMessage> SendAsync(string path, string? userAgent = null, bool upgrade = false)
    {
        using var host = await new HostBuilder()
            .ConfigureWebHost(web => web.UseTestServer().Configure(app =>
            {
                app.UseMiddleware<ElectronOnlyMiddleware>();
                app.Run(context => context.Response.WriteAsync("passed"));
            }))
            .StartAsync();
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (userAgent != null) request.Headers.UserAgent.ParseAdd(userAgent);
        if (upgrade) request.Headers.Add("Upgrade", "websocket");
        return await host.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task BrowserRequestIsRefusedWithHint()
    {
        var response = await SendAsync("/brains", "Mozilla/5.0 Chrome/120");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("make requests to /api", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("/api/app/brain", "Mozilla/5.0 Chrome/120", false)]
    [InlineData("/_blazor", "Mozilla/5.0 Chrome/120", true)]
    [InlineData("/window", "Mozilla/5.0 Electron/39", false)]
    public async Task ApiWebSocketAndElectronPassThrough(string path, string userAgent, bool upgrade)
    {
        var response = await SendAsync(path, userAgent, upgrade);
        Assert.Equal("passed", await response.Content.ReadAsStringAsync());
    }
}
