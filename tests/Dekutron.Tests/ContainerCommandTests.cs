/*
 * Renders a window's toolbar page and a tab's content view side by side. This shows that toolbar
 * clicks reach the content view's container, which opens popups at the click point, and that the
 * container handles bus messages only when they are meant for it. The first two tests start their
 * own program. The theory reuses the shared one with a random window id and fakes tab activity
 * through TabState.
 */
using Bunit;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core.Model;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>The container's message routing and the toolbar's popups and commands, with the window's toolbar and a tab's content view.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerCommandTests(SharedDekutronApp shared)
{
    [Fact]
    public async Task AToolbarClickReachesTheContainerOfTheWindowsContentViewWhoseBrainsPopoverOpensAListedBrain()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        var kitchen = DeepLinkTests.NewBrain(app, "Kitchen");
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var toolbar = window.Render<WindowPage>();
        await using var content = AppCircuit.BrainsView(app, windowId, out var container);

        // The click's coordinates are passed on, and the container draws the popup at that point,
        // as the style check shows.
        await toolbar.InvokeAsync(() => toolbar.Find("button[title=Brains]").Click(new MouseEventArgs { ClientX = 40, ClientY = 30 }));

        container.WaitForAssertion(() => Assert.Contains("left:40px;top:30px", container.Find(".popup-window").GetAttribute("style")));
        var items = container.WaitForElements(".popup-window .menu-item", 2);
        // The popover lists the all-brains entry followed by each brain; picking the second makes
        // the window's active tab show that brain.
        Assert.Equal(["All brains", "Kitchen"], items.Select(i => i.TextContent));
        await items[1].ClickAsync(new MouseEventArgs());
        Assert.Equal(kitchen, app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!.GetActiveTab()?.BrainId);
    }

    [Fact]
    public async Task TheMainMenuFromTheToolbarUndoesAndRedoesABrainChange()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        var brainId = DeepLinkTests.NewBrain(app, "Kitchen");
        // The brain is edited on disk before any view opens, so the page loads a brain that
        // already holds the Basil thought.
        var folder = Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString());
        var basil = new Thought { Id = Guid.NewGuid(), Name = "Basil" };
        var brainFile = BrainFile.Load(folder)!;
        brainFile.Thoughts.Add(basil);
        brainFile.Save(folder);
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var toolbar = window.Render<WindowPage>();
        await using var content = new AppCircuit(app, $"/brain/{brainId}/{basil.Id}?poolView=true&windowId={windowId}");
        // The circuit context is set up as a pool view for this window before the page renders.
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        // The router would give the page its route's values.
        var page = content.Render<Dekutron.Pages.BrainView.BrainPage>(p => p
            .Add(x => x.BrainIdString, brainId.ToString()).Add(x => x.ThoughtIdString, basil.Id.ToString()));
        var container = page.FindComponent<DekutronContainer>();
        var brainPage = page.FindComponent<VulcanShared.Pages.BrainView.BrainPage>();
        // BrainContext is set asynchronously after the first render, so it is polled before the
        // change is made.
        await StartTests.WaitUntil(() => brainPage.Instance.BrainContext != null);
        // A change made in the brain view: the brain records it for undo.
        await brainPage.Instance.BrainContext!.SetTypeAsync(basil.Id, "Herb", autoCapitalize: false);
        Assert.Equal("Herb", BasilType());

        // The first pick undoes the type change, which leaves the thought with no type name.
        await PickFromMainMenuAsync("Set Type");
        Assert.Null(BasilType());
        // Undone, the change is on the redo list.
        await PickFromMainMenuAsync("Set Type");
        Assert.Equal("Herb", BasilType());

        // Opens the menu from the toolbar, expects the first enabled item to carry the given
        // label, clicks it, and waits until the popup is gone, so each pick starts from a closed
        // menu.
        async Task PickFromMainMenuAsync(string label)
        {
            await toolbar.InvokeAsync(() => toolbar.Find("button[title=Menu]").Click(new MouseEventArgs { ClientX = 8, ClientY = 30 }));
            var item = container.WaitForElement(".popup-window button.menu-item:not([disabled])");
            Assert.Equal(label, item.TextContent);
            await item.ClickAsync(new MouseEventArgs());
            container.WaitForAssertion(() => Assert.Empty(container.FindAll(".popup-window")));
        }

        // Reads the brain from disk and resolves Basil's TypeId to that thought's name, giving
        // null when no such thought exists.
        string? BasilType()
        {
            var file = BrainFile.Load(folder)!;
            var typeId = file.Thoughts.Single(t => t.Id == basil.Id).TypeId;
            return file.Thoughts.FirstOrDefault(t => t.Id == typeId)?.Name;
        }
    }

    /// <summary>
    /// A container handles a message for its window or every window, from the project's publishers, aimed at its
    /// tab or, unaimed, while its tab is the active one. (It answers a navigation-state request while it handles it.)
    /// <paramref name="window"/>: 0 its window, -1 every window, 1 another window.
    /// </summary>
    [Theory]
    [InlineData(0, null, true, CircuitMessageSource.MainWindow, true)] // this window
    [InlineData(-1, null, true, CircuitMessageSource.Electron, true)] // every window
    [InlineData(1, null, true, CircuitMessageSource.MainWindow, false)] // another window
    [InlineData(0, true, false, CircuitMessageSource.Server, true)] // this tab, not active
    [InlineData(0, false, true, CircuitMessageSource.ClientHost, false)] // another tab
    [InlineData(0, null, false, CircuitMessageSource.MainWindow, false)] // no tab, not active
    [InlineData(0, null, true, CircuitMessageSource.JavaScript, false)] // from page script
    public async Task TheContainerHandlesOnlyMessagesForItsWindowAndTab(int window, bool? toThisTab, bool isActiveTab,
        CircuitMessageSource source, bool handled)
    {
        // The shared program must finish starting before a content view is bound to it.
        await StartTests.WaitUntil(() => shared.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        // A random id from 9000 to 9999 is used, and windowId + 1 then names another window.
        var windowId = 9000 + Random.Shared.Next(1000);
        await using var content = AppCircuit.BrainsView(shared, windowId, out _);
        var tabState = content.Service<TabState>();
        // Whether the tab counts as active is set by the theory's value rather than by any
        // window's tabs.
        tabState.SetIsActiveTabFunc(() => isActiveTab);
        var bus = content.Service<ICircuitMessageBus>();
        var replies = new List<CircuitMessage>();
        // Only navigation-state replies for this window are collected. The finally block removes
        // the handler so it stops collecting after the publish.
        EventHandler<CircuitMessage> onMessage = (_, m) =>
        {
            if (m.MessageType == "navigation-state-update" && m.WindowId == windowId)
                replies.Add(m);
        };
        bus.OnMessage += onMessage;
        try
        {
            // A message window id of 0 means every window, so -1 maps to 0 and 1 maps to the next
            // id. The target tab is this view's tab, a fresh id, or none.
            bus.Publish(new CircuitMessage("request-navigation-state", null, window switch { -1 => 0, 0 => windowId, _ => windowId + 1 }, source)
            {
                TargetTabId = toThisTab switch { true => tabState.TabId, false => Guid.NewGuid(), null => null }
            });
        }
        finally
        {
            bus.OnMessage -= onMessage;
        }

        // Replies are checked right after Publish returns, with no waiting. A handled message
        // therefore yields exactly one reply with both navigation flags false, and an unhandled
        // one yields none.
        Assert.Equal(handled ? ["{\"canGoBack\":false,\"canGoForward\":false}"] : [], replies.Select(r => r.Payload));
    }
}
