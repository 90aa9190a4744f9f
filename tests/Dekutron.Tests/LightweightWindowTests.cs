/*
 * Starts an app with a live circuit through AppCircuit, then follows the lightweight window path.
 * IDekuBridge's test command opens a 350x200 always-on-top window recorded by ElectronStandIn. Its
 * /lightweight page renders the registered component with its message and window id, and
 * ElectronWindowManager closes and forgets it. A second test registers its own component and
 * passes a JSON params value in the query string.
 */
using Deku.Services.Platform;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class LightweightWindowTests
{
    [Fact]
    public async Task BridgeOpensASmallWindowThatShowsTheRegisteredComponentAndClosingDestroysIt()
    {
        var (app, _) = await AppCircuit.StartAppAsync();
        using var started = app;
        var windowManager = app.Services.GetRequiredService<ElectronWindowManager>();
        // Ids recorded before the call single out the one new window, even if other tests have
        // left windows open.
        var before = ElectronStandIn.Windows.Select(w => w.Id).ToList();

        await app.Services.GetRequiredService<IDekuBridge>().TestLightweightWindowAsync();

        var window = Assert.Single(ElectronStandIn.Windows, w => !before.Contains(w.Id));
        Assert.Equal((350, 200, true, true), (window.Width, window.Height, window.AlwaysOnTop, window.Visible));
        var url = new Uri(window.Url);
        Assert.Equal("/lightweight", url.AbsolutePath);
        // Only the path and query are reused, fetched through the app's Electron client, so the
        // host named in the window's URL plays no part.
        var html = await app.CreateElectronClient().GetStringAsync(url.PathAndQuery);
        Assert.Contains("Lightweight Window Test", html);
        Assert.Contains("Message: Hello from Debug menu!", html);
        Assert.Contains($"Window ID: {window.Id}", html);

        await windowManager.CloseLightweightWindowAsync(window.Id);

        Assert.DoesNotContain(ElectronStandIn.Windows, w => w.Id == window.Id);
        Assert.Null(windowManager.GetLightweightWindow(window.Id));
    }

    [Fact]
    public async Task AWholeNumberInTheParamsReachesAnIntParameter()
    {
        var (app, _) = await AppCircuit.StartAppAsync();
        using var started = app;
        LightweightComponentRegistry.Register<CountProbe>();

        var html = await app.CreateElectronClient().GetStringAsync(
            $"/lightweight?component=CountProbe&windowId=1&params={Uri.EscapeDataString("{\"Count\":3}")}");

        Assert.Contains("Count: 3", html);
    }

    private sealed class CountProbe : ComponentBase
    {
        [Parameter] public int Count { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, $"Count: {Count}");
    }
}
