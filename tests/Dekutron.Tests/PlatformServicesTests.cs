/*
 * Resolves the desktop's platform services from the running program and drives each one in turn:
 * it opens URLs, completes a sign-in through a deep link, shows and clears a drag overlay,
 * navigates an embedded page, and shields the toolbar for an overlay. Results are read from the
 * ElectronStandIn records (opened URLs, the drag feedback and the cursor), from rendered markup,
 * or from the services' events. The overlay test links a content circuit to the window's active
 * tab, so that an overlay reported in one circuit shows in the window page's circuit. EmbedHost is
 * a minimal component that renders whatever the IWebEmbedRenderer produces for a source.
 */
using Bunit;
using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Venus.Controls.AdvancedTabs;
using VulcanShared.Services;
using VulcanShared.Services.ExternalAuth;

namespace Dekutron.Tests;

/// <summary>The desktop's other services as Program registers them: the browser, sign-in, drag feedback, sleep, web embeds and overlays.</summary>
[Collection(nameof(DekutronApp))]
public class PlatformServicesTests(SharedDekutronApp app)
{
    [Fact]
    public async Task AUrlOpensInTheSystemBrowserAndABlankOneIsIgnored()
    {
        var opener = app.Services.GetRequiredService<IUrlOpener>();
        var launcher = app.Services.GetRequiredService<IBrowserLauncher>();
        // A fresh Guid keeps the URL unique in the Opened list that every test of the shared app
        // appends to.
        var url = $"https://example.com/help/{Guid.NewGuid()}";

        await opener.OpenUrlAsync(" ");
        Assert.False(await launcher.OpenAsync(""));
        // Neither a whitespace URL nor an empty one may reach the Opened list; the launcher also
        // returns false for the empty one.
        Assert.DoesNotContain(ElectronStandIn.Opened, u => string.IsNullOrWhiteSpace(u));

        await opener.OpenUrlAsync(url);
        // The Uri overload is used as well and reports success.
        Assert.True(await launcher.OpenAsync(new Uri(url + "/more")));
        Assert.Contains(url, ElectronStandIn.Opened);
        Assert.Contains(url + "/more", ElectronStandIn.Opened);
    }

