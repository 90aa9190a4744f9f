/*
 * Tests the bridge between the native menu and the Blazor content over CircuitMessageBus. The menu
 * announces its catalog in a "menu-command-ids" message, and the focused tab's DekutronContainer
 * answers with "menu-state-update" snapshots and "undo-redo-labels-update" labels. Menu clicks are
 * replayed by invoking ElectronMenuService's non-public handlers through reflection. Results are
 * read back from the saved brain file, from the tab manager or from ElectronStandIn's window and
 * view records. Because every effect arrives asynchronously, the tests poll with
 * StartTests.WaitUntil.
 */
using System.Reflection;
using System.Text.Json;
using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core.Model;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>
/// The native menu's bridge to the content: the catalog the menu announces, the state the focused tab's container
/// pushes back, and the menu's clicks. The menu itself is built on macOS only; its clicks are sent here as its items
/// send them.
/// </summary>
[Collection(nameof(DekutronApp))]
public class MenuBridgeTests
{
    /// <summary>
    /// The catalog's fixed commands, in the order the snapshot's Items must come back, so Items[0]
    /// is always Undo.
    /// </summary>
    private static readonly string[] CommandIds = ["MainMenu.Edit.Undo", "MainMenu.Edit.Redo", "Brain.SyncBrain"];
    /// <summary>
    /// The dynamic lists the catalog asks for. Each comes back in the snapshot's Lists under the
    /// same id.
    /// </summary>
    private static readonly string[] ListIds = ["ThoughtTypes", "Tags", "SelectionTypes", "SelectionTags", "LinkTypes", "PinnedThoughts", "WindowList"];

