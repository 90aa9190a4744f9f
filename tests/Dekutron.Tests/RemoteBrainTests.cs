using AccountService;
using Bunit;
using Deku.Services;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared.Services;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class RemoteBrainTests
{
    [Fact]
    public async Task ALinkToABrainKeptOnlyOnTheServerFetchesItAndThenOpensIt()
    {
        using var app = new DekutronApp(null);
        var userId = await SignInAsync(app);
        var brainId = Guid.NewGuid();
        new BrainFile { Id = brainId, Name = "Field notes", Status = BrainStatus.Cloud }.Save(ServerFolder(app, userId, brainId));
        // The link goes to the focused window: other apps of this test run may have opened windows before this one.
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        var windowId = (await ElectronWindowManager.GetFocusedWindowAsync())!.Id;
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(windowId, app.Services);
        await using var content = new SignInCircuit(app, $"/brains?poolView=true&windowId={windowId}");
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
        content.Render<DekutronContainer>();

        await content.Service<ICoreAppActions>().OnOpenBrainLink!($"brain://brain/{brainId}");

        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == brainId);
        var local = BrainFile.Load(Path.Combine(app.Brains, userId.ToString(), brainId.ToString()));
        Assert.Equal(("Field notes", BrainStatus.Cloud), (local?.Name, local?.Status));
    }

    [Fact]
    public async Task ChoosingABrainKeptOnlyOnTheServerInTheListFetchesItAndThenOpensIt()
    {
        using var app = new DekutronApp(null);
        var userId = await SignInAsync(app);
        var brainId = Guid.NewGuid();
        new BrainFile { Id = brainId, Name = "Field notes", Status = BrainStatus.Cloud }.Save(ServerFolder(app, userId, brainId));
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        var windowId = (await ElectronWindowManager.GetFocusedWindowAsync())!.Id;
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(windowId, app.Services);
        await using var content = new SignInCircuit(app, $"/brains?poolView=true&windowId={windowId}");
        content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);

        var page = content.Render<RootPage>();
        await page.WaitForElement($"a[href='/brain/{brainId}']").ClickAsync(new MouseEventArgs());

        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == brainId);
        Assert.Equal("Field notes", BrainFile.Load(LocalFolder(app, userId, brainId))?.Name);
    }

    [Fact]
    public async Task BackgroundSyncKeepsTheNewerCopyOfEachSyncedBrainOnBothSides()
    {
        using var app = new DekutronApp(null);
        var userId = await SignInAsync(app);
        var changedHere = Guid.NewGuid();
        var changedOnServer = Guid.NewGuid();
        var past = DateTime.UtcNow.AddMinutes(-5);
        foreach (var (brainId, newerFolder, olderFolder) in new[]
                 {
                     (changedHere, LocalFolder(app, userId, changedHere), ServerFolder(app, userId, changedHere)),
                     (changedOnServer, ServerFolder(app, userId, changedOnServer), LocalFolder(app, userId, changedOnServer))
                 })
        {
            new BrainFile { Id = brainId, Name = "Old name", Status = BrainStatus.Cloud }.Save(olderFolder);
            File.SetLastWriteTimeUtc(Path.Combine(olderFolder, BrainFile.FileName), past);
            new BrainFile { Id = brainId, Name = "New name", Status = BrainStatus.Cloud }.Save(newerFolder);
        }

        await app.Services.GetRequiredService<BackgroundSyncExecutor>().PerformSyncInBackgroundAsync();

        Assert.Equal("New name", BrainFile.Load(ServerFolder(app, userId, changedHere))?.Name);
        Assert.Equal("New name", BrainFile.Load(LocalFolder(app, userId, changedOnServer))?.Name);
    }

    internal static async Task<Guid> SignInAsync(DekutronApp app)
    {
        var accounts = new AccountStore(app.Services.GetRequiredService<IConfiguration>()["AccountService:AccountsFile"]!);
        accounts.CreateAccount("ada@example.com", "analytical");
        return (await app.Services.GetRequiredService<IUserManager>().SignInAsync("ada@example.com", "analytical"))!.Value;
    }

    internal static string LocalFolder(DekutronApp app, Guid userId, Guid brainId) =>
        Path.Combine(app.Brains, userId.ToString(), brainId.ToString());

    internal static string ServerFolder(DekutronApp app, Guid userId, Guid brainId) =>
        Path.Combine(app.Services.GetRequiredService<IConfiguration>()["SyncServer:BrainsFolder"]!, userId.ToString(), brainId.ToString());
}
