using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TheBrain.Client;
using TheBrain.Core;
using VulcanShared;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>
/// New windows, moving tabs between windows and the saved layout: the program started as Program joins it, each
/// window's page (WindowPage) rendered as its circuit renders it, and the stand-in as the host.
/// </summary>
[Collection(nameof(DekutronApp))]
public class WindowLayoutTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public WindowLayoutTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task NewWindowOpensAtItsBoundsAndADraggedTabMovesIntoTheWindowUnderThePointOrPopsOut()
    {
        using var app = await LayoutApp.StartAsync();
        await using var first = await app.OpenNewWindowAsync(100, 100, 1000, 700, "/brains");
        await using var second = await app.OpenNewWindowAsync(1100, 100, 800, 700, "/brains");
        Assert.Equal((100, 100, 1000, 700), Bounds(first.Snapshot()!));
        Assert.EndsWith($"?startRoute=%2Fbrains&windowId={first.Id}", first.Snapshot()!.Url);
        var garden = app.AddBrain("Garden plans");
        await first.Tabs.NavigateAndUpdateTabsAsync($"/brain/{garden}", forceUseCurrentTab: false, activateTab: true);
        var tab = first.Tabs.GetActiveTab()!;
        await first.Tabs.CreateBrainsTabAsync(activateTab: false);
        var focused = Guid.NewGuid();
        tab.TabState.FocusedId = focused;
        var view = first.ViewOf(tab)!.Id;

        // The tab is dragged out of the first window's tab strip, over the second window and back, and dropped on the
        // second, its last drag event and the drop sent at once as the browser sends them.
        await first.DragTabAsync("Garden plans", 1500, 400, "ondrag");
        Assert.True(second.Snapshot()!.TabBarHighlighted);
        await first.DragTabAsync("Garden plans", 500, 400, "ondrag");
        Assert.False(second.Snapshot()!.TabBarHighlighted);
        await first.DragTabAsync("Garden plans", 1500, 400, "ondrag", "ondragend");
        Assert.False(second.Snapshot()!.TabBarHighlighted);

        Assert.Equal([false, true], second.Tabs.Tabs.Select(t => t == tab));
        Assert.Same(tab, second.Tabs.GetActiveTab());
        Assert.Equal(focused, tab.TabState.FocusedId);
        Assert.Equal((view, second.Id, true), (second.ViewOf(tab)!.Id, second.ViewOf(tab)!.WindowId, second.ViewOf(tab)!.Shown));
        Assert.False(second.ShownViewOf(second.Tabs.Tabs[0]));
        Assert.True(Assert.Single(first.Tabs.Tabs).IsBrainsListPageTab);
        Assert.True(first.ShownViewOf(first.Tabs.Tabs[0]));

        // Dropped off every window, it opens in a new one there.
        var before = app.WindowIds();
        await second.DragTabAsync("Garden plans", 1850, 1000, "ondragend");

        var poppedId = Assert.Single(app.WindowIds().Except(before));
        await using var popped = await app.OpenWindowPageAsync(poppedId);
        var poppedTab = Assert.Single(popped.Tabs.Tabs);
        Assert.Equal((garden, focused), (poppedTab.BrainId, poppedTab.TabState.FocusedId));
        Assert.Equal((1850, 1000, 800, 700), Bounds(popped.Snapshot()!));
        Assert.DoesNotContain(second.Tabs.Tabs, t => t.Id == tab.Id);
    }

    [Fact]
    public async Task TheNextStartRestoresEverySavedWindowWithItsBoundsAndTabsInOrderAndTheActiveTabFirst()
    {
        string home;
        Guid garden, recipes, thought = Guid.NewGuid();
        using (var app = await LayoutApp.StartAsync())
        {
            home = app.Home;
            garden = app.AddBrain("Garden plans");
            recipes = app.AddBrain("Recipes");
            await using var first = await app.OpenFirstWindowAsync();
            await first.Tabs.NavigateAndUpdateTabsAsync($"/brain/{garden}/{thought}", forceUseCurrentTab: false, activateTab: true);
            await first.Tabs.CreateBrainsTabAsync(activateTab: false);
            first.Tabs.ReorderTab(1, 0);
            await using var second = await app.OpenNewWindowAsync(1000, 200, 900, 700, $"/brain/{recipes}");
            app.Window(first.Id).SetBounds(new Rectangle { X = 40, Y = 30, Width = 1100, Height = 750 });

            await WaitUntil(() => app.SavedWindows() is [{ X: 40, Y: 30, Width: 1100, Height: 750, TabStates.Count: 2 }, { X: 1000, TabStates.Count: 1 }]);
            Assert.True(await app.Services.GetRequiredService<ElectronStartup>().ExitApplicationAsync(true, false));
        }

        using var next = await LayoutApp.StartAsync(home);
        await using var restored = await next.OpenFirstWindowAsync();

        Assert.Equal((40, 30, 1100, 750), Bounds(restored.Snapshot()!));
        Assert.Equal([Guid.Empty, garden], restored.Tabs.Tabs.Select(t => t.BrainId));
        Assert.Same(restored.Tabs.Tabs[1], restored.Tabs.GetActiveTab());
        Assert.Equal($"/brain/{garden}/{thought}", restored.Pool.GetSlotForTab(restored.Tabs.Tabs[1].Id)!.PendingRoute);
        await WaitUntil(() => next.WindowIds().Count == 2);
        var secondId = next.WindowIds().Max();
        Assert.EndsWith($"?windowId={secondId}", next.Snapshot(secondId)!.Url);
        Assert.Equal((1000, 200, 900, 700), Bounds(next.Snapshot(secondId)!));
        await using var secondRestored = await next.OpenWindowPageAsync(secondId);
        Assert.Equal([recipes], secondRestored.Tabs.Tabs.Select(t => t.BrainId));
    }

    [Fact]
    public async Task AWindowOnTopAtQuitOpensOnTopAtTheNextStart()
    {
        string home;
        using (var app = await LayoutApp.StartAsync())
        {
            home = app.Home;
            await using var window = await app.OpenFirstWindowAsync();
            ElectronStandIn.FocusWindow(window.Id);
            await app.Services.GetRequiredService<IDekuBridge>().ToggleAlwaysOnTopAsync();
            await WaitUntil(() => app.SavedWindows() is [{ IsAlwaysOnTop: true }]);
            var writes = app.CountStateWrites();

            // Quit and the last window's close end with this forced save, which asks no window (closing the host's
            // last window here would quit the host stand-in that every app of the test run shares).
            await app.State.PersistAsync(force: true);
            await WaitUntil(() => app.CountStateWrites() > writes);
            Assert.True(await app.Services.GetRequiredService<ElectronStartup>().ExitApplicationAsync(true, false));
        }

        using var next = await LayoutApp.StartAsync(home);
        Assert.True(next.Snapshot(next.FirstWindowId)!.AlwaysOnTop);
    }

    [Fact]
    public async Task SavedBoundsOutsideEveryDisplayAreMovedOntoThePrimaryOneAndCascaded()
    {
        using var app = await LayoutApp.StartAsync(saved:
        [
            new() { X = 5000, Y = 3000, Width = 1200, Height = 800 },
            new() { X = -300, Y = 500, Width = 1000, Height = 600 },
            new() { X = -4000, Y = -4000, Width = 2000, Height = 1400 }
        ]);
        await app.Services.GetRequiredService<StartupChecksService>().PerformStartupChecksAsync();

        await WaitUntil(() => app.WindowIds().Count == 3);
        var windows = app.WindowIds().Order().Select(id => Bounds(app.Snapshot(id)!)).ToList();
        // The primary work area is 1920x1040: off-screen windows are centred on it, at most 80 % of it, each
        // further one 30 px lower and to the right; a window that overlaps a display keeps its place.
        Assert.Equal([(360, 120, 1200, 800), (-300, 500, 1000, 600), (222, 134, 1536, 832)], windows);
    }

    [Fact]
    public async Task SavedWindowsOpenAtOnceWhenTheStartUpChecksFinishedBeforeThePostStartupStep()
    {
        using var app = await LayoutApp.StartAsync(saved: [new() { X = 100, Y = 100, Width = 800, Height = 600 },
            new() { X = 900, Y = 100, Width = 800, Height = 600 }], checksFirst: true);

        await WaitUntil(() => app.WindowIds().Count == 2);
    }

    [Fact]
    public async Task MovesOfOneDragAreSavedOnceAfterTheWindowStopsWithTheLastBounds()
    {
        using var app = await LayoutApp.StartAsync();
        await using var window = await app.OpenFirstWindowAsync();
        var native = app.Window(window.Id);
        native.SetBounds(new Rectangle { X = 10, Y = 10, Width = 1000, Height = 700 });
        await WaitUntil(() => app.SavedWindows() is [{ X: 10 }]);
        var writes = app.CountStateWrites();

        for (var x = 20; x <= 300; x += 20)
        {
            native.SetPosition(x, 10);
            await Task.Delay(40);
            Assert.Equal(writes, app.CountStateWrites());
        }

        await WaitUntil(() => app.SavedWindows() is [{ X: 300, Y: 10 }]);
        // Longer than both debounces (150 ms after the last move, 500 ms after the last save request).
        await Task.Delay(1000);
        Assert.Equal(writes + 1, app.CountStateWrites());
    }

    private static (int, int, int, int) Bounds(WindowSnapshot w) => (w.X, w.Y, w.Width, w.Height);

    private static Task WaitUntil(Func<bool> condition) => StartTests.WaitUntil(condition);

    /// <summary>
    /// A program started on its own (the window manager's statics are then this instance's), by a user who accepted
    /// the licence agreement before, with the saved windows given; its writes of the saved layout are counted.
    /// </summary>
    internal sealed class LayoutApp : DekutronApp
    {
        private readonly bool _checksFirst;

        private LayoutApp(string? home, List<PersistentWindowState>? saved, bool checksFirst) : base(home, appData => Prepare(appData, saved))
        {
            _checksFirst = checksFirst;
        }

        /// <summary>With checksFirst the start-up checks run as the host starts, before its first window is there.</summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            if (_checksFirst)
                builder.ConfigureServices(services => services.AddHostedService<ChecksFirst>());
        }

        private sealed class ChecksFirst(StartupChecksService checks) : IHostedService
        {
            public Task StartAsync(CancellationToken cancellationToken) => checks.PerformStartupChecksAsync();

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        public ElectronWindowManager WindowManager => (ElectronWindowManager)Services.GetRequiredService<IWindowManager>();

        public ElectronPersistentApplicationState State => (ElectronPersistentApplicationState)Services.GetRequiredService<IPersistentApplicationState>();

        /// <summary>This program's windows in the host.</summary>
        public HashSet<int> WindowIds() => ElectronStandIn.Windows.Select(w => w.Id).Where(id => id >= FirstWindowId).ToHashSet();

        public int FirstWindowId { get; private set; }

        public static async Task<LayoutApp> StartAsync(string? home = null, List<PersistentWindowState>? saved = null, bool checksFirst = false)
        {
            var before = ElectronStandIn.Windows.Select(w => w.Id).DefaultIfEmpty(0).Max();
            var app = new LayoutApp(home, saved, checksFirst);
            var startup = app.Services.GetRequiredService<ElectronStartup>();
            await WaitUntil(() => startup.IsStartupFinished && ElectronStandIn.Windows.Any(w => w.Id > before));
            app.FirstWindowId = ElectronStandIn.Windows.Where(w => w.Id > before).Min(w => w.Id);
            _ = app.WindowManager;
            // The post-startup step marks the first window for its saved tabs before its page loads.
            await WaitUntil(() => app.State.IsWindowPendingTabRestore(app.FirstWindowId));
            return app;
        }

        /// <summary>The first window's page loads and its first view runs the start-up checks, as the loading page does.</summary>
        public async Task<LayoutWindow> OpenFirstWindowAsync()
        {
            var window = await OpenWindowPageAsync(FirstWindowId, waitForTab: false);
            await Services.GetRequiredService<StartupChecksService>().PerformStartupChecksAsync();
            await WaitUntil(() => !State.IsWindowPendingTabRestore(FirstWindowId) && window.Tabs.Tabs.Count > 0
                && window.ShownViewOf(window.Tabs.GetActiveTab()));
            return window;
        }

        public async Task<LayoutWindow> OpenNewWindowAsync(double x, double y, double width, double height, string startRoute)
        {
            var before = WindowIds();
            await WindowManager.CreateNewWindowAsync(x, y, width, height, startRoute);
            return await OpenWindowPageAsync(Assert.Single(WindowIds().Except(before)));
        }

        /// <summary>The window's page (WindowPage) rendered as its circuit renders it.</summary>
        public async Task<LayoutWindow> OpenWindowPageAsync(int windowId, bool waitForTab = true)
        {
            // The circuit's own service provider would build it from the same singletons.
            WindowManager.GetOrCreateWindowTabManager(windowId, Services);
            var context = new BunitContext();
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            context.Services.AddScoped<ElectronCircuitContext>();
            context.Services.AddScoped<ICircuitContext>(sp => sp.GetRequiredService<ElectronCircuitContext>());
            context.Services.AddScoped<TabState>();
            context.Services.AddFallbackServiceProvider(Services);
            // The first window loads the root page, which sends it on to /window for its id.
            var query = new Uri(Snapshot(windowId)!.Url).Query;
            context.Services.GetRequiredService<NavigationManager>().NavigateTo(
                "/window" + (query.Contains("windowId=") ? query : $"?windowId={windowId}"));
            var window = new LayoutWindow(this, windowId, context, context.Render<WindowPage>());
            if (waitForTab)
            {
                await WaitUntil(() => window.Tabs.Tabs.Count > 0 && window.ShownViewOf(window.Tabs.GetActiveTab())
                    && !State.IsWindowPendingTabRestore(windowId));
            }
            return window;
        }

        public WindowSnapshot? Snapshot(int windowId) => ElectronStandIn.Windows.FirstOrDefault(w => w.Id == windowId);

        public BrowserWindow Window(int windowId) => Electron.WindowManager.BrowserWindows.Single(w => w.Id == windowId);

        public Guid AddBrain(string name)
        {
            var brainId = Guid.NewGuid();
            new BrainFile { Id = brainId, Name = name }.Save(Path.Combine(Brains, Guid.Empty.ToString(), brainId.ToString()));
            return brainId;
        }

        /// <summary>The saved windows as the next start reads them.</summary>
        public List<PersistentWindowState> SavedWindows() =>
            ElectronPersistentApplicationState.LoadStoredWindowStates(Services.GetRequiredService<CoreConfiguration>());

        public long CountStateWrites()
        {
            using var connection = Open(AppData);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM StateWrites";
            return (long)command.ExecuteScalar()!;
        }

        private static void Prepare(string appData, List<PersistentWindowState>? saved)
        {
            using var connection = Open(appData);
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS MetaSettings (Name TEXT PRIMARY KEY, Value TEXT);
                INSERT OR REPLACE INTO MetaSettings VALUES ('deku.acceptedEulaVersion', '"1"');
                CREATE TABLE IF NOT EXISTS StateWrites (At TEXT);
                CREATE TRIGGER IF NOT EXISTS StateInserted AFTER INSERT ON MetaSettings WHEN NEW.Name = 'application.state.deku'
                    BEGIN INSERT INTO StateWrites VALUES (datetime('now')); END;
                CREATE TRIGGER IF NOT EXISTS StateUpdated AFTER UPDATE ON MetaSettings WHEN NEW.Name = 'application.state.deku'
                    BEGIN INSERT INTO StateWrites VALUES (datetime('now')); END;
                """;
            command.ExecuteNonQuery();
            if (saved != null)
            {
                command.CommandText = "INSERT OR REPLACE INTO MetaSettings VALUES ('application.state.deku', @value)";
                command.Parameters.AddWithValue("@value", Newtonsoft.Json.JsonConvert.SerializeObject(saved));
                command.ExecuteNonQuery();
            }
        }

        private static SqliteConnection Open(string appData)
        {
            Directory.CreateDirectory(Path.Combine(appData, "MetaDB"));
            var connection = new SqliteConnection($"Data Source={Path.Combine(appData, "MetaDB", "WelreLioMeta.db")};Pooling=False");
            connection.Open();
            return connection;
        }
    }

    internal sealed class LayoutWindow(LayoutApp app, int id, BunitContext context, IRenderedComponent<WindowPage> page) : IAsyncDisposable
    {
        public int Id { get; } = id;

        /// <summary>Drag events of the named tab of the window's tab strip at a screen position, each sent without waiting for the last.</summary>
        public Task DragTabAsync(string name, double screenX, double screenY, params string[] eventNames) => page.InvokeAsync(() =>
            Task.WhenAll(eventNames.Select(e => page.FindAll(".tab").Single(t => t.QuerySelector("span")!.TextContent == name)
                .TriggerEventAsync(e, new DragEventArgs { ScreenX = screenX, ScreenY = screenY })).ToList()));

        public ElectronWindowTabManager Tabs => app.WindowManager.GetWindowTabManager(Id)!;

        public ElectronWebViewPoolManager Pool => Tabs.WebViewPoolManager!;

        public WindowSnapshot? Snapshot() => app.Snapshot(Id);

        public ViewSnapshot? ViewOf(IBrainTab? tab)
        {
            if (tab == null) return null;
            var slot = app.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>().GetSlotForTab(tab.Id);
            return slot == null ? null : ElectronStandIn.Views.FirstOrDefault(v => v.Id == slot.BrowserViewId);
        }

        public bool ShownViewOf(IBrainTab? tab) => ViewOf(tab) is { Shown: true } view && view.WindowId == Id;

        public ValueTask DisposeAsync() => context.DisposeAsync();
    }
}