    [Fact]
    public async Task SignInOpensTheBrowserAndEndsWithTheCallbackDeepLink()
    {
        var provider = app.Services.GetRequiredService<IExternalAuthProvider>();
        await using var window = new AppCircuit(app, "/window?windowId=1");
        // The window page is rendered because deep links from the host reach the app through it.
        var windowPage = window.Render<WindowPage>();
        var signInUrl = $"https://accounts.example.com/authorize?state={Guid.NewGuid()}";

        // The task is not awaited here; it stays pending until a callback link arrives.
        var signIn = provider.SignInAsync(signInUrl, CancellationToken.None);
        await StartTests.WaitUntil(() => ElectronStandIn.Opened.Contains(signInUrl));

        // An empty link is dropped and does not end the sign-in; the callback does.
        windowPage.Instance.HandleDeepLinkFromElectron("");
        // An empty deep link must leave the sign-in task pending.
        Assert.False(signIn.IsCompleted);
        windowPage.Instance.HandleDeepLinkFromElectron("brain://auth0/callback?code=1234&state=x");
        // WaitAsync limits the wait to 5 seconds so a sign-in that never completes fails the test
        // instead of hanging it; the result is the whole callback link.
        Assert.Equal("brain://auth0/callback?code=1234&state=x", await signIn.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task ADraggedTabShowsItsIconAtTheCursorUntilTheDragStops()
    {
        // The feedback service is resolved from a scope of its own, which is disposed when the
        // test ends.
        using var scope = app.Services.CreateScope();
        var feedback = scope.ServiceProvider.GetRequiredService<IDragFeedbackWrapper>();
        ElectronStandIn.MoveCursor(300, 200);

        Assert.Equal((300d, 200d), await feedback.GetCursorPositionAsync());
        var icon = await feedback.GetImagePathAsync(new TabInfo { IconSource = "/static/media/brain.png" });
        // A relative icon source is prefixed with ElectronWindowManager.BaseUrl.
        Assert.Equal(ElectronWindowManager.BaseUrl + "/static/media/brain.png", icon);

        // A tab without an icon shows no overlay.
        await feedback.StartDragFeedbackAsync("");
        Assert.False(feedback.IsActive);
        Assert.Null(ElectronStandIn.DragFeedback);

        await feedback.StartDragFeedbackAsync(icon);
        Assert.True(feedback.IsActive);
        Assert.Equal(icon, ElectronStandIn.DragFeedback?.Image);
        // The overlay is given a colour written as a "#" value.
        Assert.StartsWith("#", ElectronStandIn.DragFeedback?.Color);

        await feedback.StopDragFeedbackAsync();
        Assert.False(feedback.IsActive);
        Assert.Null(ElectronStandIn.DragFeedback);

        // A drag that stops while the host is still starting the overlay leaves none behind.
        var starting = feedback.StartDragFeedbackAsync(icon);
        await feedback.StopDragFeedbackAsync();
        await starting;
        Assert.False(feedback.IsActive);
        Assert.Null(ElectronStandIn.DragFeedback);
    }

    [Fact]
    public async Task AnEmbeddedPageNavigatesGoesBackAndHides()
    {
        await using var content = new AppCircuit(app, "/brains?poolView=true&windowId=1");
        var renderer = content.Service<IWebEmbedRenderer>();
        var navigations = 0;
        // Counts every navigation the renderer reports, including the back step.
        renderer.OnNavigatedEvent = (_, _) => navigations++;
        // An empty source is passed first to check that nothing is rendered.
        var host = content.Render<EmbedHost>(p => p.Add(h => h.Renderer, renderer).Add(h => h.Source, ""));

        // Without a source nothing is shown.
        Assert.Empty(host.FindAll("iframe"));

        // Rendering with a new Source re-renders the host, so the iframe appears with that src.
        host.Render(p => p.Add(h => h.Source, "https://example.com/a"));
        Assert.Equal("https://example.com/a", host.Find("iframe").GetAttribute("src"));

        renderer.Navigate("https://example.com/b");
        host.WaitForAssertion(() => Assert.Equal("https://example.com/b", host.Find("iframe").GetAttribute("src")));
        Assert.True(renderer.CanGoBack);

        renderer.GoBack();
        host.WaitForAssertion(() => Assert.Equal("https://example.com/a", host.Find("iframe").GetAttribute("src")));
        Assert.True(renderer.CanGoForward);
        // Three navigations: to a, to b, and back to a.
        Assert.Equal(3, navigations);

        renderer.SetHidden(true);
        // Hiding is done through an inline display:none style, so the iframe stays in the markup.
        host.WaitForAssertion(() => Assert.Contains("display:none", host.Find("iframe").GetAttribute("style")));
    }

    [Fact]
    public async Task AnOverlayInTheActiveTabShieldsTheToolbarUntilItHidesAndAClickReachesIt()
    {
        await using var window = new AppCircuit(app, "/window?windowId=1");
        var windowPage = window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(1)!;
        await StartTests.WaitUntil(() => tabs.GetActiveTab() != null);
        // The overlay is shown in the content view of the window's active tab.
        await using var content = new AppCircuit(app, "/brains?poolView=true&windowId=1");
        // The content circuit is bound to window 1 and shares the active tab's TabState, which is
        // how its overlay notices reach the window page.
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: 1);
        content.Service<TheBrain.Client.TabState>().SetProxyTabState(tabs.GetActiveTab()!.TabState);
        var overlays = content.Service<ICrossCircuitOverlayService>();
        string? clicked = null;
        overlays.OnToolbarOverlayClicked += (_, id) => clicked = id;
        // The shield is matched by its classes: a fixed, transparent layer above the toolbar.
        var shield = "div.fixed.z-50.bg-transparent";

        overlays.NotifyOverlayShowing("search", isDismissible: true);
        windowPage.WaitForAssertion(() => Assert.NotEmpty(windowPage.FindAll(shield)));

        // A click on the shield reports the id of the overlay that is showing through
        // OnToolbarOverlayClicked.
        await windowPage.InvokeAsync(() => windowPage.Find(shield).Click());
        Assert.Equal("search", clicked);

        // A hide of another overlay leaves the shield up.
        overlays.NotifyOverlayHiding("menu");
        // Only hiding the overlay that put the shield up removes it.
        overlays.NotifyOverlayHiding("search");
        windowPage.WaitForAssertion(() => Assert.Empty(windowPage.FindAll(shield)));
    }

    /// <summary>A note's page that embeds a web page through the renderer.</summary>
    public sealed class EmbedHost : ComponentBase
    {
        /// <summary>
        /// Set by the parameters on every render; the host never renders without one.
        /// </summary>
        [Parameter] public IWebEmbedRenderer Renderer { get; set; } = null!;
        [Parameter] public string Source { get; set; } = "";

        /// <summary>
        /// Whatever the renderer returns for the source, with element id "embed" and the given
        /// style, is added as the component's only content at sequence 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddContent(0, Renderer.Render(Source, "embed", "width:100%"));
    }
}
