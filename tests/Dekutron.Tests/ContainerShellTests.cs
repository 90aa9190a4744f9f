/*
 * Checks the DekutronContainer that wraps a content page: what it cascades and renders around the
 * page, the dialogs it can be asked to show, and how it tracks and releases its window. ProbePage
 * puts a CascadeProbe inside the container, so a test can read the cascaded container id,
 * container and toolbar from the markup and can make the page throw on demand. The first test uses
 * the shared program; the others start their own program and window.
 */
using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Components;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>The DekutronContainer around a content page: its shell, its dialogs and updates, its window identity.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerShellTests(SharedDekutronApp app)
{
    [Fact]
    public async Task TheContainerShowsItsPageInTheErrorBoundaryWithTheCascadesAndTheBaseFontSize()
    {
        // The content circuit is created only after the shared program's startup has finished.
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        await using var content = new AppCircuit(app, "/venus?poolView=true&windowId=1");
        var page = content.Render<ProbePage>();
        var container = page.FindComponent<DekutronContainer>().Instance;

        // The container's style block carries the base font size of 16px.
        Assert.Contains("font-size: 16px;", page.Find("style").TextContent);
        var probe = page.Find(".probe");
        // The probe's cascaded id matches the id on the sync-status toolbar, so both come from the
        // same container.
        Assert.Equal(page.Find(".sync-status-toolbar").GetAttribute("data-container-id"), probe.GetAttribute("data-container-id"));
        // The text shows that the cascaded container is a DekutronContainer and that a toolbar
        // fragment was cascaded.
        Assert.Equal("container toolbar", probe.TextContent);
        Assert.Same(container, page.FindComponent<CascadeProbe>().Instance.Container);

        // A page that fails to render is replaced by the error UI.
        await page.InvokeAsync(page.FindComponent<CascadeProbe>().Instance.Fail);
        // The error boundary replaces the page's markup, so the probe paragraph is gone.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".blazor-error-boundary")));
        Assert.Empty(page.FindAll(".probe"));
    }

    [Fact]
    public async Task TheContainerShowsTheDialogsItIsAskedFor()
    {
        var (started, windowId) = await AppCircuit.StartAppAsync();
        using var ownApp = started;
        await using var content = new AppCircuit(ownApp, $"/venus?poolView=true&windowId={windowId}");
        var page = content.Render<App>();
        var container = page.FindComponent<DekutronContainer>();

        // The licence agreement, for reading only.
        ownApp.Services.GetRequiredService<IDekuBridge>().ShowLicenseAgreement();
        // The agreement offers only a Close button, and clicking it removes the dialog.
        var close = container.WaitForElement(".eula-dialog button");
        Assert.Equal("Close", close.TextContent);
        await close.ClickAsync(new MouseEventArgs());
        Assert.Empty(container.FindAll(".eula-dialog"));

        var updated = false;
        // The update dialog runs the given callback when Install is clicked and then closes.
        container.Instance.ShowUpdateDialog(new Version(99, 0), "Update available", "A new version is ready.", "Install", false, false,
            () => { updated = true; return Task.CompletedTask; });
        container.WaitForAssertion(() => Assert.Contains("A new version is ready.", container.Find(".update-dialog").TextContent));
        await container.FindAll(".update-dialog button").Single(b => b.TextContent == "Install").ClickAsync(new MouseEventArgs());
        Assert.True(updated);
        Assert.Empty(container.FindAll(".update-dialog"));

        container.Instance.ShowOfflineActivationDialog();
        // These two dialogs are found by their text; the sync dialog reports that no one is signed
        // in to this fresh program.
        container.WaitForAssertion(() => Assert.Contains("Activation needed", container.Markup));
        container.Instance.ShowSyncStatusDialog();
        container.WaitForAssertion(() => Assert.Contains("Not signed in", container.Markup));

        var downloaded = false;
        // The download dialog's button runs the callback. The downloaded flag is asserted only
        // after the following alert has rendered.
        container.Instance.ShowDownloadRemoteBrainDialog(new ExtendedBrainInfo { Name = "Travel" }, () => { downloaded = true; return Task.CompletedTask; });
        await container.WaitForElement("button:contains('Download')").ClickAsync(new MouseEventArgs());

        container.Instance.DisplayVenusSessionAlert("The session ended.", "Signed out");
        // The session alert is looked up in the whole page's markup.
        page.WaitForAssertion(() => Assert.Contains("The session ended.", page.Find(".alert-dialog").TextContent));
        Assert.True(downloaded);
    }

    [Fact]
    public async Task TheContainerFollowsItsWindowIdFromThePageOrASlotMoveAndLetsGoOfTheWindowWhenDisposed()
    {
        var (started, firstWindow) = await AppCircuit.StartAppAsync();
        using var ownApp = started;
        var windows = ownApp.Services.GetRequiredService<ElectronWindowManager>();
        // A second window with its own tab manager is made first, so the slot move below has a
        // target.
        var secondWindow = await windows.CreateNewWindowInternalAsync(100, 100, 1000, 700, "/brains");
        var secondTabs = windows.GetOrCreateWindowTabManager(secondWindow, ownApp.Services);
        var brain = DeepLinkTests.NewBrain(ownApp, "Moved brain");
        var messages = new List<CircuitMessage>();
        var bus = ownApp.Services.GetRequiredService<ICircuitMessageBus>();
        bus.OnMessage += (_, m) => { lock (messages) messages.Add(m); };
        // Checks, under the list's lock, whether a deep-link message was sent to the given window.
        bool DeepLinkSentTo(int windowId) { lock (messages) return messages.Any(m => m.MessageType == "deep-link" && m.WindowId == windowId); }

        // A content view whose address lost its window id reads it back from the page.
        var content = new AppCircuit(ownApp, "/brains?poolView=true");
        // The page's dekutronWindowId answers with the first window's id, which the context reads
        // because the address carries none.
        content.JSInterop.Setup<int>("eval", "parseInt(window.dekutronWindowId) || 0").SetResult(firstWindow);
        var context = content.Service<ElectronCircuitContext>();
        content.Render<RootPage>();
        // The id arrives asynchronously. Once it has been read, the view announces its navigation
        // state to that window.
        await StartTests.WaitUntil(() => context.WindowId == firstWindow);
        lock (messages)
            Assert.Contains(messages, m => m.MessageType == "navigation-state-update" && m.WindowId == firstWindow);

        // Its slot moves to the second window: a link that waited there opens, tabs open there and the window's deep
        // links reach it.
        var waiting = DeepLinkTests.NewBrain(ownApp, "Waiting brain");
        // The waiting brain gets a tab in the second window, and its deep link is handled before
        // any content view belongs there, so the link waits.
        await secondTabs.CreateTabFromRouteAsync($"/brain/{waiting}", activateTab: true);
        await ownApp.Services.GetRequiredService<IDeepLinkCoordinator>().HandleDeepLinkAsync($"brain://brain/{waiting}");
        // After the move, the waiting link opens as a second tab of the same brain, giving two
        // tabs that show it.
        context.UpdateWindowId(secondWindow);
        await StartTests.WaitUntil(() => secondTabs.Tabs.Count(t => t.BrainId == waiting) == 2);
        // Navigation requested by the moved view opens in the second window.
        await content.Service<ICoreAppActions>().OnNavigateToBrain!(new NavigateToBrainEventArgs { Route = $"/brain/{brain}" });
        Assert.Equal(brain, secondTabs.GetActiveTab()?.BrainId);
        var coordinator = ownApp.Services.GetRequiredService<IDeepLinkCoordinator>();
        // With a content view registered for the second window, the deep link is sent to that
        // window as a message.
        await coordinator.HandleDeepLinkAsync($"brain://brain/{brain}");
        Assert.True(DeepLinkSentTo(secondWindow));

        // Once the view is gone the window's links wait for its next content view.
        await content.DisposeAsync();
        lock (messages) messages.Clear();
        // After disposal no message goes out. The link is held and handed to the next container
        // that registers for the window.
        await coordinator.HandleDeepLinkAsync($"brain://brain/{brain}");
        Assert.False(DeepLinkSentTo(secondWindow));
        Assert.Equal($"brain://brain/{brain}", coordinator.RegisterContainerAndGetPendingDeepLink(secondWindow));
    }

    /// <summary>A page in the container that shows what the container cascades to it.</summary>
    private sealed class ProbePage : ComponentBase
    {
        /// <summary>
        /// Renders the container with a page fragment that holds one CascadeProbe; the numbers are
        /// fixed sequence positions in the render tree.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DekutronContainer>(0);
            builder.AddAttribute(1, "PageFragment", (RenderFragment)(b =>
            {
                b.OpenComponent<CascadeProbe>(2);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private sealed class CascadeProbe : ComponentBase
    {
        private bool _fail;

        [CascadingParameter(Name = "DekuContainerId")] public Guid ContainerId { get; set; }
        [CascadingParameter] public IDekuContainer? Container { get; set; }
        [CascadingParameter] public RenderFragment? Toolbar { get; set; }

        /// <summary>
        /// Sets the flag and re-renders, so the next render throws and the container's error
        /// boundary takes over.
        /// </summary>
        public void Fail()
        {
            _fail = true;
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_fail)
                throw new InvalidOperationException("the page failed");
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "probe");
            builder.AddAttribute(2, "data-container-id", ContainerId.ToString());
            // The text reads container when the cascaded container is a DekutronContainer,
            // followed by toolbar when a toolbar fragment was cascaded.
            builder.AddContent(3, (Container is DekutronContainer ? "container" : "") + (Toolbar != null ? " toolbar" : ""));
            builder.CloseElement();
        }
    }
}
