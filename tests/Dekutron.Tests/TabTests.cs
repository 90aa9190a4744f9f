/*
 * Integration tests for tabs, the view pool and window closing, driven both through
 * ElectronWindowTabManager and by clicking the rendered tab strip and toolbar. StartAsync gives
 * each test its own TabApp, and TabWindow.OpenAsync creates a window and its tab manager, then
 * renders WindowPage in a bUnit context that falls back to the app's services. Results are read
 * from pool slots and from ElectronStandIn's windows and views. Rendering and host events arrive
 * asynchronously, so most checks poll with WaitUntil instead of asserting at once.
 */
using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using Dekutron.WebEmbed;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>
/// Tabs, the view pool and closing windows: the program started as Program joins it, each window's page
/// (WindowPage with its toolbar) rendered as its circuit would render it, and the stand-in as the host.
/// </summary>
[Collection(nameof(DekutronApp))]
public class TabTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public TabTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task TabStripShowsTheTabsAndItsClicksActivateCloseAndDriveTheWindow()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var brainId = AddBrain(app, "Garden plans");
        // Navigating from the window's initial Brains tab replaces that tab with the brain, and
        // the next call then adds a Brains tab after it.
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{brainId}", forceUseCurrentTab: false, activateTab: true);
        await window.Tabs.CreateBrainsTabAsync(activateTab: true);

        // Garden plans comes first, and the Brains tab added last is the active one.
        await WaitUntil(() => window.TabTitles() == "Garden plans|*Brains");
        // The brain has no thumbnail: its icon's 404 turns it into the logo the Brains tab shows.
        await window.Page.InvokeAsync(() => window.Page.FindAll(".tab img")[0].TriggerEventAsync("onerror", new Microsoft.AspNetCore.Components.Web.ErrorEventArgs()));
        Assert.Equal(["/images/logo-icon.png", "/images/logo-icon.png"], window.Page.FindAll(".tab img").Select(i => i.GetAttribute("src")));
        // Found and clicked in one go on the renderer, so a re-render in between cannot drop the handler.
        await window.Page.InvokeAsync(() => window.Page.FindAll(".tab")[0].Click());
        // Clicking the first tab makes it active and shows only its view.
        await WaitUntil(() => window.TabTitles() == "*Garden plans|Brains"
            && window.ShownViewOf(window.Tabs.Tabs[0]) && !window.ShownViewOf(window.Tabs.Tabs[1]));

        // Closing the active Garden plans tab leaves the Brains tab, which becomes active and
        // shown.
        await window.Page.InvokeAsync(() => window.Page.FindAll(".tab-close")[0].Click());
        await WaitUntil(() => window.TabTitles() == "*Brains" && window.ShownViewOf(window.Tabs.Tabs[0]));

        await window.Page.InvokeAsync(() => window.Page.Find("button[title=Maximize]").Click());
        // The button's icon follows the window once the host reports it maximized.
        await WaitUntil(() => window.Snapshot()?.Maximized == true && window.Page.FindAll("button[title=Maximize] .fa-window-restore").Count == 1);
        await window.Page.InvokeAsync(() => window.Page.Find("button[title=Minimize]").Click());
        await WaitUntil(() => window.Snapshot()?.Minimized == true);
        await window.Page.InvokeAsync(() => window.Page.Find("button[title=Close]").Click());
        // Snapshot returns null once ElectronStandIn no longer lists the window.
        await WaitUntil(() => window.Snapshot() == null);
    }

    [Fact]
    public async Task ClosingTheActiveTabActivatesItsLeftNeighbourOrTheNewFirstTab()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var a = window.Tabs.Tabs[0];
        var b = await window.Tabs.CreateBrainsTabAsync(activateTab: true);
        var c = await window.Tabs.CreateBrainsTabAsync(activateTab: true);
        // The tabs are in the order a, b, c, and b is made active so that its left neighbour is a.
        await window.Tabs.ActivateTabAsync(b!);

        await window.Tabs.RemoveTabAsync(b!.Id);
        Assert.Same(a, window.Tabs.GetActiveTab());

        // a is now first, so it has no left neighbour, and c, which has become the new first tab,
        // is activated and shown.
        await window.Tabs.RemoveTabAsync(a.Id);
        Assert.Same(c, window.Tabs.GetActiveTab());
        Assert.True(window.ShownViewOf(c!));
    }

    [Fact]
    public async Task ClosingTheLastBrainTabReplacesItWithABrainsTab()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var brainId = AddBrain(app, "Recipes");
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{brainId}", forceUseCurrentTab: false, activateTab: true);
        var brainTab = Assert.Single(window.Tabs.Tabs);

        // The only tab is a brain tab, so it is replaced by a Brains tab and the window stays
        // open.
        await window.Tabs.RemoveTabAsync(brainTab.Id);

        var brainsTab = Assert.Single(window.Tabs.Tabs);
        Assert.True(brainsTab.IsBrainsListPageTab);
        Assert.Same(brainsTab, window.Tabs.GetActiveTab());
        Assert.True(window.ShownViewOf(brainsTab));
        Assert.NotNull(window.Snapshot());
    }

    [Fact]
    public async Task ClosingTheOnlyBrainsTabClosesTheWindow()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);

        // Removing the only tab when it is already a Brains tab closes the window, and its tab
        // manager is dropped as well.
        await window.Tabs.RemoveTabAsync(window.Tabs.Tabs[0].Id);

        await WaitUntil(() => window.Snapshot() == null && app.WindowManager.GetWindowTabManager(window.Id) == null);
    }

    [Fact]
    public async Task NavigatingReplacesTheBrainsTabOrAddsATabAndEachViewLoadsTheLoadingPageForItsRoute()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var garden = AddBrain(app, "Garden plans");
        var recipes = AddBrain(app, "Recipes");

        // Garden replaces the initial Brains tab, recipes is added as a second tab, and
        // forceUseCurrentTab then turns the active recipes tab into Brains.
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{garden}", forceUseCurrentTab: false, activateTab: true);
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{recipes}", forceUseCurrentTab: false, activateTab: true);
        await window.Tabs.NavigateAndUpdateTabsAsync("/brains", forceUseCurrentTab: true, activateTab: true);

        Assert.Equal(["Garden plans", "Brains"], window.Tabs.Tabs.Select(t => t.IsBrainsListPageTab ? "Brains" : t.BrainName));
        // The garden tab is inactive, so its route stays pending in its slot and its view waits at
        // the loading page for that slot.
        var gardenSlot = window.Pool.GetSlotForTab(window.Tabs.Tabs[0].Id)!;
        Assert.Equal($"/brain/{garden}", gardenSlot.PendingRoute);
        Assert.Contains($"/loading?poolView=true&windowId={window.Id}&slotId={gardenSlot.GlobalSlotId}", window.ViewOf(window.Tabs.Tabs[0])!.Url);
        Assert.True(window.ShownViewOf(window.Tabs.Tabs[1]));
        Assert.False(window.ShownViewOf(window.Tabs.Tabs[0]));
    }

    [Fact]
    public async Task ReloadingACrashedTabReplacesItWithAFreshTabForItsRoute()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var brainId = AddBrain(app, "Garden plans");
        await window.Tabs.NavigateAndUpdateTabsAsync($"/brain/{brainId}", forceUseCurrentTab: false, activateTab: true);
        var crashed = window.Tabs.Tabs[0];
        var slot = window.Pool.GetSlotForTab(crashed.Id)!;
        // The content page recorded its route in the slot when it navigated there.
        slot.CurrentRoute = $"/brain/{brainId}";

        // replaceTab=true makes the loading page swap the slot's tab for a fresh one at
        // CurrentRoute, with the brain name taken from the saved brain file.
        await using var reload = window.RenderPoolView<LoadingPage>($"/loading?poolView=true&windowId={window.Id}&slotId={slot.GlobalSlotId}&replaceTab=true");

        await WaitUntil(() => window.Tabs.Tabs.Count == 1 && window.Tabs.Tabs[0] != crashed);
        var fresh = window.Tabs.Tabs[0];
        Assert.Equal((brainId, "Garden plans"), (fresh.BrainId, fresh.BrainName));
        Assert.Same(fresh, window.Tabs.GetActiveTab());
        Assert.True(window.ShownViewOf(fresh));
    }

    [Fact]
    public async Task AWindowPageThatTakesItsWindowIdFromTheSessionShowsThatWindowsTabChanges()
    {
        using var app = await StartAsync();
        // Two windows are opened: the page's URL names the first, but the session-storage lookup
        // answers with the second.
        var queried = await app.WindowManager.CreateNewWindowInternalAsync(100, 100, 1000, 700, "/brains");
        var stored = await app.WindowManager.CreateNewWindowInternalAsync(200, 100, 1000, 700, "/brains");
        await using var circuit = new AppCircuit(app, $"/window?windowId={queried}");
        // Answering this script with stored shows that the id from session storage wins over the
        // one in the query.
        circuit.JSInterop.Setup<int>("eval", "parseInt(sessionStorage.getItem('dekutronWindowId')) || 0").SetResult(stored);
        var page = circuit.Render<WindowPage>();
        var tabs = app.WindowManager.GetWindowTabManager(stored)!;
        await WaitUntil(() => page.FindAll(".tab").Count == 1);

        await tabs.CreateBrainsTabAsync(activateTab: true);

        await WaitUntil(() => page.FindAll(".tab").Count == 2);
    }

    [Fact]
    public async Task ATabOpenedFromARouteInAWindowWithATransferPendingOpensAtTheTransferredThought()
    {
        using var app = await StartAsync();
        await using var window = await TabWindow.OpenAsync(app);
        var brainId = AddBrain(app, "Garden plans");
        var thought = Guid.NewGuid();
        // A pending tab state for this window carries a thought id, which the next tab created
        // from a route appends to its route.
        window.Pool.GlobalPoolManager.SetPendingTabStateForWindow(window.Id, new TabState(Guid.NewGuid(), thought, null));

        var tab = await window.Tabs.CreateTabFromRouteAsync($"/brain/{brainId}", activateTab: true);

        Assert.Same(tab, window.Tabs.GetActiveTab());
        Assert.Equal($"/brain/{brainId}/{thought}", window.Pool.GetSlotForTab(tab!.Id)!.PendingRoute);
    }

    [Fact]
    public async Task CloseOtherWindowsAndTabsKeepsOneTabOfTheCurrentWindowAndCloseWindowForBrainTabClosesItsWindow()
    {
        using var app = await StartAsync();
        await using var kept = await TabWindow.OpenAsync(app);
        await using var other = await TabWindow.OpenAsync(app);
        await using var third = await TabWindow.OpenAsync(app);
        await kept.Tabs.CreateBrainsTabAsync(activateTab: true);
        await kept.Tabs.CreateBrainsTabAsync(activateTab: true);
        // The first window of the program started first in this test process is not one of this program's.
        var state = (ElectronPersistentApplicationState)app.Services.GetRequiredService<IPersistentApplicationState>();
        // Windows registered by other programs in this process are removed from the state, so only
        // this test's three windows are involved.
        foreach (var id in state.GetRegisteredWindowIds().Except([kept.Id, other.Id, third.Id]).ToList())
            state.CleanupClosedWindow(id);

        // Closing the window for third's only tab closes third alone, while other stays open.
        await app.WindowManager.CloseWindowForBrainTabAsync(third.Tabs.Tabs[0].Id);
        await WaitUntil(() => third.Snapshot() == null);
        Assert.NotNull(other.Snapshot());

        // Closes every other window and all but one of kept's three tabs; the remaining tab is
        // active and shown.
        await app.WindowManager.CloseOtherWindowsAndTabsAsync(kept.Id);

        await WaitUntil(() => other.Snapshot() == null);
        var tab = Assert.Single(kept.Tabs.Tabs);
        Assert.Same(tab, kept.Tabs.GetActiveTab());
        Assert.True(kept.ShownViewOf(tab));
        Assert.NotNull(kept.Snapshot());
    }

    /// <summary>
    /// Returns only after ElectronStartup reports that start-up has finished, so tests begin on a
    /// started program.
    /// </summary>
    internal static async Task<TabApp> StartAsync(Action<string>? prepareAppData = null)
    {
        var app = new TabApp(prepareAppData);
        var startup = app.Services.GetRequiredService<ElectronStartup>();
        await WaitUntil(() => startup.IsStartupFinished);
        return app;
    }

    internal static Guid AddBrain(DekutronApp app, string name)
    {
        var brainId = Guid.NewGuid();
        // The brain file is saved under the app's Brains folder, in the Guid.Empty subfolder,
        // named by the brain's id.
        new BrainFile { Id = brainId, Name = name }.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString()));
        return brainId;
    }

    internal static Task WaitUntil(Func<bool> condition) => StartTests.WaitUntil(condition);
}

