using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Dekutron.Tests;

/// <summary>
/// The program as Program.Main joins it, on the Electron stand-in, with its home (app data, brains, lock) in a
/// fresh temp folder. Program keeps window state in statics, so the tests share one instance.
/// </summary>
public sealed class DekutronApp : WebApplicationFactory<Program>
{
    public DekutronApp()
    {
        Home = Directory.CreateTempSubdirectory("dekutron-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // The special folders resolve only once they exist.
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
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

[CollectionDefinition(nameof(DekutronApp))]
public sealed class DekutronAppCollection : ICollectionFixture<DekutronApp>;
