using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Venus.Services;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>The host's window events as the program polls them, and the full-screen toggle.</summary>
[Collection(nameof(DekutronApp))]
public class WindowEventTests
{
    public WindowEventTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task FocusBlurMaximizeAndFullScreenArePublishedAndRecordedAndSleepPausesPolling()
    {
        using var app = await WindowLayoutTests.LayoutApp.StartAsync();
        var messages = new List<CircuitMessage>();
        app.Services.GetRequiredService<ICircuitMessageBus>().OnMessage += (_, m) => { lock (messages) messages.Add(m); };
        await using var first = await app.OpenNewWindowAsync(100, 100, 1000, 700, "/brains");
        await using var second = await app.OpenNewWindowAsync(1100, 100, 800, 700, "/brains");
        bool Received(string type, int windowId) { lock (messages) return messages.Any(m => m.MessageType == type && m.WindowId == windowId); }
        // Opening the windows focused each in turn; the last of those events is heard before the user acts.
        await WaitUntil(() => Received("window-focused", second.Id));
        lock (messages) messages.Clear();
        var listPage = new BrainsListPage();
        var locator = app.Services.GetRequiredService<BrainsListPageLocator>();
        locator.Register(first.Tabs.ActiveTabId, listPage);

        ElectronStandIn.FocusWindow(first.Id);
        await WaitUntil(() => Received("window-blurred", second.Id) && Received("window-focused", first.Id));
        Assert.Equal(first.Tabs.ActiveTabId, messages.Single(m => m.MessageType == "window-focused").TargetTabId);
        Assert.Same(listPage, locator.Current);
        ElectronStandIn.FocusWindow(second.Id);
        await WaitUntil(() => Received("window-blurred", first.Id) && Received("window-focused", second.Id));
        Assert.Null(locator.Current);

        app.Window(second.Id).Maximize();
        var controls = app.Services.GetRequiredService<ElectronWindowControlActionService>();
        await WaitUntil(() => controls.IsMaximized(second.Id));
        var fullscreen = app.Services.GetRequiredService<IFullscreenService>();
        fullscreen.EnterFullScreen();
        await WaitUntil(() => app.Snapshot(second.Id)!.FullScreen);
        fullscreen.ExitFullScreen();
        await WaitUntil(() => !app.Snapshot(second.Id)!.FullScreen);

        // The machine sleeps (raised until the power monitor, which subscribes a little after start, hears it).
        var power = app.Services.GetRequiredService<ElectronPowerMonitorService>();
        await WaitUntil(() =>
        {
            ElectronStandIn.Suspend();
            return power.IsSuspended;
        });
        // A poll that had already started when the machine went to sleep ends within its interval.
        await Task.Delay(300);
        lock (messages) messages.Clear();
        ElectronStandIn.FocusWindow(first.Id);
        // Several poll intervals (250 ms) pass without the focus being fetched while the machine sleeps.
        await Task.Delay(800);
        Assert.False(Received("window-focused", first.Id));
        ElectronStandIn.Resume();
        await WaitUntil(() => Received("window-focused", first.Id));
    }

    private static Task WaitUntil(Func<bool> condition) => StartTests.WaitUntil(condition);
}
