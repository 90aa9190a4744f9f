using System.IO.Compression;
using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core.Model;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>What a content view's container does when its window is activated: launch requests, focus and blur.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerActivationTests
{
    [Fact]
    public async Task AnOpenedBrainFileAReminderClickAndFilesSentToBrainBoxReachTheContainer()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var windowPage = window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        // A brain file the app was opened with, waiting before any content view exists.
        var source = Directory.CreateTempSubdirectory("dekutron-brz-").FullName;
        var importedId = Guid.NewGuid();
        new BrainFile { Id = importedId, Name = "Imported" }.Save(Path.Combine(source, "brain"));
        var brz = Path.Combine(source, "Imported.brz");
        ZipFile.CreateFromDirectory(Path.Combine(source, "brain"), brz);
        app.Services.GetRequiredService<INativeHandlersBase>().PendingFileActivationRequest = brz;

        await using var content = AppCircuit.BrainsView(app, windowId, out _, tabs.GetActiveTab());

        await StartTests.WaitUntil(() => BrainFile.Load(Path.Combine(app.Brains, Guid.Empty.ToString(), importedId.ToString()))?.Name == "Imported");

        var reminder = new CalendarEvent { Id = Guid.NewGuid(), BrainId = importedId, SourceId = Guid.NewGuid(), Summary = "Call Ada", StartDateTime = DateTime.UtcNow };
        await app.Services.GetRequiredService<INotificationManagerService>().ShowReminderNowAsync(reminder, "Imported");
        Assert.True(ElectronStandIn.ClickNotification("Call Ada"));
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == importedId);

        // Two files of one name: the second is already in the BrainBox when it comes.
        var file = Path.Combine(source, "minutes.txt");
        File.WriteAllText(file, "minutes");
        var again = Path.Combine(Directory.CreateDirectory(Path.Combine(source, "again")).FullName, "minutes.txt");
        File.WriteAllText(again, "minutes");
        windowPage.Instance.HandleBrainBoxFilesFromElectron([file, again]);
        var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
        bool Shown(string text) => clientInfo.Notifications.Any(n => n.Description == text);
        await StartTests.WaitUntil(() => Shown("1 item was added to the BrainBox."));
        // Each notification follows the one before once that is dismissed.
        await StartTests.WaitUntil(() => Shown("1 item is already in the BrainBox."));
    }
}
