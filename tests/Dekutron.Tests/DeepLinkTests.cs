using Bunit;
using Deku.Services;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared.Services;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class DeepLinkTests(SharedDekutronApp app)
{
    [Fact]
    public async Task LinksOpenTheirBrainInTheWindowAndALinkBeforeTheWindowIsReadyWaitsForIt()
    {
        var first = NewBrain(app, "First linked brain");
        var second = NewBrain(app, "Second linked brain");
        await using var window = new AppCircuit(app, "/window?windowId=1");
        var windowPage = window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(1)!;

        // No content view of window 1 has registered yet: the link waits for it.
        await app.Services.GetRequiredService<IDeepLinkCoordinator>().HandleDeepLinkAsync($"brain://brain/{first}");
        await using var content = new AppCircuit(app, "/brains?poolView=true&windowId=1");
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: 1);
        content.Render<DekutronContainer>();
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

    public T Service<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public IRenderedComponent<T> Render<T>() where T : IComponent => _context.Render<T>();

    public async ValueTask DisposeAsync()
    {
        await _context.DisposeAsync();
        _scope.Dispose();
    }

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
