/*
 * Handles minimize, maximize-toggle and close requests for Electron windows looked up by id, and
 * keeps a cached maximized flag per window for other code to set and read. Ids with no matching
 * window are logged and ignored.
 */
using System.Collections.Concurrent;
using ElectronNET.API;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

public class ElectronWindowControlActionService : IWindowControlActionService
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronWindowControlActionService");
    private readonly ConcurrentDictionary<int, bool> _maximizedState = new();

    /// <summary>
    /// A window id that was never set, or has been removed, reads as not maximized.
    /// </summary>
    public bool IsMaximized(int windowId) => _maximizedState.TryGetValue(windowId, out var state) && state;

    public event EventHandler<int>? MaximizeChanged;

    public async Task MinimizeAsync(int windowId)
    {
        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if (window == null)
        {
            logger.Warn(LogMessage.Create($"MinimizeAsync: window {windowId} not found"));
            return;
        }
        window.Minimize();
        await Task.CompletedTask;
    }

    public async Task ToggleMaximizeAsync(int windowId)
    {
        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if (window == null)
        {
            logger.Warn(LogMessage.Create($"ToggleMaximizeAsync: window {windowId} not found"));
            return;
        }
        // Reads the live Electron state rather than the cached flag, which changes only through
        // SetMaximized.
        var isMaximized = await window.IsMaximizedAsync();
        if (isMaximized) window.Unmaximize(); else window.Maximize();
    }

    public async Task CloseAsync(int windowId)
    {
        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if (window == null)
        {
            logger.Warn(LogMessage.Create($"CloseAsync: window {windowId} not found"));
            return;
        }
        window.Close();
        await Task.CompletedTask;
    }

    public void SetMaximized(int windowId, bool isMaximized)
    {
        _maximizedState[windowId] = isMaximized;
        // Raised even when the value is unchanged, and carries only the window id, so handlers
        // read the new value back through IsMaximized.
        MaximizeChanged?.Invoke(this, windowId);
    }

    public void RemoveWindow(int windowId)
    {
        // Removing an id that is not present does nothing.
        _maximizedState.TryRemove(windowId, out _);
    }
}
