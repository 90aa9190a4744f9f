/*
 * Renders three pages inside bunit circuits of the running program and drives them with clicks and
 * changes: the Venus demo, the app shell with its notifications, and the graphics benchmark. It
 * then checks the rendered markup, shared services such as VulcanClientInfo, and the calls
 * recorded on the benchmark's JS module. The first two tests use the shared app and window 1 once
 * startup has finished. The benchmark test starts an app of its own and takes its window id from
 * that start, because its exit step replaces the window's active tab.
 */
using Bunit;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Dekutron.Components;
using Venus.Demo;
using Venus.Model;
using VulcanShared.Model;

namespace Dekutron.Tests;

/// <summary>The demo and benchmark pages as a tab's view shows them.</summary>
[Collection(nameof(DekutronApp))]
public class PageTests(SharedDekutronApp app)
{
    [Fact]
    public async Task TheVenusDemoShowsInTheContainerAndItsMenuReportsTheClickedItem()
    {
        // WaitUntil polls until startup reports finished and fails the test if it never does, so
        // the page is only rendered against a fully started program.
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        await using var content = new AppCircuit(app, "/venus?poolView=true&windowId=1");
        var page = content.Render<VenusDemoPage>();
        var demo = page.FindComponent<DekutronContainer>().FindComponent<VenusDemoComponent>();

        // The click carries cursor coordinates and opens the demo's menu; until an item is chosen
        // the demo reports that nothing was clicked.
        await demo.Find("button").ClickAsync(new MouseEventArgs { ClientX = 10, ClientY = 20 });
        Assert.Contains("No item clicked yet.", demo.Markup);
        // The disabled entry is still listed but carries the disabled attribute.
        Assert.True(demo.FindAll(".menu-item").Single(i => i.TextContent == "Disabled item").HasAttribute("disabled"));
        await demo.FindAll(".menu-item").Single(i => i.TextContent == "First item").ClickAsync(new MouseEventArgs());
        // WaitForAssertion is used because the re-render after the item's click may land after the
        // awaited click returns; "demo-1" is the id reported for "First item".
        demo.WaitForAssertion(() => Assert.Contains("Clicked: demo-1", demo.Markup));
        // Choosing an item closes the menu, so no menu items remain in the markup.
        Assert.Empty(demo.FindAll(".menu-item"));
    }

    [Fact]
    public async Task NotificationsShowBesideThePageAProgressReportReplacesItselfAndDismissingRemovesIt()
    {
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        await using var content = new AppCircuit(app, "/venus?poolView=true&windowId=1");
        var page = content.Render<App>();
        var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
        var id = Guid.NewGuid();

        // Both notifications carry the same id, so the second replaces the first instead of adding
        // one: only the 60% report should remain.
        clientInfo.AddNotification(new VenusNotification(NotificationType.Information, id) { Title = "Downloading Update", Description = "10% downloaded" });
        clientInfo.AddNotification(new VenusNotification(NotificationType.Information, id) { Title = "Downloading Update", Description = "60% downloaded" });
        // Other tests' notifications may be up in this shared program.
        IEnumerable<AngleSharp.Dom.IElement> Download() => page.FindAll(".notification").Where(n => n.TextContent.StartsWith("Downloading Update"));
        // TextContent joins the title, the description and the dismiss button's "✕" with no
        // separators.
        page.WaitForAssertion(() => Assert.Equal("Downloading Update60% downloaded✕", Assert.Single(Download()).TextContent));

        // The click runs through InvokeAsync so the DOM event is raised on the renderer's
        // dispatcher.
        await page.InvokeAsync(() => Download().Single().QuerySelector("button")!.Click());
        Assert.Empty(Download());
        // Dismissing in the view also removes the notification from the shared VulcanClientInfo
        // list, not just from the markup.
        Assert.DoesNotContain(clientInfo.Notifications, n => n.Id == id);
    }

    [Fact]
    public async Task TheBenchmarkStartsWithTheChosenCurvesStopsAndExitsToABrainsTab()
    {
        var (started, windowId) = await AppCircuit.StartAppAsync();
        using var ownApp = started;
        // Rendering WindowPage in a circuit of the window is what lets the window's tab manager
        // get an active tab, which the wait below checks.
        await using var window = new AppCircuit(ownApp, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        var tabs = ownApp.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        await StartTests.WaitUntil(() => tabs.GetActiveTab() != null);
        await using var content = new AppCircuit(ownApp, $"/graphics-benchmark?poolView=true&windowId={windowId}");
        // The content circuit is marked as a pool view of this window so the page acts on this
        // window's tabs.
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        var module = content.JSInterop.SetupModule("./_content/VulcanShared/js/dist/graphicsBenchmark.js");
        // The handler accepts any arguments; SetResult decides what initialize returns, and it
        // first reports failure.
        var initialize = module.Setup<bool>("graphicsBenchmark.initialize", _ => true);
        initialize.SetResult(false);
        var page = content.Render<GraphicsBenchmarkPage>();

        // A renderer that cannot start leaves the page idle.
        await page.Find("button.control-button").ClickAsync(new MouseEventArgs());
        // A failed initialize must not lead to a start call, and the selects stay enabled.
        Assert.Empty(module.Invocations["graphicsBenchmark.start"]);
        Assert.False(page.Find("select").HasAttribute("disabled"));

        initialize.SetResult(true);
        // The second select sets the count; 50000 then reaches initialize as its third argument,
        // after the canvas id and the renderer name.
        await page.FindAll("select")[1].ChangeAsync(new ChangeEventArgs { Value = "50000" });
        await page.Find("button.control-button").ClickAsync(new MouseEventArgs());
        // [^1] takes the latest initialize call, since the failed attempt also recorded one.
        Assert.Equal(["benchmark-canvas", "canvas2d", 50000, "fps-display", "renderer-info"],
            module.Invocations["graphicsBenchmark.initialize"][^1].Arguments);
        Assert.Single(module.Invocations["graphicsBenchmark.start"]);
        // While the benchmark runs the first select is disabled; stopping it enables the select
        // again.
        Assert.True(page.Find("select").HasAttribute("disabled"));

        await page.Find("button.stop").ClickAsync(new MouseEventArgs());
        Assert.Single(module.Invocations["graphicsBenchmark.stop"]);
        Assert.False(page.Find("select").HasAttribute("disabled"));

        // Exit replaces the tab with a fresh Brains tab.
        var benchmarkTab = tabs.GetActiveTab()!.Id;
        await page.Find("button.exit").ClickAsync(new MouseEventArgs());
        // The wait needs both a brains list tab and a new id, so the benchmark tab being
        // relabelled in place would not pass.
        await StartTests.WaitUntil(() => tabs.GetActiveTab() is { IsBrainsListPageTab: true } tab && tab.Id != benchmarkTab);
        Assert.DoesNotContain(tabs.Tabs, t => t.Id == benchmarkTab);
    }
}
