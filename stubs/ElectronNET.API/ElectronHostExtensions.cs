// Stand-in for the Electron host (Electron.NET API): hooking the host into the web app. Instead of starting
// Electron, the stand-in runs the app's ready callback once the web server listens.

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace ElectronNET.API;

public static class ElectronHostExtensions
{
    public static IServiceCollection AddElectron(this IServiceCollection services)
    {
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, ElectronHostService>());
        return services;
    }

    /// <summary>Runs onReady once the server listens, as Electron's ready event would. The arguments are not read.</summary>
    public static WebApplicationBuilder UseElectron(this WebApplicationBuilder builder, string[] args, Func<Task> onReady)
    {
        builder.Services.AddSingleton(new ElectronReady(onReady));
        builder.Services.AddElectron();
        return builder;
    }
}

internal sealed record ElectronReady(Func<Task> Run);

internal sealed class ElectronHostService(IHostApplicationLifetime lifetime, IServer server, IEnumerable<ElectronReady> ready) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Host.Lifetime = lifetime;
        lifetime.ApplicationStarted.Register(() => _ = ReadyAsync());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task ReadyAsync()
    {
        var addresses = server.Features.Get<IServerAddressesFeature>()?.Addresses ?? [];
        var address = addresses.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ?? addresses.FirstOrDefault();
        if (address != null)
        {
            Host.ServerUrl = address.Replace("//[::]", "//localhost").Replace("//0.0.0.0", "//localhost")
                .Replace("//+", "//localhost").Replace("//*", "//localhost").TrimEnd('/');
            Host.Log($"the app is ready; its server listens on {Host.ServerUrl}");
        }
        foreach (var callback in ready)
        {
            try
            {
                await callback.Run();
            }
            catch (Exception ex)
            {
                Host.Log($"the ready callback failed: {ex}");
            }
        }
    }
}
