using Deku.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class UpdateTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public UpdateTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task CheckingForUpdatesSaysUpToDateWithoutAReleaseAndDownloadsANewerOneToApplyOnRequest()
    {
        // An AppImage updates itself from its feed.
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/Dekutron.AppImage");
        try
        {
            var (app, _) = await AppCircuit.StartAppAsync();
            using var started = app;
            var updates = app.Services.GetRequiredService<IUpdateHelper>();
            var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
            bool Shown(string text) => clientInfo.Notifications.Any(n => n.Description == text);
            var rejected = 0;
            updates.OnApplyUpdateRejected += (_, _) => rejected++;

            // The feed has no release yet.
            updates.BeginInteractiveUpdate();
            await StartTests.WaitUntil(() => rejected == 1);
            Assert.True(Shown("You have the latest version."));

            var feed = Directory.CreateDirectory(Path.Combine(app.AppData, "UpdateFeed")).FullName;
            File.WriteAllBytes(Path.Combine(feed, "Dekutron-99.0.0.AppImage"), new byte[200_000]);
            File.WriteAllText(Path.Combine(feed, "latest.json"), """{ "version": "99.0.0", "path": "Dekutron-99.0.0.AppImage" }""");
            // The check at start only downloads; the update waits to be applied when the user asks (which quits
            // the host, so it is not run here).
            updates.HandleAutomaticUpdateCheck();

            var settings = app.Services.GetRequiredService<DekuStateManager>().AppStateSettings;
            await StartTests.WaitUntil(() => settings.PendingUpdateVersion == "99.0.0");
            Assert.True(Shown("100% downloaded"));
            Assert.Null(ElectronStandIn.InstallRequest);
            Assert.Equal(1, rejected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }
}
