/*
 * Drives the Local API under /api end to end through the test host. It covers the Swagger document
 * and its dark CSS, the Authorization header forms the App Control endpoints admit, and a key read
 * off the settings dialog that then opens a brain, navigates within it and moves the tab to
 * another brain. The key theory runs on the shared app and mints a new key for each case. The
 * settings test starts its own app, with a window circuit and a pool-view content circuit. Its API
 * calls act on the window's active tab, so they must run in the order shown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Bunit;
using Deku.Services.Platform;
using Dekutron.Components;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using VulcanShared.Model;

namespace Dekutron.Tests;

/// <summary>The Local API under /api: Swagger, the key from the settings view, and the App Control endpoints.</summary>
[Collection(nameof(DekutronApp))]
public class LocalApiTests(SharedDekutronApp shared)
{
    [Fact]
    public async Task SwaggerDescribesTheAppControlEndpointsWithThePortFilledInAndServesTheDarkCss()
    {
        var client = shared.CreateClient(new() { BaseAddress = new Uri("http://localhost:5123") });

        using var doc = JsonDocument.Parse(await client.GetStringAsync("/api/v1/docs.json"));
        Assert.Contains("http://localhost:5123/api/", doc.RootElement.GetProperty("info").GetProperty("description").GetString());
        // The App Control path /api/app/activeBrain must be listed under paths, and an OrionApiKey
        // scheme under components.securitySchemes.
        Assert.True(doc.RootElement.GetProperty("paths").TryGetProperty("/api/app/activeBrain", out _));
        Assert.True(doc.RootElement.GetProperty("components").GetProperty("securitySchemes").TryGetProperty("OrionApiKey", out _));

        // The dark stylesheet is served from the swagger-ui folder with status 200, media type
        // text/css and a non-empty body.
        var css = await client.GetAsync("/api/swagger-ui/SwaggerDark.css");
        Assert.Equal(HttpStatusCode.OK, css.StatusCode);
        Assert.Equal("text/css", css.Content.Headers.ContentType?.MediaType);
        Assert.NotEmpty(await css.Content.ReadAsStringAsync());
    }

    /// <summary>The middleware and the [Authorize] scheme take the key in the same forms.</summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("Bearer wrong-key", false)]
    [InlineData("Bearer {key}", true)]
    [InlineData("{key}", true)]
    public async Task AppControlNeedsAKnownKeyAsBearerOrBare(string? header, bool admitted)
    {
        // A new Guid as the user makes GetOrCreateLocalApiKey issue a key that belongs to this
        // case alone. "{key}" in the data is replaced with it, so "Bearer {key}" and the bare
        // "{key}" send a real key, while "Bearer wrong-key" sends one no user owns.
        var key = shared.Services.GetRequiredService<CoreSettings>().GetOrCreateLocalApiKey(Guid.NewGuid());
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/app/activeBrain");
        // The null case sends no Authorization header at all. TryAddWithoutValidation lets the
        // bare key through even though it has no scheme.
        if (header != null)
            request.Headers.TryAddWithoutValidation("Authorization", header.Replace("{key}", key));

        var status = (await shared.CreateClient().SendAsync(request)).StatusCode;

        // Only 401 counts as a refusal. An admitted request is not required to return 200 here,
        // just anything other than Unauthorized.
        Assert.Equal(admitted, status != HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task TheSettingsViewShowsTheKeyThatOpensABrainInTheWindowAndNavigatesToAThoughtOfItOrOfAnotherBrain()
    {
        // A fresh app rather than the shared one, because this test opens brains, changes the
        // window's tabs and persists the window layout.
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        var brainId = DeepLinkTests.NewBrain(app, "Api brain");
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        // The window's tab manager is kept so that, after each API call, the test can check which
        // brain the active tab holds.
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        await using var content = new AppCircuit(app, $"/brains?poolView=true&windowId={windowId}");
        // Initializing the circuit as a pool view of this window before rendering ties the content
        // view and its container to the window's tabs.
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        var page = content.Render<App>();
        var container = page.FindComponent<DekutronContainer>();

        await page.InvokeAsync(() => container.Instance.ExecuteNativeMenuCommand("MainMenu.Settings"));
        var shown = page.WaitForElement(".alert-dialog").TextContent;
        // The dialog text carries the key after "User > Local API Key: " as exactly 48 lowercase
        // hex characters. If it does not match, the group is empty and the next assertion fails.
        var key = System.Text.RegularExpressions.Regex.Match(shown, @"User > Local API Key: ([0-9a-f]{48})").Groups[1].Value;
        // The key read off the screen must map back, through FindUserForLocalApiKey, to the user
        // signed in on the content circuit.
        Assert.Equal(content.Service<VulcanClientInfo>().UserId, app.Services.GetRequiredService<CoreSettings>().FindUserForLocalApiKey(key));

        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // Opening the brain through the API must make it the active tab's brain in this window.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/app/brains/{brainId}/open", null)).StatusCode);
        Assert.Equal(brainId, tabs.GetActiveTab()?.BrainId);
        // The view now stands for the brain's tab, as the loading page hands a view its tab.
        content.Service<TabState>().SetProxyTabState(tabs.GetActiveTab()!.TabState);
        using (var active = JsonDocument.Parse(await client.GetStringAsync("/api/app/activeBrain")))
            Assert.Equal(brainId, active.RootElement.GetProperty("brainId").GetGuid());

        var thoughtId = Guid.NewGuid();
        // Navigating to a thought of the same brain changes the content circuit's URI to end in
        // /brain/{brainId}/{thoughtId}.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/app/brains/{brainId}/thoughts/{thoughtId}/navigate", null)).StatusCode);
        Assert.EndsWith($"/brain/{brainId}/{thoughtId}", container.Services.GetRequiredService<NavigationManager>().Uri);

        // Moved in place to a thought of another brain, the tab takes that brain, and the layout saved at Quit keeps it.
        var other = new BrainFile { Id = Guid.NewGuid(), Name = "Other api brain", Thoughts = [new Thought { Id = thoughtId, Name = "Plans" }] };
        // The second brain is written straight to disk under the Guid.Empty folder, the same
        // layout KitchenAsync uses for a NewBrain brain. It reuses thoughtId, so the navigate
        // request names a thought that exists in it.
        other.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), other.Id.ToString()));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/app/brains/{other.Id}/thoughts/{thoughtId}/navigate", null)).StatusCode);
        // The tab switches brains asynchronously, so the test waits on its BrainName before asking
        // the API which brain is active.
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainName == "Other api brain");
        using (var active = JsonDocument.Parse(await client.GetStringAsync("/api/app/activeBrain")))
            Assert.Equal(other.Id, active.RootElement.GetProperty("brainId").GetGuid());
        // A forced persist writes the layout. The wait then requires exactly one stored window
        // with exactly one tab, whose BrainId is the other brain.
        await ((ElectronPersistentApplicationState)app.Services.GetRequiredService<IPersistentApplicationState>()).PersistAsync(force: true);
        await StartTests.WaitUntil(() => ElectronPersistentApplicationState.LoadStoredWindowStates(
            app.Services.GetRequiredService<CoreConfiguration>()) is [{ TabStates: [var saved] }] && saved.BrainId == other.Id);
    }
}
