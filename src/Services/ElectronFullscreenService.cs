using ElectronNET.API;
using TheBrain.Sys.Logging;
using Venus.Services;

namespace Dekutron.Services;

/// <summary>
/// Desktop implementation of IFullscreenService for Electron.
/// Controls fullscreen mode on the current Electron BrowserWindow.
/// </summary>
public class ElectronFullscreenService : IFullscreenService
{
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(ElectronFullscreenService).FullName!);

    /// <summary>
    /// Enters fullscreen mode on the current window
    /// </summary>
    public void EnterFullScreen()
    {
        // Fire and forget; errors are logged by SetFullScreenAsync, not returned.
        _ = SetFullScreenAsync(true);
    }

    /// <summary>
    /// Exits fullscreen mode on the current window
    /// </summary>
    public void ExitFullScreen()
    {
        _ = SetFullScreenAsync(false);
    }

    /// <summary>
    /// Sets fullscreen mode on the focused BrowserWindow
    /// </summary>
    private static async Task SetFullScreenAsync(bool fullscreen)
    {
        try
        {
            var mainWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            // With no focused window the request is silently dropped.
            mainWindow?.SetFullScreen(fullscreen);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set fullscreen to {fullscreen}: {ex.Message}"));
        }
    }
}
