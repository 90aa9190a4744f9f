/*
 * Tests that a window's view pool hands out views up to its size and then takes the least recently
 * used one, and that an embedded web-view control hides and removes its iframe along with its tab.
 * Each test starts its own TabApp, opens one TabWindow and drives the window's
 * ElectronWindowTabManager. It then checks slots through the pool manager and views through
 * ElectronStandIn.
 */
using Bunit;
using Dekutron.WebEmbed;
using ElectronNET.API;

namespace Dekutron.Tests;

/// <summary>The view pool behind a window's tabs, and the tabs' embedded web views, on the stand-in.</summary>
[Collection(nameof(DekutronApp))]
public class TabPoolTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public TabPoolTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task PoolCreatesSlotsUpToItsSizeThenEvictsTheLeastRecentlyUsedAndReusesATabsOwnSlot()
    {
        // The pool size of 2 is written into the meta database before start-up, so a third tab
        // cannot get a view of its own and must take an existing one.
        using var app = await TabTests.StartAsync(appData => TabApp.SetTabPoolSize(appData, 2));
        await using var window = await TabWindow.OpenAsync(app);
        var a = window.Tabs.Tabs[0];
        var b = (await window.Tabs.CreateBrainsTabAsync(activateTab: true))!;
        var viewOfA = window.ViewOf(a)!.Id;
        var viewOfB = window.ViewOf(b)!.Id;
        Assert.NotEqual(viewOfA, viewOfB);

        // Both views are in use, and a was used less recently than b, so c takes a's view. That
        // view is sent back to the loading page, and /brains waits in c's slot as its pending
        // route.
        var c = (await window.Tabs.CreateBrainsTabAsync(activateTab: true))!;
        Assert.Null(window.ViewOf(a));
        var evicted = window.ViewOf(c)!;
        Assert.Equal(viewOfA, evicted.Id);
        Assert.Contains($"/loading?poolView=true&windowId={window.Id}", evicted.Url);
        Assert.Equal("/brains", window.Pool.GetSlotForTab(c.Id)!.PendingRoute);

        // Activating a needs a view, and b is now the least recently used, so a gets b's view; c
        // then keeps the view it already holds.
        await window.Tabs.ActivateTabAsync(a);
        Assert.Equal(viewOfB, window.ViewOf(a)!.Id);
        await window.Tabs.ActivateTabAsync(c);
        Assert.Equal(viewOfA, window.ViewOf(c)!.Id);
        // The count stays at two because reusing and taking views never creates a third one for
        // this window.
        Assert.Equal(2, ElectronStandIn.Views.Count(v => v.WindowId == window.Id));
        Assert.Equal([false, true], new[] { window.ShownViewOf(a), window.ShownViewOf(c) });
    }

    [Fact]
    public async Task EmbeddedViewsHideWithTheirTabAndWhileTheMachineSleepsAndGoWhenTheTabCloses()
    {
        using var app = await TabTests.StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var tab = (await window.Tabs.CreateBrainsTabAsync(activateTab: true))!;
        // Rendered with the tab's own TabState, so the control follows that tab's visibility.
        await using var embed = window.RenderPoolView<ElectronWebEmbedControl>(
            $"/brains?poolView=true&windowId={window.Id}", tab.TabState, p => p.Add(c => c.Source, "https://example.org/"));
        string Style() => embed.Page.Find("iframe").GetAttribute("style") ?? "";

        // The power monitor starts listening a little after start-up: the machine sleeps until it is heard.
        await TabTests.WaitUntil(() =>
        {
            // Suspending again on each poll covers suspends sent before the monitor listens, which
            // would otherwise be lost.
            ElectronStandIn.Suspend();
            return Style().Contains("display:none");
        });
        ElectronStandIn.Resume();
        await TabTests.WaitUntil(() => !Style().Contains("display:none"));

        // Tabs[0] is the window's first tab, so activating it hides the embedded view's tab.
        await window.Tabs.ActivateTabAsync(window.Tabs.Tabs[0]);
        await TabTests.WaitUntil(() => Style().Contains("display:none"));
        await window.Tabs.ActivateTabAsync(tab);
        await TabTests.WaitUntil(() => !Style().Contains("display:none"));

        // Closing the tab removes the iframe from the page instead of only hiding it.
        await window.Tabs.RemoveTabAsync(tab.Id);
        await TabTests.WaitUntil(() => embed.Page.FindAll("iframe").Count == 0);
    }
}
