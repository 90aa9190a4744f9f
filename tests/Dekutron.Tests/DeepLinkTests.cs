using Bunit;
using Deku.Services;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared.Services;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class DeepLinkTests
{
    [Fact]
    public async Task LinksOpenTheirBrainInTheWindowAndALinkBeforeTheWindowIsReadyWaitsForIt()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        var first = NewBrain(app, "First linked brain");
        var second = NewBrain(app, "Second linked brain");
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var windowPage = window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;

        // No content view of the window has registered yet: the link waits for the brains list's.
        await app.Services.GetRequiredService<IDeepLinkCoordinator>().HandleDeepLinkAsync($"brain://brain/{first}");
        await using var content = AppCircuit.BrainsView(app, windowId, out _);
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == first);

        windowPage.Instance.HandleDeepLinkFromElectron($"brain://brain/{second}");
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == second);

        // The first brain's tab is still open: the link activates it.
        await content.Service<ICoreAppActions>().OnOpenBrainLink!($"brain://brain/{first}/{Guid.NewGuid()}");
        Assert.Equal(first, tabs.GetActiveTab()?.BrainId);
        Assert.Single(tabs.Tabs, t => t.BrainId == first);
    }

    internal static Guid NewBrain(DekutronApp app, string name)
    {
        var brainId = Guid.NewGuid();
        new BrainFile { Id = brainId, Name = name }.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString()));
        return brainId;
    }
}

/// <summary>
/// A Blazor circuit of the started program as bunit renders it: the program's services in a scope of their own, as
/// a circuit has, with bunit's JS runtime and navigation in place of the browser's.
/// </summary>
internal sealed class AppCircuit : IAsyncDisposable
{
    private readonly IServiceScope _scope;
    private readonly BunitContext _context = new();

    public AppCircuit(DekutronApp app, string path)
    {
        _scope = app.Services.CreateScope();
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The program's JS wrappers are taken anew, over bunit's JS runtime.
        _context.Services.AddScoped<Venus.Services.VenusJS>();
        _context.Services.AddScoped<VulcanJS>();
        _context.Services.UseServiceProviderFactory(services => new Provider(services.BuildServiceProvider(), _scope.ServiceProvider));
        var url = "http://localhost" + path;
        ((IHostEnvironmentNavigationManager)_scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", url);
        _context.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
    }

    /// <summary>Starts the program with a fresh home (Program's statics then serve it), or the one given, and waits for its first window.</summary>
    public static async Task<(DekutronApp App, int WindowId)> StartAppAsync(Func<DekutronApp>? create = null)
    {
        var before = ElectronStandIn.Windows.Select(w => w.Id).DefaultIfEmpty().Max();
        var app = create?.Invoke() ?? new DekutronApp(null);
        var startup = app.Services.GetRequiredService<ElectronStartup>();
        await StartTests.WaitUntil(() => startup.IsStartupFinished && ElectronStandIn.Windows.Any(w => w.Id > before));
        var windowId = ElectronStandIn.Windows.First(w => w.Id > before).Id;
        // Windows of apps started before stay in the stand-in; the person works in this one.
        ElectronStandIn.FocusWindow(windowId);
        return (app, windowId);
    }

    /// <summary>
    /// A content view of the window (a tab's BrowserView) showing the brains list, in its DekutronContainer; for the
    /// given tab, as the loading page hands the view its tab's state, or for none.
    /// </summary>
    public static AppCircuit BrainsView(DekutronApp app, int windowId, out IRenderedComponent<DekutronContainer> container, IBrainTab? tab = null)
    {
        var content = new AppCircuit(app, $"/brains?poolView=true&windowId={windowId}");
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        if (tab != null)
            content.Service<TabState>().SetProxyTabState(tab.TabState);
        container = content.Render<RootPage>().FindComponent<DekutronContainer>();
        return content;
    }

    /// <summary>The window's active tab, whose view gets the window's clicks, once the window's page has opened it.</summary>
    public static async Task<IBrainTab> ActiveTabAsync(DekutronApp app, int windowId)
    {
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        await StartTests.WaitUntil(() => tabs.GetActiveTab() != null);
        return tabs.GetActiveTab()!;
    }

    public T Service<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The page's JS as bunit plays it (loose: unplanned calls answer default).</summary>
    public BunitJSInterop JSInterop => _context.JSInterop;

    public IRenderedComponent<T> Render<T>() where T : IComponent => _context.Render<T>();

    public async ValueTask DisposeAsync()
    {
        await _context.DisposeAsync();
        _scope.Dispose();
    }

    /// <summary>A page with the parameters the router would give it.</summary>
    public IRenderedComponent<T> Render<T>(Action<ComponentParameterCollectionBuilder<T>> parameters) where T : IComponent =>
        _context.Render(parameters);

    /// <summary>bunit's services first, then the program's; components that ask for the provider get this one.</summary>
    private sealed class Provider(ServiceProvider own, IServiceProvider program) : IServiceProvider, IServiceScopeFactory, IServiceScope
    {
        public IServiceProvider ServiceProvider => this;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IServiceProvider) || serviceType == typeof(IServiceScopeFactory)
                ? this
                : own.GetService(serviceType) ?? program.GetService(serviceType);

        public IServiceScope CreateScope() => this;

        public void Dispose() => own.Dispose();
    }
}