/// <summary>A started program of its own, so that the window manager's statics are this instance's.</summary>
public sealed class TabApp(Action<string>? prepareAppData) : DekutronApp(null, prepareAppData)
{
    /// <summary>
    /// The cast gives the tests ElectronWindowManager's members, such as
    /// CreateNewWindowInternalAsync and GetWindowTabManager.
    /// </summary>
    public ElectronWindowManager WindowManager => (ElectronWindowManager)Services.GetRequiredService<IWindowManager>();

    /// <summary>Sets the device's tab pool size in the meta settings, as the settings page would.</summary>
    public static void SetTabPoolSize(string appData, int size)
    {
        Directory.CreateDirectory(Path.Combine(appData, "MetaDB"));
        // With Pooling=False the connection is not held open after disposal, so the database file
        // is free for the program to open.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(appData, "MetaDB", "WelreLioMeta.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // CREATE TABLE fails if MetaSettings already exists, so this expects a database that does
        // not have the table yet.
        command.CommandText = $"CREATE TABLE MetaSettings(Name TEXT PRIMARY KEY, Value TEXT); INSERT INTO MetaSettings VALUES ('device.tabpoolsize', '{size}');";
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// A window the window manager opens, with its page (WindowPage, the toolbar) rendered as the window's circuit
/// renders it; its first tab's view is shown once the page has set up the pool.
/// </summary>
public sealed class TabWindow : IAsyncDisposable
{
    private readonly TabApp _app;
    private readonly BunitContext _context;

    private TabWindow(TabApp app, int id, BunitContext context, IRenderedComponent<WindowPage> page)
    {
        _app = app;
        Id = id;
        _context = context;
        Page = page;
    }

    public int Id { get; }

    public IRenderedComponent<WindowPage> Page { get; }

    /// <summary>
    /// Looked up on every access; after the window closes, the lookup returns null.
    /// </summary>
    public ElectronWindowTabManager Tabs => _app.WindowManager.GetWindowTabManager(Id)!;

    public ElectronWebViewPoolManager Pool => Tabs.WebViewPoolManager!;

    public static async Task<TabWindow> OpenAsync(TabApp app)
    {
        // Each window opens at the same bounds on /brains, and a positive id is taken to mean it
        // was created.
        var id = await app.WindowManager.CreateNewWindowInternalAsync(100, 100, 1000, 700, "/brains");
        Assert.True(id > 0);
        // The circuit's own service provider would build it from the same singletons.
        app.WindowManager.GetOrCreateWindowTabManager(id, app.Services);
        var context = NewContext(app, $"/window?windowId={id}");
        var page = context.Render<WindowPage>();
        var window = new TabWindow(app, id, context, page);
        // Waits until the page has set up the pool and the one initial tab's view is shown.
        await TabTests.WaitUntil(() => window.Tabs.Tabs.Count == 1 && window.ShownViewOf(window.Tabs.Tabs[0]));
        return window;
    }

    /// <summary>Renders a page as a pool view's own circuit would, at the given URL.</summary>
    public RenderedPage<TPage> RenderPoolView<TPage>(string url, TabState? tabState = null,
        Action<ComponentParameterCollectionBuilder<TPage>>? parameters = null) where TPage : IComponent
    {
        // Every pool view gets a context of its own, apart from the window page's context.
        var context = NewContext(_app, url, tabState);
        return new RenderedPage<TPage>(context, context.Render(parameters ?? (_ => { })));
    }

    private static BunitContext NewContext(TabApp app, string url, TabState? tabState = null)
    {
        var context = new BunitContext();
        // In loose mode, JavaScript calls the test has not set up return default results instead
        // of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddScoped<ElectronCircuitContext>();
        // ICircuitContext resolves to the same scoped ElectronCircuitContext instance, so both
        // names share one state.
        context.Services.AddScoped<ICircuitContext>(sp => sp.GetRequiredService<ElectronCircuitContext>());
        // A given TabState is registered as the instance itself, so the page shares the tab's
        // state object; otherwise the page gets a fresh scoped one.
        if (tabState != null)
            context.Services.AddSingleton(tabState);
        else
            context.Services.AddScoped<TabState>();
        // Services not registered here come from the app, so singletons such as the window manager
        // and pool are shared with it.
        context.Services.AddFallbackServiceProvider(app.Services);
        // Navigating first lets the page read its window id and other query values from the URL.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return context;
    }

    public WindowSnapshot? Snapshot() => ElectronStandIn.Windows.FirstOrDefault(w => w.Id == Id);

    public ViewSnapshot? ViewOf(IBrainTab tab)
    {
        // The slot is found through the global pool manager by tab id, and the view must match
        // both the slot's view id and this window.
        var slot = _app.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>().GetSlotForTab(tab.Id);
        return slot == null ? null : ElectronStandIn.Views.FirstOrDefault(v => v.Id == slot.BrowserViewId && v.WindowId == Id);
    }

    public bool ShownViewOf(IBrainTab tab) => ViewOf(tab)?.Shown == true;

    /// <summary>The tab strip's titles, the active one marked with '*'.</summary>
    public string TabTitles() => string.Join("|", Page.FindAll(".tab").Select(t =>
        (t.ClassList.Contains("active") ? "*" : "") + t.QuerySelector("span")!.TextContent));

    /// <summary>
    /// Disposes only the page's context; the window itself is left open.
    /// </summary>
    public async ValueTask DisposeAsync() => await _context.DisposeAsync();
}

/// <summary>
/// Keeps a rendered page together with its own context, so that await using disposes both.
/// </summary>
public sealed class RenderedPage<TPage>(BunitContext context, IRenderedComponent<TPage> page) : IAsyncDisposable where TPage : IComponent
{
    public IRenderedComponent<TPage> Page { get; } = page;

    public ValueTask DisposeAsync() => context.DisposeAsync();
}
