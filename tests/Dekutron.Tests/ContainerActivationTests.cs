/*
 * Exercises what a content view's container does once its window is involved. That covers a
 * request queued before any content view exists, a notification click, files sent to the BrainBox,
 * focus changes that make a container current, and blur-triggered background sync. Each test
 * starts its own program through AppCircuit, renders the WindowPage for the window, then renders a
 * brains view bound to a tab. Listen subscribes to the program's ICircuitMessageBus, and Sent
 * searches the collected messages by type and window id. Both take a lock on the list, because
 * messages are added while WaitUntil reads them.
 */
using System.IO.Compression;
using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core.Model;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>What a content view's container does when its window is activated: launch requests, focus and blur.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerActivationTests
{
    [Fact]
    public async Task AnOpenedBrainFileAReminderClickAndFilesSentToBrainBoxReachTheContainer()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var windowPage = window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        // The window page creates its first tab asynchronously, so the test waits for an active
        // tab before the content view is bound to it.
        await StartTests.WaitUntil(() => tabs.GetActiveTab() != null);
        // A brain file the app was opened with, waiting before any content view exists.
        var source = Directory.CreateTempSubdirectory("dekutron-brz-").FullName;
        var importedId = Guid.NewGuid();
        // The brain folder is saved and zipped into a .brz, which is then set as the pending file
        // activation. This queues the request before the content view below is created, and that
        // view must pick it up.
        new BrainFile { Id = importedId, Name = "Imported" }.Save(Path.Combine(source, "brain"));
        var brz = Path.Combine(source, "Imported.brz");
        ZipFile.CreateFromDirectory(Path.Combine(source, "brain"), brz);
        app.Services.GetRequiredService<INativeHandlersBase>().PendingFileActivationRequest = brz;

        await using var content = AppCircuit.BrainsView(app, windowId, out _, tabs.GetActiveTab());

        // The import lands under the Guid.Empty folder in app.Brains, keyed by the brain id. Once
        // its name reads back, the pending request has been consumed.
        await StartTests.WaitUntil(() => BrainFile.Load(Path.Combine(app.Brains, Guid.Empty.ToString(), importedId.ToString()))?.Name == "Imported");

        var reminder = new CalendarEvent { Id = Guid.NewGuid(), BrainId = importedId, SourceId = Guid.NewGuid(), Summary = "Call Ada", StartDateTime = DateTime.UtcNow };
        // The reminder belongs to the imported brain, so clicking its notification must make the
        // active tab show that brain.
        await app.Services.GetRequiredService<INotificationManagerService>().ShowReminderNowAsync(reminder, "Imported");
        Assert.True(ElectronStandIn.ClickNotification("Call Ada"));
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == importedId);

        // Two files of one name: the second is already in the BrainBox when it comes.
        var file = Path.Combine(source, "minutes.txt");
        File.WriteAllText(file, "minutes");
        // The second file has the same name in another folder. Once the first is added, the second
        // counts as already present.
        var again = Path.Combine(Directory.CreateDirectory(Path.Combine(source, "again")).FullName, "minutes.txt");
        File.WriteAllText(again, "minutes");
        windowPage.Instance.HandleBrainBoxFilesFromElectron([file, again]);
        var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
        bool Shown(string text) => clientInfo.Notifications.Any(n => n.Description == text);
        // Both outcomes are checked by their description text among the client's notifications.
        await StartTests.WaitUntil(() => Shown("1 item was added to the BrainBox."));
        // Each notification follows the one before once that is dismissed.
        await StartTests.WaitUntil(() => Shown("1 item is already in the BrainBox."));
    }

    [Fact]
    public async Task TheFocusedWindowsContainerBecomesCurrentAndAnnouncesItsState()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        await using var content = AppCircuit.BrainsView(app, windowId, out var container, await AppCircuit.ActiveTabAsync(app, windowId));
        // A view of no tab of this window initializes last and so is current until the window takes focus.
        await using var other = AppCircuit.BrainsView(app, windowId, out var otherContainer);
        // The locator's Current is the view that initialized last, here the one without a tab.
        var locator = app.Services.GetRequiredService<ElectronDekuContainerLocator>();
        Assert.Same(otherContainer.Instance, locator.Current);
        object? activated = null;
        // ContainerActivated is replaced so the test captures which container the app state
        // manager activates.
        app.Services.GetRequiredService<IAppStateManager>().ContainerActivated = (c, _) => activated = c;
        var messages = Listen(app);
        // A second window opens and takes focus. Waiting for its window-focused message makes the
        // later focus of the first window a real change.
        await app.Services.GetRequiredService<ElectronWindowManager>().CreateNewWindowAsync(null, null, null, null, "/brains");
        // The newest window has the highest id.
        var otherWindow = ElectronStandIn.Windows.Select(w => w.Id).Max();
        await StartTests.WaitUntil(() => Sent(messages, "window-focused", otherWindow));

        ElectronStandIn.FocusWindow(windowId);

        // Focusing the first window makes its tab's container current and activated. That
        // container then announces its state with three messages addressed to this window.
        await StartTests.WaitUntil(() => ReferenceEquals(locator.Current, container.Instance));
        Assert.Same(container.Instance, activated);
        await StartTests.WaitUntil(() => Sent(messages, "container-activated", windowId) && Sent(messages, "navigation-state-update", windowId)
            && Sent(messages, "menu-command-ids-request", windowId));
        ElectronStandIn.CloseWindow(otherWindow);
    }

    [Fact]
    public async Task LeavingTheWindowSyncsInTheBackgroundAtMostOnceAMinute()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        // Signing in gives the user id that places the local and server brain folders. The app is
        // marked fully initialized before the views render.
        var userId = await RemoteBrainTests.SignInAsync(app);
        app.Services.GetRequiredService<DekuStateManager>().SetAppFullyInitialized();
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        await using var content = AppCircuit.BrainsView(app, windowId, out _, await AppCircuit.ActiveTabAsync(app, windowId));
        var messages = Listen(app);
        var before = ElectronStandIn.Windows.Select(w => w.Id).Max();
        await app.Services.GetRequiredService<ElectronWindowManager>().CreateNewWindowAsync(null, null, null, null, "/brains");
        var otherWindow = ElectronStandIn.Windows.Select(w => w.Id).Max();
        Assert.True(otherWindow > before);
        var brainId = Guid.NewGuid();
        var local = RemoteBrainTests.LocalFolder(app, userId, brainId);
        var server = RemoteBrainTests.ServerFolder(app, userId, brainId);
        // A cloud brain saved only in the local folder is what a background sync must copy to the
        // server folder.
        new BrainFile { Id = brainId, Name = "Field notes", Status = BrainStatus.Cloud }.Save(local);

        // Clears the messages, moves focus to the other window and back, and waits for the first
        // window's blur and focus messages, so each call is one complete leave and return.
        async Task LeaveAndComeBackAsync()
        {
            lock (messages) messages.Clear();
            ElectronStandIn.FocusWindow(otherWindow);
            await StartTests.WaitUntil(() => Sent(messages, "window-blurred", windowId));
            ElectronStandIn.FocusWindow(windowId);
            await StartTests.WaitUntil(() => Sent(messages, "window-focused", windowId));
        }

        await LeaveAndComeBackAsync();
        // The first blur syncs, so the server copy gets the name.
        await StartTests.WaitUntil(() => BrainFile.Load(server)?.Name == "Field notes");

        // Changed again and left again within the minute: this blur does not sync.
        new BrainFile { Id = brainId, Name = "Field notes, revised", Status = BrainStatus.Cloud }.Save(local);
        await LeaveAndComeBackAsync();
        // Longer than the second a blur waits before it syncs.
        await Task.Delay(1500);
        // The server still holds the old name, because the second blur came within a minute of the
        // first and did not sync.
        Assert.Equal("Field notes", BrainFile.Load(server)?.Name);
        ElectronStandIn.CloseWindow(otherWindow);
    }

    /// <summary>
    /// Subscribes to the program's bus and returns the list it fills. Each add happens under a lock
    /// on the list, the same lock Sent takes.
    /// </summary>
    private static List<CircuitMessage> Listen(DekutronApp app)
    {
        var messages = new List<CircuitMessage>();
        app.Services.GetRequiredService<ICircuitMessageBus>().OnMessage += (_, m) => { lock (messages) messages.Add(m); };
        return messages;
    }

    private static bool Sent(List<CircuitMessage> messages, string type, int windowId)
    {
        lock (messages) return messages.Any(m => m.MessageType == type && m.WindowId == windowId);
    }
}
