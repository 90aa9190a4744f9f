using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Dekutron.Tests;

/// <summary>
/// The program as Program.Main joins it, on the Electron stand-in, with its home (app data, brains, lock) in a
/// temp folder: a fresh one, or the given one for a second start. Program keeps window state in statics, so the
/// tests that start it share one collection and run one after another.
/// </summary>
public class DekutronApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// The kill-switch rules and update service stand-ins of this test run listen on free ports, not on the fixed
    /// ones of appsettings.json that a program started by hand holds.
    /// </summary>
    static DekutronApp()
    {
        Environment.SetEnvironmentVariable("CoreConfiguration__KillSwitchRulesUrl", $"http://localhost:{FreePort()}/killswitch/rules.json");
        Environment.SetEnvironmentVariable("CoreConfiguration__UpdateServiceUrl", $"http://localhost:{FreePort()}/updates/latest");
    }

    public DekutronApp(string? home, Action<string>? prepareAppData = null)
    {
        Home = home ?? Directory.CreateTempSubdirectory("dekutron-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // The special folders resolve only once they exist.
        Directory.CreateDirectory(AppData);
        prepareAppData?.Invoke(AppData);
    }

    public string Home { get; }

    public string AppData => Path.Combine(Home, ".local", "share", "TheBrain");

    public string Brains => Path.Combine(Home, "Brains");

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production");

    public HttpClient CreateElectronClient()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 Electron/39");
        return client;
    }
}

/// <summary>The instance the start tests share.</summary>
public sealed class SharedDekutronApp() : DekutronApp(null);

[CollectionDefinition(nameof(DekutronApp))]
public sealed class DekutronAppCollection : ICollectionFixture<SharedDekutronApp>;
