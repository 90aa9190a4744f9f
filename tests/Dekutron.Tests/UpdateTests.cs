using Deku.Services;
using Dekutron.Pages;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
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
            var (rejected, failed) = (0, 0);
            updates.OnApplyUpdateRejected += (_, _) => rejected++;
            updates.OnUpdateFailed += (_, _) => failed++;
            var installRequest = ElectronStandIn.InstallRequest;

            // The feed has no release yet.
            updates.BeginInteractiveUpdate();
            await StartTests.WaitUntil(() => rejected == 1);
            Assert.True(Shown("You have the latest version."));

            // A release whose installer is not in the feed: the download's notification says that it failed.
            var feed = WriteFeed(app.AppData, "99.0.0", installer: false);
            updates.HandleAutomaticUpdateCheck();
            await StartTests.WaitUntil(() => failed == 1);
            Assert.Contains(clientInfo.Notifications, n => n.Title == "Update Failed" && n.Description!.Contains("Dekutron-99.0.0.AppImage"));
            Assert.DoesNotContain(clientInfo.Notifications, n => n.Title == "Downloading Update");

            File.WriteAllBytes(Path.Combine(feed, "Dekutron-99.0.0.AppImage"), new byte[200_000]);
            // The check at start only downloads; the update waits to be applied when the user asks.
            updates.HandleAutomaticUpdateCheck();

            var settings = app.Services.GetRequiredService<DekuStateManager>().AppStateSettings;
            await StartTests.WaitUntil(() => settings.PendingUpdateVersion == "99.0.0");
            Assert.True(Shown("100% downloaded"));
            Assert.Same(installRequest, ElectronStandIn.InstallRequest);
            Assert.Equal(1, rejected);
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
    }

    [Fact]
    public async Task AStartWithAPendingUpdateThatTheFeedHoldsDownloadsItAgainInstallsItAndQuits()
    {
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/Dekutron.AppImage");
        try
        {
            var (app, windowId) = await AppCircuit.StartAppAsync(() => new DekutronApp(null, appData => WriteFeed(appData, "99.1.0", installer: true)));
            using var started = app;
            PendingUpdate(app, "99.1.0");
            await using var content = AppCircuit.BrainsView(app, windowId, out var container);

            await using var view = new AppCircuit(app, "/loading?poolView=true");
            view.Render<LoadingPage>();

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
