/*
 * Checks the program's start and exit against the shared app and against apps of their own: the
 * first window and log file, HTML served over the app's Electron client, the single-instance lock,
 * and kill-switch rules cached in AppData. A new DekutronApp takes a home folder (null for a new
 * one) and, optionally, a callback that prepares AppData before start. GetBrainsWhenStartedAsync
 * waits for startup and then fetches /brains, where a blocked start shows its message. WaitUntil
 * is the polling wait used by every test in the project.
 */
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Deku.Services;
using TheBrain.Client;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class StartTests(SharedDekutronApp app)
{
    [Fact]
    public async Task StartUpSucceedsAndOpensTheFirstWindow()
    {
        var startup = app.Services.GetRequiredService<ElectronStartup>();

        Assert.True(startup.IsStartedSuccessfully);
        // Startup writes its log to Logs/Output.log under AppData.
        Assert.True(File.Exists(Path.Combine(app.AppData, "Logs", "Output.log")));
        await WaitUntil(() => ElectronStandIn.Windows.Any(w => w.Id == 1));
    }

    [Fact]
    public async Task WindowPageRendersTheToolbar()
    {
        // The page is fetched over HTTP from the running app, so this checks server-rendered HTML
        // and not a bunit render.
        var html = await app.CreateElectronClient().GetStringAsync("/window?windowId=1");

        Assert.Contains("window-toolbar", html);
    }

    [Fact]
    public async Task BrainsListShowsTheUsersBrainFolders()
    {
        var brainId = Guid.NewGuid();
        // The brain goes under the Guid.Empty user folder, the id that a signed-out client has.
        new BrainFile { Id = brainId, Name = "Garden plans" }.Save(Path.Combine(app.Brains, Guid.Empty.ToString(), brainId.ToString()));

        var html = await app.CreateElectronClient().GetStringAsync("/brains");

        Assert.Contains("Garden plans", html);
    }

    [Fact]
    public async Task SecondStartWhileTheLockIsHeldReportsAnotherInstance()
    {
        // The second app uses the same home as the shared one, whose lock is still held.
        using var second = new DekutronApp(app.Home);

        var html = await GetBrainsWhenStartedAsync(second);

        Assert.Contains("The app is already running", html);
    }

    [Fact]
    public async Task CachedKillSwitchRuleThatBlocksTheVersionShowsTheNotStartedView()
    {
        using var blocked = new DekutronApp(null, appData =>
        {
            Directory.CreateDirectory(Path.Combine(appData, "KillSwitch"));
            // The cached rule blocks from version 1.0 on; the file is new, so it is used as it is.
            File.WriteAllText(Path.Combine(appData, "KillSwitch", "rules.json"), """[{ "minVersion": "1.0", "message": "Version withdrawn" }]""");
        });

        var html = await GetBrainsWhenStartedAsync(blocked);

        Assert.Contains("Version withdrawn", html);
        Assert.False(blocked.Services.GetRequiredService<ElectronStartup>().IsStartedSuccessfully);
    }

    [Fact]
    public async Task AVersionBlockedByCachedRulesAsksTheRulesServerAgainAndStartsOnceTheBlockIsLifted()
    {
        using var lifted = new DekutronApp(null, appData =>
        {
            var cache = Path.Combine(Directory.CreateDirectory(Path.Combine(appData, "KillSwitch")).FullName, "rules.json");
            File.WriteAllText(cache, """[{ "minVersion": "1.0", "message": "Version withdrawn" }]""");
            // Fetched more than an hour ago; the rules server blocks nothing now.
            File.SetLastWriteTimeUtc(cache, DateTime.UtcNow.AddHours(-2));
            File.WriteAllText(Path.Combine(appData, "KillSwitchRules.json"), "[]");
        });

        var html = await GetBrainsWhenStartedAsync(lifted);

        Assert.DoesNotContain("Version withdrawn", html);
        Assert.True(lifted.Services.GetRequiredService<ElectronStartup>().IsStartedSuccessfully);
    }

    [Fact]
    public async Task ExitFlushesAChangedSettingThatTheNextStartReads()
    {
        string home;
        using (var first = new DekutronApp(null))
        {
            home = first.Home;
            first.Services.GetRequiredService<DekuStateManager>().AppStateSettings.PendingUpdateVersion = "9.8.7";
            // Exit flushes the changed setting; disposing the app ends the block before the next
            // app starts on the same home.
            Assert.True(await first.Services.GetRequiredService<ElectronStartup>().ExitApplicationAsync(true, false));
        }

        using var next = new DekutronApp(home);

        Assert.Equal("9.8.7", next.Services.GetRequiredService<DekuStateManager>().AppStateSettings.PendingUpdateVersion);
    }

    private static async Task<string> GetBrainsWhenStartedAsync(DekutronApp instance)
    {
        var startup = instance.Services.GetRequiredService<ElectronStartup>();
        await WaitUntil(() => startup.IsStartupFinished);
        return await instance.CreateElectronClient().GetStringAsync("/brains");
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart, so about ten seconds; the last Assert fails the
        // test if the condition still does not hold.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }
}
