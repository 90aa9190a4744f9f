namespace VulcanShared.Services;

/// <summary>Per-window state the host keeps: always-on-top and full screen.</summary>
public interface IWindowStateService
{
    void SetAlwaysOnTop(int windowId, bool isAlwaysOnTop);
    void SetFullscreen(int windowId, bool isFullscreen);
    void RemoveWindow(int windowId);
}
