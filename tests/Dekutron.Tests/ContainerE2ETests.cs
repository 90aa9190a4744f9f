/*
 * Posts commands to the program's /e2e endpoint over its test HTTP client and checks both the
 * reply and the effect on the window's tabs and navigation. E2EApp starts the program with the
 * endpoint's API key configured. PostAsync sends a JSON body with that key in the X-E2E-Api-Key
 * header and the window id in the query, and CorrelationIdAsync reads back the id the reply
 * echoes. A window page and a content view for the window are rendered before any post is made.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;

namespace Dekutron.Tests;

/// <summary>The E2E endpoint: commands run by the window's content view, answered by correlation id.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerE2ETests
{
    /// <summary>
    /// This key is the one E2EApp configures and PostAsync sends by default.
    /// </summary>
    private const string Key = "e2e-test-key";

    [Fact]
    public async Task E2ECommandsOpenABrainActivateAThoughtRunBrainBoxAndCloseTheTab()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync(() => new E2EApp());
        using var started = app;
        var brainId = DeepLinkTests.NewBrain(app, "Tested brain");
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        await using var content = AppCircuit.BrainsView(app, windowId, out var container);
        var client = app.CreateClient();

        // A wrong key is answered with 401 Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(client, "open-brain", new { brainId, correlationId = "c0" }, windowId, "wrong key")).StatusCode);

        var opened = await PostAsync(client, "open-brain", new { brainId, correlationId = "c1" }, windowId);
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        Assert.Equal("c1", await CorrelationIdAsync(opened));
        // By the time the reply arrives the command has completed, so the active tab already shows
        // the brain.
        Assert.Equal(brainId, tabs.GetActiveTab()?.BrainId);
        // The brain tab's id is kept for close-tab, because later commands change the active tab's
        // route.
        var brainTab = tabs.GetActiveTab()!.Id;

        var thoughtId = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(client, "activate-thought", new { brainId, thoughtId, correlationId = "c2" }, windowId)).StatusCode);
        // Activation navigates the container's NavigationManager to the brain and thought route.
        Assert.EndsWith($"/brain/{brainId}/{thoughtId}", container.Services.GetRequiredService<NavigationManager>().Uri);

        Assert.Equal(HttpStatusCode.OK, (await PostAsync(client, "execute-brainbox", new { correlationId = "c3" }, windowId)).StatusCode);
        // BrainBox opens as the active tab's custom route.
        Assert.Equal(BrainBoxCommand.Route, tabs.GetActiveTab()?.CustomRoute);

        Assert.Equal(HttpStatusCode.OK, (await PostAsync(client, "close-tab", new { tabId = brainTab, correlationId = "c4" }, windowId)).StatusCode);
        Assert.DoesNotContain(tabs.Tabs, t => t.Id == brainTab);
    }

    [Fact]
    public async Task EachCallerIsAnsweredByItsOwnCorrelationIdAndABadIdIsReportedAsAnError()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync(() => new E2EApp());
        using var started = app;
        var brainId = DeepLinkTests.NewBrain(app, "Tested brain");
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        await using var content = AppCircuit.BrainsView(app, windowId, out _);
        var client = app.CreateClient();

        // Both posts start before either is awaited, so the two commands are in flight together
        // and each reply must carry its own id.
        var bad = PostAsync(client, "open-brain", new { brainId = "not-a-guid", correlationId = "bad" }, windowId);
        var good = PostAsync(client, "open-brain", new { brainId, correlationId = "good" }, windowId);

        var badReply = await bad;
        // A brain id that is not a GUID fails with 500, and the JSON body holds the correlation id
        // and a non-empty error.
        Assert.Equal(HttpStatusCode.InternalServerError, badReply.StatusCode);
        using var error = JsonDocument.Parse(await badReply.Content.ReadAsStringAsync());
        Assert.Equal("bad", error.RootElement.GetProperty("correlationId").GetString());
        Assert.False(string.IsNullOrEmpty(error.RootElement.GetProperty("error").GetString()));
        var goodReply = await good;
        Assert.Equal(HttpStatusCode.OK, goodReply.StatusCode);
        Assert.Equal("good", await CorrelationIdAsync(goodReply));
    }

    /// <summary>
    /// Builds a POST to /e2e/{command} with the body as UTF-8 JSON. The key defaults to the
    /// configured one, so only the unauthorized check passes a different key.
    /// </summary>
    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string command, object body, int windowId, string key = Key)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/e2e/{command}?windowId={windowId}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("X-E2E-Api-Key", key);
        return client.SendAsync(request);
    }

    private static async Task<string?> CorrelationIdAsync(HttpResponseMessage reply)
    {
        using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("correlationId").GetString();
    }

    /// <summary>The program with the E2E endpoint's key configured.</summary>
    private sealed class E2EApp() : DekutronApp(null)
    {
        /// <summary>
        /// The base configuration runs first, then the key is added under the E2E:ApiKey setting.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.UseSetting("E2E:ApiKey", Key);
        }
    }
}
