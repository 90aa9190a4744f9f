/*
 * A set of window operations. The synchronous CreateNewWindow takes optional geometry and a start
 * path, and the async overload also accepts a source TabState.
 */
using TheBrain.Client;

namespace VulcanShared;

/// <summary>The app's windows: opening, closing, saving their layout and maintenance mode across all of them.</summary>
public interface IWindowManager
{
    void CreateNewWindow(double? x = null, double? y = null, double? width = null, double? height = null, string? startPath = null);
    Task CreateNewWindowAsync(double? x, double? y, double? width, double? height, string? startPath, TabState? sourceTabState = null);
    Task CloseWindowForBrainTabAsync(Guid brainTabId);
    Task CloseAllWindowsAndExitAsync();
    void PersistApplicationState();
    /// <summary>
    /// The optional maintenance task receives an IProgress&lt;double&gt; to report progress
    /// through. The call returns a bool result.
    /// </summary>
    Task<bool> EnterMaintenanceModeAsync(string message, Func<IProgress<double>, Task>? maintenanceTask, object? currentWindow = null);
    Task ShowMaintenanceCompleteAsync(string message);
    Task ExitMaintenanceModeAsync();
    Task CloseOtherWindowsAndTabsAsync(int currentWindowId);
}
