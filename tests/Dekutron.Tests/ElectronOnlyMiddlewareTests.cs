/*
 * Runs ElectronOnlyMiddleware on its own in a test server whose only terminal handler writes
 * "passed". A body of "passed" means the request got through, and a 403 means the middleware
 * stopped it. The cases expect ordinary browser page requests and cross-site or page-less
 * websocket upgrades to be refused with a hint toward /api. Calls under /api, same-host websocket
 * upgrades and requests whose user agent names Electron should pass.
 */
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
    /// <summary>
    /// Each call builds, starts and disposes its own host. Each optional header is added only when
    /// it is given, so a null user agent or origin sends no header of that name.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(string path, string? userAgent = null, bool upgrade = false, string? origin = null)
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
        if (origin != null) request.Headers.Add("Origin", origin);
        return await host.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task BrowserRequestIsRefusedWithHint()
    {
        var response = await SendAsync("/brains", "Mozilla/5.0 Chrome/120");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("make requests to /api", await response.Content.ReadAsStringAsync());

        // A websocket from another site's page, or from a client that names no page, is refused too.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync("/_blazor", "Mozilla/5.0 Chrome/120", true, "http://example.com")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync("/_blazor", "Mozilla/5.0 Chrome/120", true)).StatusCode);
    }

    [Theory]
    [InlineData("/api/app/brain", "Mozilla/5.0 Chrome/120", false, null)]
    [InlineData("/_blazor", "Mozilla/5.0 Chrome/120", true, "http://localhost")]
    [InlineData("/window", "Mozilla/5.0 Electron/39", false, null)]
    public async Task ApiWebSocketAndElectronPassThrough(string path, string userAgent, bool upgrade, string? origin)
    {
        // Only the body is checked, because the terminal handler's text can appear only if the
        // middleware passed the request on.
        var response = await SendAsync(path, userAgent, upgrade, origin);
        Assert.Equal("passed", await response.Content.ReadAsStringAsync());
    }
}
