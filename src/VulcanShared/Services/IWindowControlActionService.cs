namespace VulcanShared.Services;

/// <summary>The minimize, maximize and close buttons of a window's own title bar.</summary>
public interface IWindowControlActionService
{
    bool IsMaximized(int windowId);
    event EventHandler<int>? MaximizeChanged;
    Task MinimizeAsync(int windowId);
    Task ToggleMaximizeAsync(int windowId);
    Task CloseAsync(int windowId);
}
