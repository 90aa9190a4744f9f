/*
 * Checks that maintenance mode entered through IWindowManager covers every content container of a
 * window with an overlay showing the message and the reported progress. It also checks that the
 * window toolbar is removed and the views are moved up while the work runs, and that afterwards
 * the overlay switches to the completion message with an Exit button. The work delegate is held
 * open on a TaskCompletionSource, so the in-progress state can be asserted before it finishes.
 */
using Bunit;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class MaintenanceModeTests
{
    [Fact]
    public async Task MaintenanceShowsTheOverlayWithProgressInEveryContainerThenTheCompletionMessage()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        var windowPage = window.Render<WindowPage>();
        await using var firstTab = AppCircuit.BrainsView(app, windowId, out var firstContainer);
        await using var secondTab = AppCircuit.BrainsView(app, windowId, out var secondContainer);
        var containers = new[] { firstContainer, secondContainer };
        // The toolbar as a tall title bar sets it.
        await app.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>().SetToolbarHeightAsync(48);
        Assert.NotEmpty(windowPage.FindAll(".window-toolbar"));
        var windowManager = app.Services.GetRequiredService<IWindowManager>();
        var finish = new TaskCompletionSource();

        // The returned task stays pending until finish is set. The reported 40 must appear as the
        // value attribute of each overlay's progress element.
        var maintenance = windowManager.EnterMaintenanceModeAsync("Upgrading your brains", async progress =>
        {
            progress.Report(40);
            await finish.Task;
        });

        foreach (var container in containers)
        {
            container.WaitForAssertion(() =>
            {
                Assert.Contains("Upgrading your brains", container.Find(".maintenance-overlay").TextContent);
                Assert.Equal("40", container.Find(".maintenance-overlay progress").GetAttribute("value"));
            });
        }
        // While maintenance runs, the window page drops its toolbar entirely.
        windowPage.WaitForAssertion(() => Assert.Empty(windowPage.FindAll(".window-toolbar")));
        Assert.NotEmpty(ElectronStandIn.Views);
        Assert.All(ElectronStandIn.Views, v => Assert.Equal(32, v.Y));

        finish.SetResult();
        // The maintenance task completes with true once the delegate's awaited task is released.
        Assert.True(await maintenance);
        await windowManager.ShowMaintenanceCompleteAsync("Your brains are upgraded");

        foreach (var container in containers)
        {
            container.WaitForAssertion(() =>
            {
                Assert.Contains("Your brains are upgraded", container.Find(".maintenance-overlay").TextContent);
                Assert.Equal("Exit", container.Find(".maintenance-overlay button").TextContent);
            });
        }
    }
}