    [Fact]
    public async Task TheFocusedTabsContainerPushesTheMenuStateOfItsFocusedThoughtOnceForEachChange()
    {
        await using var kitchen = await KitchenAsync();
        kitchen.Register();

        // Earlier pushes may come without the lists filled, so the wait takes the latest push
        // whose Tags list has entries.
        var snapshot = await kitchen.NextSnapshotAsync(s => s.Lists?["Tags"].Count > 0);

        Assert.Equal("Thought", snapshot.FocusKind);
        Assert.True(snapshot.HasSelection);
        Assert.Equal(CommandIds, snapshot.Items.Select(i => i.Id));
        // Nothing to undo yet.
        Assert.False(snapshot.Items[0].Enabled);
        // Basil has no type yet.
        // (The menu puts its own "New ..." entry before each list.)
        Assert.Equal([("Herb", false), ("Spice", false)], snapshot.Lists!["ThoughtTypes"].Select(i => (i.Label, i.Checked)));
        // The menu shows Herb's icon, drawn to a PNG file.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(snapshot.Lists["ThoughtTypes"][0].IconPath!), 1, 3));
        Assert.Null(snapshot.Lists["ThoughtTypes"][1].IconPath);
        // Basil was created with Green only, so Green is checked and Fresh is not, both for the
        // focused thought and for the selection.
        Assert.Equal([("Green", true), ("Fresh", false)], snapshot.Lists["Tags"].Select(i => (i.Label, i.Checked)));
        Assert.Equal([("Green", true), ("Fresh", false)], snapshot.Lists["SelectionTags"].Select(i => (i.Label, i.Checked)));
        // Pins keep the order they were added in, Spice then Basil. Basil is checked because it is
        // the focused thought.
        Assert.Equal([("Spice", false), ("Basil", true)], snapshot.Lists["PinnedThoughts"].Select(i => (i.Label, i.Checked)));
        // The window list holds this window, checked, under its id as a string.
        Assert.Contains(snapshot.Lists["WindowList"], i => i.Id == kitchen.WindowId.ToString() && i.Checked);
        // A change the menu shows (the type, and undo now has something) is pushed, and each push differs from the one before.
        await kitchen.Brain.SetTypeAsync(kitchen.Basil.Id, kitchen.Spice.Id);
        kitchen.Register();
        snapshot = await kitchen.NextSnapshotAsync(s => s.Items[0].Enabled);
        // After the change, the selection's type list shows Spice checked and Herb unchecked.
        Assert.Equal([("Herb", false), ("Spice", true)], snapshot.Lists!["SelectionTypes"].Select(i => (i.Label, i.Checked)));
        List<string> pushes;
        // The list is copied under the same lock OnMessage takes while appending. Every adjacent
        // pair must differ, so an unchanged snapshot is never pushed twice in a row.
        lock (kitchen.Pushes)
            pushes = [.. kitchen.Pushes];
        Assert.All(pushes.Zip(pushes.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public async Task DynamicMenuClicksSetTheFocusedThoughtsTypeToggleItsTagCreateATagAndFocusAWindow()
    {
        await using var kitchen = await KitchenAsync();
        var menu = kitchen.App.Services.GetRequiredService<ElectronMenuService>();

        // Each click passes a list id and an item id. A type id sets Basil's type, and a tag id
        // toggles that tag: Fresh is added first, then Green, which Basil started with, is
        // removed.
        Click(menu, "ExecuteDynamicCommand", "ThoughtTypes", kitchen.Spice.Id.ToString());
        await StartTests.WaitUntil(() => kitchen.Saved().TypeId == kitchen.Spice.Id);
        Click(menu, "ExecuteDynamicCommand", "Tags", kitchen.Fresh.Id.ToString());
        await StartTests.WaitUntil(() => kitchen.Saved().TagIds.Contains(kitchen.Fresh.Id));
        Click(menu, "ExecuteDynamicCommand", "Tags", kitchen.Green.Id.ToString());
        await StartTests.WaitUntil(() => !kitchen.Saved().TagIds.Contains(kitchen.Green.Id));

        // After the three clicks, Fresh is Basil's only tag.
        Assert.Equal([kitchen.Fresh.Id], kitchen.Saved().TagIds);

        // "New Tag..." asks for the name in the text dialog.
        Click(menu, "ExecuteDynamicCommand", "Tags", ElectronMenuService.CREATE_NEW_DYNAMIC_ITEM_ID);
        var input = kitchen.Container.WaitForElement(".modal input");
        await input.InputAsync(new ChangeEventArgs { Value = "Peppery" });
        await kitchen.Container.FindAll(".modal-buttons button").Last().ClickAsync(new MouseEventArgs());
        // Two tags means a new tag was appended after Fresh. Its name is looked up by id in the
        // reloaded brain file.
        await StartTests.WaitUntil(() => kitchen.Saved().TagIds.Count == 2);
        Assert.Equal("Peppery", BrainFile.Load(kitchen.Folder)!.Thoughts.Single(t => t.Id == kitchen.Saved().TagIds[1]).Name);

        // The Window menu lists the windows; picking another one brings it to the front.
        var other = await kitchen.App.Services.GetRequiredService<ElectronWindowManager>().CreateNewWindowInternalAsync(100, 100, 1000, 700, "/brains");
        await using var otherWindow = new AppCircuit(kitchen.App, $"/window?windowId={other}");
        otherWindow.Render<WindowPage>();
        // Focus returns to the kitchen window first, so picking the other window from the list is
        // a real change of focus.
        ElectronStandIn.FocusWindow(kitchen.WindowId);
        await StartTests.WaitUntil(() => ElectronWindowManager.LastFocusedWindowId == kitchen.WindowId);
        Click(menu, "ExecuteDynamicCommand", "WindowList", other.ToString());
        await StartTests.WaitUntil(() => ElectronStandIn.Windows.Single(w => w.Id == other).Focused);
    }

    [Fact]
    public async Task AMenuCommandRunsOnTheFocusedTabIsFollowedByTheUndoRedoLabelsAndTheNotesEditorShowsItsUndo()
    {
        await using var kitchen = await KitchenAsync(editNotes: true);
        var menu = kitchen.App.Services.GetRequiredService<ElectronMenuService>();
        // Input and change events are both raised, as a browser raises them, and the notes are on
        // disk right after.
        await kitchen.Container.Find("textarea.thought-notes").InputAsync(new ChangeEventArgs { Value = "Serve fresh." });
        await kitchen.Container.Find("textarea.thought-notes").ChangeAsync(new ChangeEventArgs { Value = "Serve fresh." });
        Assert.Equal("Serve fresh.", kitchen.Saved().Notes);
        // The page reports that the notes have the keyboard focus: their undo stack is the one the menu names.
        await kitchen.Container.InvokeAsync(() => kitchen.Container.Instance.UndoContextChangedAsync("notes"));

        // Undo clears the saved notes. A labels push follows with redo enabled.
        Click(menu, "ExecuteCommand", "MainMenu.Edit.Undo");

        await StartTests.WaitUntil(() => kitchen.Saved().Notes == "");
        await StartTests.WaitUntil(() => kitchen.Labels.Any(l => l.Contains("\"redoEnabled\":true")));
        // The last labels push shows nothing left to undo, since only one edit was made, and a
        // non-empty redo label.
        var labels = JsonDocument.Parse(kitchen.Labels.Last()).RootElement;
        Assert.False(labels.GetProperty("undoEnabled").GetBoolean());
        Assert.False(string.IsNullOrEmpty(labels.GetProperty("redoLabel").GetString()));
        // The open editor shows the restored notes, and the shell's save of every tab's notes (tab close, quit) keeps them.
        kitchen.Container.WaitForAssertion(() => Assert.Equal("", kitchen.Container.Find("textarea.thought-notes").GetAttribute("value")));
        await kitchen.Container.InvokeAsync(() => kitchen.App.Services.GetRequiredService<VulcanShared.Control.BrainPageLocator>().SaveAllNotesAsync());
        Assert.Equal("", kitchen.Saved().Notes);
    }

    [Fact]
    public async Task TheWindowCommandsOpenANewWindowQuitAndCloseTheWindow()
    {
        // QuitRecordingApp replaces the window manager, so the Exit command is counted instead of
        // closing the windows and ending the process.
        var (app, windowId) = await AppCircuit.StartAppAsync(() => new QuitRecordingApp());
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        // A content view on the window's active tab, so the menu commands have a container to run
        // on.
        await using var content = AppCircuit.BrainsView(app, windowId, out _, await AppCircuit.ActiveTabAsync(app, windowId));
        var menu = app.Services.GetRequiredService<ElectronMenuService>();
        await StartTests.WaitUntil(() => ElectronWindowManager.LastFocusedWindowId == windowId);

        Click(menu, "ExecuteCommand", "MainMenu.File.NewWindow");
        // The new window gets a higher id, and its URL carries the escaped /brains start route and
        // its own windowId.
        await StartTests.WaitUntil(() => ElectronStandIn.Windows.Any(w => w.Id > windowId && w.Url.EndsWith($"?startRoute=%2Fbrains&windowId={w.Id}")));

        // The new window may have taken focus, so the first window is focused again before Exit
        // and CloseWindow act on it.
        ElectronStandIn.FocusWindow(windowId);
        await StartTests.WaitUntil(() => ElectronWindowManager.LastFocusedWindowId == windowId);
        Click(menu, "ExecuteCommand", "MainMenu.File.Exit");
        // Exit only counts a quit here, so the first window is still open for the close command
        // that follows.
        await StartTests.WaitUntil(() => ((QuitRecordingWindowManager)app.Services.GetRequiredService<IWindowManager>()).Quits == 1);

        Click(menu, "ExecuteCommand", "MainMenu.File.CloseWindow");
        await StartTests.WaitUntil(() => ElectronStandIn.Windows.All(w => w.Id != windowId));
    }

    [Fact]
    public async Task TheTabCommandsOpenSwitchDuplicateAndMoveOutTheWindowsTabs()
    {
        using var app = await TabTests.StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var garden = TabTests.AddBrain(app, "Garden plans");
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{garden}", forceUseCurrentTab: false, activateTab: true);
        var gardenTab = window.Tabs.GetActiveTab()!;
        await using var content = AppCircuit.BrainsView(app, window.Id, out _, gardenTab);
        var menu = app.Services.GetRequiredService<ElectronMenuService>();
        ElectronStandIn.FocusWindow(window.Id);
        await StartTests.WaitUntil(() => ElectronWindowManager.LastFocusedWindowId == window.Id);
        // The live tab list of the manager, so the conditions below see tabs added and removed
        // later.
        var tabs = window.Tabs.Tabs;

        // A command runs on the focused window's active tab: the garden tab is made active before each.
        await RunOnGardenTabAsync("MainMenu.File.NewTab", () => tabs.Count == 2 && window.Tabs.GetActiveTab() == tabs[1] && tabs[1].IsBrainsListPageTab);
        await RunOnGardenTabAsync("MainMenu.File.OpenBrainsTab", () => tabs.Count == 3 && window.Tabs.GetActiveTab() == tabs[2] && tabs[2].IsBrainsListPageTab);
        // The new tabs' views are there too; only the tab active when the item is clicked runs it.
        var brainsTab = tabs[1];
        await using var brainsContent = AppCircuit.BrainsView(app, window.Id, out _, brainsTab);
        await using var otherBrainsContent = AppCircuit.BrainsView(app, window.Id, out _, tabs[2]);
        // From the garden tab at index 0, NextTab goes to index 1 and PreviousTab wraps around to
        // the last tab, index 2.
        await RunOnGardenTabAsync("MainMenu.File.NextTab", () => window.Tabs.GetActiveTab() == tabs[1]);
        await RunOnGardenTabAsync("MainMenu.File.PreviousTab", () => window.Tabs.GetActiveTab() == tabs[2]);
        // Duplicating the garden tab adds a fourth, active tab that is a different tab holding the
        // same brain.
        await RunOnGardenTabAsync("MainMenu.File.DuplicateTab", () => tabs.Count == 4 && window.Tabs.GetActiveTab() is { } copy
            && copy != gardenTab && copy.BrainId == garden);
        // The brains list is copied too, not replaced.
        await window.Tabs.ActivateTabAsync(brainsTab);
        Click(menu, "ExecuteCommand", "MainMenu.File.DuplicateTab");
        await StartTests.WaitUntil(() => tabs.Count == 5 && window.Tabs.GetActiveTab() is { IsBrainsListPageTab: true } copy && copy != brainsTab);
        // The window ids before the move let the single new window be picked out afterwards.
        var before = ElectronStandIn.Windows.Select(w => w.Id).ToList();
        await RunOnGardenTabAsync("MainMenu.File.MoveTabToNewWindow", () => !tabs.Contains(gardenTab));

        var popped = Assert.Single(ElectronStandIn.Windows, w => !before.Contains(w.Id));
        // The popped window opens at 130,130 with size 1000 by 700, and its URL carries the garden
        // brain's route escaped.
        Assert.Equal((130, 130, 1000, 700), (popped.X, popped.Y, popped.Width, popped.Height));
        Assert.Contains(Uri.EscapeDataString($"/brain/{garden}"), popped.Url);

        // Each command starts from the garden tab, so the expected active tab in each condition is
        // measured from index 0.
        async Task RunOnGardenTabAsync(string command, Func<bool> done)
        {
            await window.Tabs.ActivateTabAsync(gardenTab);
            Click(menu, "ExecuteCommand", command);
            await StartTests.WaitUntil(done);
        }
    }

    [Fact]
    public async Task TheHelpAndViewCommandsCheckForUpdatesOpenTheLogsKeepTheWindowOnTopOpenUnlockedDevToolsAndShowTheDemo()
    {
        using var app = await TabTests.StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        await using var content = AppCircuit.BrainsView(app, window.Id, out var container, window.Tabs.GetActiveTab());
        var menu = app.Services.GetRequiredService<ElectronMenuService>();
        var bridge = app.Services.GetRequiredService<IDekuBridge>();
        ElectronStandIn.FocusWindow(window.Id);
        await StartTests.WaitUntil(() => ElectronWindowManager.LastFocusedWindowId == window.Id);
        // The menu announces Always on Top as a checkbox; the tab answers with its state after each command.
        var onTop = false;
        var bus = app.Services.GetRequiredService<CircuitMessageBus>();
        bus.OnMessage += (_, m) =>
        {
            if (m.MessageType == "menu-state-update")
                onTop = JsonSerializer.Deserialize<MenuStateSnapshot>(m.Payload!)!.Items.Single().Checked;
        };
        // The catalog is announced with View.AlwaysOnTop alone, both as a command and as a
        // checkable item.
        bus.Publish(new CircuitMessage("menu-command-ids", JsonSerializer.Serialize(new MenuRegistration
        {
            CommandIds = ["View.AlwaysOnTop"], CheckableCommandIds = ["View.AlwaysOnTop"]
        }), 0, CircuitMessageSource.ClientHost));

        // Opening the tab's dev tools before access is unlocked must leave them shut. This is
        // asserted further down.
        Click(menu, "ExecuteCommand", "MainMenu.Debug.OpenActiveTabDevTools");
        Click(menu, "ExecuteCommand", "MainMenu.Help.CheckForUpdate");
        // With no update to apply, the check ends in a notification that the version is current,
        // and the page is not replaced.
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<VulcanClientInfo>().Notifications.Any(n => n.Description == "You have the latest version."));
        // Nothing to apply: the view keeps its page.
        Assert.DoesNotContain("Proceeding with the update", container.Markup);
        Click(menu, "ExecuteCommand", "MainMenu.Help.OpenLogDirectory");
        // The log directory is the Logs folder under the app's AppData path, and it must be the
        // last path opened.
        await StartTests.WaitUntil(() => ElectronStandIn.Opened.LastOrDefault() == Path.Combine(app.AppData, "Logs"));
        // The dev tools stay shut while they are locked (the commands run in order).
        Click(menu, "ExecuteCommand", "MainMenu.Debug.OpenMainWindowDevTools");
        Click(menu, "ExecuteCommand", "View.AlwaysOnTop");
        // The commands run in order, so once Always on Top has taken effect both in the window and
        // in the checkbox, the two earlier dev tools commands are done. That makes the closed
        // state asserted next final.
        await StartTests.WaitUntil(() => window.Snapshot()!.AlwaysOnTop && onTop);
        Assert.False(window.Snapshot()!.DevToolsOpen || window.ViewOf(window.Tabs.GetActiveTab()!)!.DevToolsOpen);
        // TryEnableDevToolsAccess accepts the password GenerateDevToolsPassword makes for the same
        // account name, and after that the dev tools commands open the tools.
        Assert.True(bridge.TryEnableDevToolsAccess("ada@example.org", bridge.GenerateDevToolsPassword("ada@example.org")));
        Click(menu, "ExecuteCommand", "MainMenu.Debug.OpenMainWindowDevTools");
        await StartTests.WaitUntil(() => window.Snapshot()!.DevToolsOpen);
        Click(menu, "ExecuteCommand", "MainMenu.Debug.OpenActiveTabDevTools");
        await StartTests.WaitUntil(() => window.ViewOf(window.Tabs.GetActiveTab()!)!.DevToolsOpen);
        Click(menu, "ExecuteCommand", "MainMenu.Help.ShowVenusDemoPage");
        // The demo command leaves the window with exactly one tab, routed to /venus and active.
        await StartTests.WaitUntil(() => window.Tabs.Tabs is [{ CustomRoute: "/venus" }] && window.Tabs.GetActiveTab() == window.Tabs.Tabs[0]);
    }

    /// <summary>The menu shows a command's first bound key combination in the native menu's accelerator form.</summary>
    [Theory]
    [InlineData("z", false, true, true, false, "Control+Shift+Z")]
    [InlineData("ArrowLeft", true, false, false, false, "Alt+Left")]
    [InlineData(" ", false, false, false, false, "Space")]
    [InlineData("F5", false, true, false, true, "Super+Control+F5")]
    public void AKeyBindingBecomesAnAccelerator(string key, bool alt, bool control, bool shift, bool meta, string accelerator)
    {
        // The first binding has an empty key and is skipped, so the accelerator comes from the
        // second. In the data, "z" with Control and Shift gives Control+Shift+Z, ArrowLeft becomes
        // Left, a space becomes Space, and Meta becomes Super, placed first.
        var bindings = new List<KeyboardInputBinding>
        {
            new() { Key = "" },
            new() { Key = key, Alt = alt, Control = control, Shift = shift, Meta = meta }
        };

        Assert.Equal(accelerator, ElectronAcceleratorConverter.GetFirstAccelerator(bindings));
    }

    /// <summary>A native menu item's click, as the macOS menu runs it.</summary>
    private static void Click(ElectronMenuService menu, string handler, params object[] args) =>
        typeof(ElectronMenuService).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(menu, args);

    /// <summary>
    /// The program with its window manager's quit (CloseAllWindowsAndExitAsync) counted instead of run: the real one
    /// closes the windows of every program started in this test process, quits the host they share and ends the
    /// process five seconds later.
    /// </summary>
    private sealed class QuitRecordingApp() : DekutronApp(null)
    {
        /// <summary>
        /// ConfigureTestServices runs after the app's own registrations, so resolving
        /// IWindowManager yields the singleton added here.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureTestServices(services => services.AddSingleton<IWindowManager, QuitRecordingWindowManager>());
        }
    }

    /// <summary>
    /// All other behaviour comes from ElectronWindowManager. Only the explicit
    /// IWindowManager.CloseAllWindowsAndExitAsync is replaced, so calls made through the interface
    /// count instead of quitting.
    /// </summary>
    private sealed class QuitRecordingWindowManager(IPersistentApplicationState state) : ElectronWindowManager(state), IWindowManager
    {
        public int Quits { get; private set; }

        Task IWindowManager.CloseAllWindowsAndExitAsync()
        {
            Quits++;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds the shared fixture of a fresh app with one window. Its brain holds two types (Herb
    /// with an icon), two tags, two pins and the thought Basil tagged Green. The content circuit is
    /// rendered on Basil's page, in edit mode when editNotes is set. The forced pushes from focus
    /// and tab activation are let in before the content view opens, so they do not mix with the
    /// pushes the tests count.
    /// </summary>
    private static async Task<Kitchen> KitchenAsync(bool editNotes = false)
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        // The window's focus and its first tab's activation each force a fresh push from the active tab's container:
        // both are in before the content view opens. The focus is the host's event, polled by whichever program of
        // the test run asks first (at most 1.25 s after the window opened), and may have come in before this watch.
        var (focused, activated) = (false, false);
        // The handler is attached before the window page renders, so the tab activation it raises
        // cannot be missed.
        app.Services.GetRequiredService<CircuitMessageBus>().OnMessage += (_, m) =>
        {
            focused |= m.MessageType == "window-focused" && m.WindowId == windowId;
            activated |= m.MessageType == "tab-activated" && m.WindowId == windowId;
        };
        var brainId = DeepLinkTests.NewBrain(app, "Kitchen");
        var folder = Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString());
        // Herb has an icon: a picture attached to it.
        var herb = new Thought
        {
            Id = Guid.NewGuid(), Name = "Herb", Kind = ThoughtKind.Type,
            IconImageRequest = new ImageRequest { RequestType = ImageRequestType.AttachmentId, Path = "herb.png" }
        };
        var spice = new Thought { Id = Guid.NewGuid(), Name = "Spice", Kind = ThoughtKind.Type };
        var green = new Thought { Id = Guid.NewGuid(), Name = "Green", Kind = ThoughtKind.Tag };
        var fresh = new Thought { Id = Guid.NewGuid(), Name = "Fresh", Kind = ThoughtKind.Tag };
        var basil = new Thought { Id = Guid.NewGuid(), Name = "Basil", TagIds = [green.Id] };
        var brainFile = BrainFile.Load(folder)!;
        brainFile.Thoughts.AddRange([herb, spice, green, fresh, basil]);
        brainFile.Pins.AddRange([spice.Id, basil.Id]);
        // The picture's bytes are written next to the brain file under the name that both the icon
        // request and the attachment use.
        File.WriteAllBytes(Path.Combine(folder, "herb.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        brainFile.Attachments.Add(new Attachment
        {
            Id = Guid.NewGuid(), BrainId = brainId, SourceId = herb.Id, SourceEntityType = Attachment.EntityType.IconAttachment,
            Location = "herb.png", FileModificationDateTime = DateTime.UtcNow
        });
        // Saved before any content circuit opens, so the brain page loads the new thoughts, pins
        // and attachment.
        brainFile.Save(folder);
        var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        await StartTests.WaitUntil(() => activated);
        // At most 15 waits of 100 ms. The focus message may have arrived before the handler was
        // attached, so its absence does not stop the setup.
        for (var i = 0; i < 15 && !focused; i++)
            await Task.Delay(100);
        var content = new AppCircuit(app, $"/brain/{brainId}/{basil.Id}{(editNotes ? "/edit/true" : "")}?poolView=true&windowId={windowId}");
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        // The content view stands for the window's active tab, so its container is the focused
        // tab's container that the menu talks to.
        content.Service<TabState>().SetProxyTabState((await AppCircuit.ActiveTabAsync(app, windowId)).TabState);
        var page = content.Render<Dekutron.Pages.BrainView.BrainPage>(p => p
            .Add(x => x.BrainIdString, brainId.ToString()).Add(x => x.ThoughtIdString, basil.Id.ToString()).Add(x => x.EnterEditMode, editNotes));
        var brainPage = page.FindComponent<VulcanShared.Pages.BrainView.BrainPage>();
        // Basil's page has finished loading once ActionThought is set, and the brain context is
        // only taken after that.
        await StartTests.WaitUntil(() => brainPage.Instance.ActionThought != null);
        return new Kitchen(app, windowId, window, content, page.FindComponent<DekutronContainer>(), brainPage.Instance.BrainContext!,
            folder, basil, herb, spice, green, fresh);
    }

    private sealed class Kitchen : IAsyncDisposable
    {
        private readonly AppCircuit _window, _content;
        private readonly string _folder;
        private readonly CircuitMessageBus _bus;

        public Kitchen(DekutronApp app, int windowId, AppCircuit window, AppCircuit content, IRenderedComponent<DekutronContainer> container,
            BrainContext brain, string folder, Thought basil, Thought herb, Thought spice, Thought green, Thought fresh)
        {
            (App, WindowId, _window, _content, Container, Brain, _folder) = (app, windowId, window, content, container, brain, folder);
            (Basil, Herb, Spice, Green, Fresh) = (basil, herb, spice, green, fresh);
            // Subscribing in the constructor collects every state and labels push from here on,
            // including those from the first Register.
            _bus = app.Services.GetRequiredService<CircuitMessageBus>();
            _bus.OnMessage += OnMessage;
        }

        public DekutronApp App { get; }
        public int WindowId { get; }
        public IRenderedComponent<DekutronContainer> Container { get; }
        public BrainContext Brain { get; }
        public Thought Basil { get; }
        public Thought Herb { get; }
        public Thought Spice { get; }
        public Thought Green { get; }
        public Thought Fresh { get; }
        /// <summary>
        /// Raw JSON payloads in arrival order. Both lists are guarded by locking the list itself,
        /// because the bus handler may append while a test reads.
        /// </summary>
        public List<string> Pushes { get; } = [];
        public List<string> Labels { get; } = [];

        /// <summary>Announces the menu's catalog, as the menu does when it is set up or asked.</summary>
        public void Register() => _bus.Publish(new CircuitMessage("menu-command-ids", JsonSerializer.Serialize(new MenuRegistration
        {
            CommandIds = [.. CommandIds], DynamicListIds = [.. ListIds]
        }), 0, CircuitMessageSource.ClientHost));

        /// <summary>
        /// Each poll deserializes every push so far and keeps the latest one matching condition, so
        /// a push that arrived before the call can also satisfy it.
        /// </summary>
        public async Task<MenuStateSnapshot> NextSnapshotAsync(Func<MenuStateSnapshot, bool> condition)
        {
            MenuStateSnapshot? found = null;
            await StartTests.WaitUntil(() =>
            {
                lock (Pushes)
                    found = Pushes.Select(p => JsonSerializer.Deserialize<MenuStateSnapshot>(p)!).LastOrDefault(condition);
                return found != null;
            });
            return found!;
        }

        public string Folder => _folder;

        /// <summary>
        /// Reloads the brain file on every call, so it shows what has reached disk, not the
        /// in-memory state.
        /// </summary>
        public Thought Saved() => BrainFile.Load(_folder)!.Thoughts.Single(t => t.Id == Basil.Id);

        private void OnMessage(object? sender, CircuitMessage message)
        {
            // Any other message type is ignored.
            var list = message.MessageType switch { "menu-state-update" => Pushes, "undo-redo-labels-update" => Labels, _ => null };
            if (list != null)
                lock (list)
                    list.Add(message.Payload!);
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribes first so no handler runs while the circuits and then the app are being
            // disposed.
            _bus.OnMessage -= OnMessage;
            await _content.DisposeAsync();
            await _window.DisposeAsync();
            App.Dispose();
        }
    }
}
