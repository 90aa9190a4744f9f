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
