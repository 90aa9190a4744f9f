/*
 * Starts a separate DekutronApp for each test, signs in an account created for it, and writes
 * brain files into two folders: the server folder named by the SyncServer:BrainsFolder setting and
 * the app's local brains folder, both keyed by user id and brain id. The first two tests open a
 * brain stored only in the server folder, once through a brain link and once from the brains list,
 * and expect it to be fetched into the local folder and opened in the focused window's active tab.
 * RemoteBrainWindow sets up that app and circuit and disposes both. The last test runs one
 * background sync and checks that the newer copy wins in both directions.
 */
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

/// <summary>
/// No shared app is injected, but membership in the collection keeps these tests from running in
/// parallel with the others that use Electron's windows.
/// </summary>
[Collection(nameof(DekutronApp))]
public class RemoteBrainTests
{
    [Fact]
    public async Task ALinkToABrainKeptOnlyOnTheServerFetchesItAndThenOpensIt()
    {
        await using var remote = await RemoteBrainWindow.StartAsync();
        // The container is rendered before the call, which uses the null-forgiving operator on
        // OnOpenBrainLink and so expects it to be set by then.
        remote.Content.Render<DekutronContainer>();

        await remote.Content.Service<ICoreAppActions>().OnOpenBrainLink!($"brain://brain/{remote.BrainId}");

        await StartTests.WaitUntil(() => remote.Tabs.GetActiveTab()?.BrainId == remote.BrainId);
        var local = BrainFile.Load(remote.LocalFolder);
        // The fetched copy keeps its name and its Cloud status.
        Assert.Equal(("Field notes", BrainStatus.Cloud), (local?.Name, local?.Status));
    }

    [Fact]
    public async Task ChoosingABrainKeptOnlyOnTheServerInTheListFetchesItAndThenOpensIt()
    {
        await using var remote = await RemoteBrainWindow.StartAsync();

        var page = remote.Content.Render<RootPage>();
        // WaitForElement waits until the list has loaded the server-only brain and shows a link to
        // /brain/{id}.
        await page.WaitForElement($"a[href='/brain/{remote.BrainId}']").ClickAsync(new MouseEventArgs());

        await StartTests.WaitUntil(() => remote.Tabs.GetActiveTab()?.BrainId == remote.BrainId);
        Assert.Equal("Field notes", BrainFile.Load(remote.LocalFolder)?.Name);
    }

    /// <summary>
    /// A signed-in app with a brain kept only in the sync stand-in's folder, and a content view of the focused window
    /// (other apps of this test run may have opened windows before this one).
    /// </summary>
    private sealed class RemoteBrainWindow : IAsyncDisposable
    {
        private DekutronApp _app = null!;

        public Guid BrainId { get; } = Guid.NewGuid();
        public string LocalFolder { get; private set; } = "";
        public ElectronWindowTabManager Tabs { get; private set; } = null!;
        public SignInCircuit Content { get; private set; } = null!;

        public static async Task<RemoteBrainWindow> StartAsync()
        {
            // The app is created here and owned by the returned object, whose DisposeAsync
            // disposes it.
            var remote = new RemoteBrainWindow { _app = new DekutronApp(null) };
            var app = remote._app;
            var userId = await SignInAsync(app);
            // The brain is saved only in the server folder; the local folder is only computed, for
            // the assertions after opening.
            new BrainFile { Id = remote.BrainId, Name = "Field notes", Status = BrainStatus.Cloud }.Save(ServerFolder(app, userId, remote.BrainId));
            remote.LocalFolder = LocalFolder(app, userId, remote.BrainId);
            await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
            // The focused window is used instead of a fixed id because other apps in the run may
            // already have taken window 1.
            var windowId = (await ElectronWindowManager.GetFocusedWindowAsync())!.Id;
            remote.Tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(windowId, app.Services);
            remote.Content = new SignInCircuit(app, $"/brains?poolView=true&windowId={windowId}");
            remote.Content.Service<ElectronCircuitContext>().Initialize(isPoolView: true, windowId: windowId);
            return remote;
        }

        /// <summary>
        /// The circuit goes first, while the app whose scope it uses is still alive.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Content.DisposeAsync();
            _app.Dispose();
        }
    }

    [Fact]
    public async Task BackgroundSyncKeepsTheNewerCopyOfEachSyncedBrainOnBothSides()
    {
        using var app = new DekutronApp(null);
        var userId = await SignInAsync(app);
        var changedHere = Guid.NewGuid();
        var changedOnServer = Guid.NewGuid();
        // The older copy's file is dated five minutes back and the newer one is written now, so
        // the two copies' file times differ. For changedHere the local copy is newer, so the sync
        // must write "New name" to the server; for changedOnServer it is the other way round.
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
        // The account store uses the accounts file the app is configured with, so the account
        // created here is one the app's sign-in can find.
        var accounts = new AccountStore(app.Services.GetRequiredService<IConfiguration>()["AccountService:AccountsFile"]!);
        accounts.CreateAccount("ada@example.com", "analytical");
        // SignInAsync returns a nullable id; the null-forgiving Value expects the sign-in to
        // succeed.
        return (await app.Services.GetRequiredService<IUserManager>().SignInAsync("ada@example.com", "analytical"))!.Value;
    }

    internal static string LocalFolder(DekutronApp app, Guid userId, Guid brainId) =>
        Path.Combine(app.Brains, userId.ToString(), brainId.ToString());

    internal static string ServerFolder(DekutronApp app, Guid userId, Guid brainId) =>
        Path.Combine(app.Services.GetRequiredService<IConfiguration>()["SyncServer:BrainsFolder"]!, userId.ToString(), brainId.ToString());
}
