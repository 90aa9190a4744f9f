using Deku.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class UpdateTests
{
    [Fact]
    public async Task CheckingForUpdatesSaysUpToDateWithoutAReleaseAndDownloadsAndInstallsANewerOne()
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
            updates.BeginInteractiveUpdate();

            await StartTests.WaitUntil(() => ElectronStandIn.InstallRequest?.InstallerPath.EndsWith("Dekutron-99.0.0.AppImage") == true);
            Assert.True(Shown("100% downloaded"));
            Assert.Equal(200_000, new FileInfo(ElectronStandIn.InstallRequest!.InstallerPath).Length);
            Assert.Contains(ElectronStandIn.Notifications, n => n.Body == "Restarting to finish the update...");
            Assert.Equal(1, rejected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }
}
