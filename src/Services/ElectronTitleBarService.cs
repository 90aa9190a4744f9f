/*
 * Forwards title-bar appearance changes to the Electron host through named host-hook calls,
 * sending a JSON payload that includes a window id. Each method returns early unless it runs on
 * its target platform and the shutdown guard still reports Electron available. Failures reported
 * by the host are logged as warnings, not thrown.
 */
using System.Text.Json;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Dekutron.Services
{
    public class ElectronTitleBarService
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.Services.ElectronTitleBarService");

        public async Task SetTitleBarOverlayAsync(string color, string symbolColor, int height, BrowserWindow? window = null)
        {
            // Only applicable on Windows and when Electron host is still alive
            if (!OperatingSystem.IsWindows() || ElectronShutdownGuard.IsElectronUnavailable)
            {
                return;
            }

            // With no window passed, the first of ValidBrowserWindows is used; if there is none,
            // window id 0 is sent.
            var windowId = (window ?? ElectronWindowManager.ValidBrowserWindows.FirstOrDefault())?.Id ?? 0;
            var payload = new { windowId, color, symbolColor, height };

            var result = await HostHookHelper.CallAsync<TitleBarResult>(
                "window-setTitleBarOverlay",
                Logger,
                JsonSerializer.Serialize(payload));

            // A null reply counts as failure, the same as Success being false.
            if (result?.Success != true)
            {
                Logger.Warn(LogMessage.Create("Failed to update TitleBarOverlay: " + (result?.Error ?? "Unknown error")));
            }
        }

        public async Task SetWindowButtonPositionAsync(int x, int y, BrowserWindow? window = null)
        {
            // Only applicable on macOS and when Electron host is still alive
            if (!OperatingSystem.IsMacOS() || ElectronShutdownGuard.IsElectronUnavailable)
            {
                return;
            }

            var windowId = (window ?? ElectronWindowManager.ValidBrowserWindows.FirstOrDefault())?.Id ?? 0;
            var payload = new { windowId, x, y };

            var result = await HostHookHelper.CallAsync<TitleBarResult>(
                "window-setWindowButtonPosition",
                Logger,
                JsonSerializer.Serialize(payload));

            if (result?.Success != true)
            {
                Logger.Warn(LogMessage.Create("Failed to update WindowButtonPosition: " + (result?.Error ?? "Unknown error")));
            }
        }

        /// <summary>
        /// Reply type for the host calls; if the reply has no Success field, Success stays false.
        /// </summary>
        private class TitleBarResult
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }
    }
}
