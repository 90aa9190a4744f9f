using System.Collections.Concurrent;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Records the always-on-top and fullscreen state of each window as the window code reports it;
/// a closed window's record is dropped.
/// </summary>
public class ElectronWindowStateService : IWindowStateService
{
    private readonly ConcurrentDictionary<int, bool> _alwaysOnTop = new();
    private readonly ConcurrentDictionary<int, bool> _fullscreen = new();

    public void SetAlwaysOnTop(int windowId, bool isAlwaysOnTop) => _alwaysOnTop[windowId] = isAlwaysOnTop;

    public void SetFullscreen(int windowId, bool isFullscreen) => _fullscreen[windowId] = isFullscreen;

    /// <summary>Forgets a closed window.</summary>
    public void RemoveWindow(int windowId)
    {
        _alwaysOnTop.TryRemove(windowId, out _);
        _fullscreen.TryRemove(windowId, out _);
    }
}
