using Bunit;
using Deku.Services;
using Dekutron.Pages;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;

namespace Dekutron.Tests;

/// <summary>
/// An update that is applied quits the host stand-in, which every app of the test run shares (its windows close),
/// so these tests run after all the others.
/// </summary>
[CollectionDefinition(nameof(UpdateTests), DisableParallelization = true)]
public sealed class UpdateTestsCollection;

[Collection(nameof(UpdateTests))]
public class UpdateTests
{
    [Fact]
    public async Task CheckingForUpdatesSaysUpToDateWithoutAReleaseAndDownloadsANewerOneThatAContainerOffers()
    {
        // An AppImage updates itself from its feed.
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/Dekutron.AppImage");
        try
        {
            var (app, windowId) = await AppCircuit.StartAppAsync();
            using var started = app;
            var updates = app.Services.GetRequiredService<IUpdateHelper>();
            var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
            bool Shown(string text) => clientInfo.Notifications.Any(n => n.Description == text);
            var (rejected, failed) = (0, 0);
            updates.OnApplyUpdateRejected += (_, _) => rejected++;
            updates.OnUpdateFailed += (_, _) => failed++;
            var installRequest = ElectronStandIn.InstallRequest;

            // The feed has no release yet.
            updates.BeginInteractiveUpdate(isUserInitiated: true);
            await StartTests.WaitUntil(() => rejected == 1);
            Assert.True(Shown("You have the latest version."));

            // A release whose installer is not in the feed: the download's notification says that it failed.
            var feed = WriteFeed(app.AppData, "99.0.0", installer: false);
            updates.HandleAutomaticUpdateCheck();
            await StartTests.WaitUntil(() => failed == 1);
            Assert.Contains(clientInfo.Notifications, n => n.Title == "Update Failed" && n.Description!.Contains("Dekutron-99.0.0.AppImage"));
            Assert.DoesNotContain(clientInfo.Notifications, n => n.Title == "Downloading Update");

            File.WriteAllBytes(Path.Combine(feed, "Dekutron-99.0.0.AppImage"), new byte[200_000]);
            // The check at start only downloads.
            updates.HandleAutomaticUpdateCheck();

            var settings = app.Services.GetRequiredService<DekuStateManager>().AppStateSettings;
            await StartTests.WaitUntil(() => settings.PendingUpdateVersion == "99.0.0");
            Assert.True(Shown("100% downloaded"));

            // The next container offers it; Later leaves it pending (installed as the app quits).
            await using var content = AppCircuit.BrainsView(app, windowId, out var container);
            await LaterAsync(container);
            Assert.Equal(2, rejected);
            Assert.Equal("99.0.0", settings.PendingUpdateVersion);
            Assert.Same(installRequest, ElectronStandIn.InstallRequest);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    [Fact]
    public async Task APendingUpdateThatTheFeedDoesNotOfferIsDroppedAndTheStartGoesOn()
    {
        var (app, _) = await AppCircuit.StartAppAsync();
        using var started = app;
        // Downloaded by an earlier run; the feed has no release (the same path as a version already installed).
        var settings = PendingUpdate(app, "99.0.0");

        await using var view = new AppCircuit(app, "/loading?poolView=true");
        var page = view.Render<LoadingPage>();

        var state = app.Services.GetRequiredService<DekuStateManager>();
        await StartTests.WaitUntil(() => state.IsAppFullyInitializedAndReady);
        Assert.Null(settings.PendingUpdateVersion);
        await StartTests.WaitUntil(() => !page.Services.GetRequiredService<NavigationManager>().Uri.Contains("/loading"));
        // The user asked nothing.
        Assert.DoesNotContain(app.Services.GetRequiredService<VulcanClientInfo>().Notifications, n => n.Description == "You have the latest version.");
    }

    [Fact]
    public async Task APendingUpdateThatTheFeedHoldsIsDownloadedAgainAtTheStartAndInstalledWhenTheUserChoosesUpdate()
    {
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/Dekutron.AppImage");
        try
        {
            var (app, windowId) = await AppCircuit.StartAppAsync(() => new DekutronApp(null, appData => WriteFeed(appData, "99.1.0", installer: true)));
            using var started = app;
            var settings = PendingUpdate(app, "99.1.0");

            // The loading page holds no container to offer it in: downloaded again, it stays pending and the start goes on.
            await using var view = new AppCircuit(app, "/loading?poolView=true");
            var page = view.Render<LoadingPage>();
            await StartTests.WaitUntil(() => !page.Services.GetRequiredService<NavigationManager>().Uri.Contains("/loading"));
            Assert.Equal("99.1.0", settings.PendingUpdateVersion);

            // Each container offers it until the user chooses Update.
            await using var first = AppCircuit.BrainsView(app, windowId, out var container);
            await LaterAsync(container);
            await using var content = AppCircuit.BrainsView(app, windowId, out container);
            var update = container.WaitForElement(".update-dialog button:contains('Update')", TimeSpan.FromSeconds(20));
            Assert.Null(ElectronStandIn.InstallRequest);
            await update.ClickAsync(new MouseEventArgs());

            // Installed, and the app quits: every window closes; the update page replaced the content meanwhile.
            await StartTests.WaitUntil(() => ElectronStandIn.InstallRequest?.InstallerPath.EndsWith("Dekutron-99.1.0.AppImage") == true
                && ElectronStandIn.Windows.Count == 0);
            Assert.Contains("Proceeding with the update", container.Markup);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }

    /// <summary>Waits for the container's update dialog (after its first render's wait) and clicks Later.</summary>
    private static async Task LaterAsync(IRenderedComponent<DekutronContainer> container)
    {
        var later = container.WaitForElement(".update-dialog button:contains('Later')", TimeSpan.FromSeconds(20));
        await later.ClickAsync(new MouseEventArgs());
        container.WaitForAssertion(() => Assert.Empty(container.FindAll(".update-dialog")));
    }

    /// <summary>The user accepted the licence agreement before, and an earlier run left this version pending.</summary>
    private static DesktopSettings PendingUpdate(DekutronApp app, string version)
    {
        var settings = app.Services.GetRequiredService<DekuStateManager>().AppStateSettings;
        settings.AcceptedEulaVersion = "1";
        settings.PendingUpdateVersion = version;
        return settings;
    }

    /// <summary>The update feed of the app data folder, naming this version and its installer; returns the folder.</summary>
    private static string WriteFeed(string appData, string version, bool installer)
    {
        var feed = Directory.CreateDirectory(Path.Combine(appData, "UpdateFeed")).FullName;
        if (installer)
            File.WriteAllBytes(Path.Combine(feed, $"Dekutron-{version}.AppImage"), new byte[200_000]);
        File.WriteAllText(Path.Combine(feed, "latest.json"), $$"""{ "version": "{{version}}", "path": "Dekutron-{{version}}.AppImage" }""");
        return feed;
    }
}
