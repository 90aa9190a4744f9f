using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class StartTests(DekutronApp app)
{
    [Fact]
    public async Task StartUpSucceedsAndOpensTheFirstWindow()
    {
        var startup = app.Services.GetRequiredService<ElectronStartup>();

        Assert.True(startup.IsStartedSuccessfully);
        Assert.True(File.Exists(Path.Combine(app.AppData, "Logs", "Output.log")));
        await WaitUntil(() => ElectronStandIn.Windows.Any(w => w.Id == 1));
    }

    [Fact]
    public async Task WindowPageRendersTheToolbar()
    {
        var html = await app.CreateElectronClient().GetStringAsync("/window?windowId=1");

        Assert.Contains("window-toolbar", html);
    }

    [Fact]
    public async Task BrainsListShowsTheUsersBrainFolders()
    {
        var brainId = Guid.NewGuid();
        new BrainFile { Id = brainId, Name = "Garden plans" }.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString()));

        var html = await app.CreateElectronClient().GetStringAsync("/brains");

        Assert.Contains("Garden plans", html);
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }
}
