/*
 * Drives the desktop bridge that content calls through IDekuBridge against a freshly started
 * program whose first window has focus. It checks what reaches ElectronStandIn's windows, the
 * saved window state and the user settings. Each test starts its own LayoutApp, opens the first
 * window and focuses it before resolving the bridge, because the bridge acts on the focused
 * window. Settings are changed directly on the VulcanClientInfo object and read back through the
 * bridge, so no save step sits between a settings change and the next title-bar query.
 */
using Deku.Services.Platform;
using Dekutron.Services;
using ElectronNET.API;
using Keza.View;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;

namespace Dekutron.Tests;

/// <summary>The desktop bridge as the content calls it (IDekuBridge), on the started program's focused window.</summary>
[Collection(nameof(DekutronApp))]
public class BridgeTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public BridgeTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task TheTitleBarShowsTheTitleTheColoursOfTheWindowThemeAndTheToolbarHeight()
    {
        using var app = await WindowLayoutTests.LayoutApp.StartAsync();
        await using var window = await app.OpenFirstWindowAsync();
        var windowId = app.FirstWindowId;
        ElectronStandIn.FocusWindow(windowId);
        var bridge = app.Services.GetRequiredService<IDekuBridge>();
        var settings = app.Services.GetRequiredService<VulcanClientInfo>().UserSettings;
        var theme = new Theme { BackgroundColor = new ThemeColor(32, 48, 64), TextColor = new ThemeColor(230, 230, 230) };
        // The theme is registered for this window before any WindowTheme.Theme query, since that
        // mode derives the title-bar colour from this background.
        await bridge.SetSystemBarsAsync(theme, windowId);

        bridge.UpdateTitleBar("Garden plans");
        Assert.Contains(ElectronStandIn.Windows, w => w.Title == "Garden plans");

        // The brain's theme: its background lifted to the first surface level.
        settings.DekuWindowTheme = WindowTheme.Theme;
        // The expected colour comes from the same OKLCH helper. The next line checks that it
        // differs from #203040, which is 32, 48, 64 written in hex, so the lift really changed the
        // colour.
        var (r, g, b) = OklchColorUtils.CalculateSurface1(32, 48, 64);
        Assert.Equal(OklchColorUtils.RgbToHex(r, g, b), await bridge.GetCurrentTitleBarColorAsync());
        Assert.NotEqual("#203040", await bridge.GetCurrentTitleBarColorAsync());
        // The fixed light and dark styles, whatever the window's mode.
        bridge.SetWindowDarkMode(windowId, true);
        settings.DekuWindowTheme = WindowTheme.WelreLioLight;
        // The light style gives its light value even though the window is now dark. The same two
        // values come back below for AppBackground.
        Assert.Equal("#e7e5eb", await bridge.GetCurrentTitleBarColorAsync());
        settings.DekuWindowTheme = WindowTheme.WelreLioDark;
        Assert.Equal("#05080e", await bridge.GetCurrentTitleBarColorAsync());
        // The app background follows the window's dark mode.
        settings.DekuWindowTheme = WindowTheme.AppBackground;
        // Dark mode is still on from the earlier call, so AppBackground gives the dark value.
        // Turning dark mode off then flips it to the light value.
        Assert.Equal("#05080e", await bridge.GetCurrentTitleBarColorAsync());
        bridge.SetWindowDarkMode(windowId, false);
        Assert.Equal("#e7e5eb", await bridge.GetCurrentTitleBarColorAsync());

        // The tall title bar lowers the tabs' views under a taller toolbar, and back.
        settings.TallTitleBar = true;
        // TitleBarSettingsChanged must follow the setting change. The views move asynchronously,
        // so the active tab's view top is polled: 48 with the tall bar and 32 without.
        bridge.TitleBarSettingsChanged();
        await StartTests.WaitUntil(() => window.ViewOf(window.Tabs.GetActiveTab())?.Y == 48);
        settings.TallTitleBar = false;
        bridge.TitleBarSettingsChanged();
        await StartTests.WaitUntil(() => window.ViewOf(window.Tabs.GetActiveTab())?.Y == 32);
    }

    [Fact]
    public async Task AlwaysOnTopIsKeptForTheNextStartUrlsOpenOutsideAndDevToolsOpenOnlyAfterTheEmailsPassword()
    {
        using var app = await WindowLayoutTests.LayoutApp.StartAsync();
        await using var window = await app.OpenFirstWindowAsync();
        var windowId = app.FirstWindowId;
        ElectronStandIn.FocusWindow(windowId);
        var bridge = app.Services.GetRequiredService<IDekuBridge>();

        // The flag reaches the focused window at once. The saved window list is polled because it
        // is written later.
        await bridge.ToggleAlwaysOnTopAsync();
        Assert.True(ElectronStandIn.Windows.Single(w => w.Id == windowId).AlwaysOnTop);
        await StartTests.WaitUntil(() => app.SavedWindows().Any(s => s.IsAlwaysOnTop));
        await bridge.ToggleAlwaysOnTopAsync();
        Assert.False(ElectronStandIn.Windows.Single(w => w.Id == windowId).AlwaysOnTop);

        // A blank URL is refused with false. A real one is opened and recorded as the last entry
        // of Opened.
        Assert.False(await bridge.OpenUrlExternallyAsync(" "));
        Assert.True(await bridge.OpenUrlExternallyAsync("https://example.org/help"));
        Assert.Equal("https://example.org/help", ElectronStandIn.Opened[^1]);

        const string email = "ada@example.org";
        // A wrong password leaves access off with a zero remaining time. The password the bridge
        // generates for the same e-mail turns access on.
        Assert.False(bridge.TryEnableDevToolsAccess(email, "0123456789"));
        Assert.False(bridge.IsDevToolsAccessEnabled);
        Assert.Equal("00:00:00", bridge.DevToolsTimeRemaining);
        Assert.True(bridge.TryEnableDevToolsAccess(email, bridge.GenerateDevToolsPassword(email)));
        Assert.True(bridge.IsDevToolsAccessEnabled);
        // The pattern accepts a full hour or any value within its last minute, which allows for a
        // clock tick between enabling and reading.
        Assert.Matches("^(01:00:00|00:59:[0-5][0-9])$", bridge.DevToolsTimeRemaining);
        // Dev tools are opened only after access was enabled; the check reads the focused window's
        // DevToolsOpen flag.
        await bridge.OpenMainWindowDevToolsAsync();
        Assert.True(ElectronStandIn.Windows.Single(w => w.Id == windowId).DevToolsOpen);
    }
}
