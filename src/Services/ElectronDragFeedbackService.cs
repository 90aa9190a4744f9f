using System.Text.Json;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Drag feedback service for Electron desktop platform.
/// Uses the overlay window approach via IPC to Overseer Hydra.
/// </summary>
public class ElectronDragFeedbackService : IDragFeedbackWrapper, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(ElectronDragFeedbackService).FullName!);
    private readonly ElectronDekuBridge _dekuBridge;
    private bool _isActive = false;
    private bool _isStarting = false;
    private bool _isDisposed = false;

    public ElectronDragFeedbackService(ElectronDekuBridge dekuBridge)
    {
        _dekuBridge = dekuBridge;
    }

    public bool IsActive => _isActive;

    /// <summary>
    /// Gets the current cursor position in screen coordinates via Electron native cursor API
    /// </summary>
    public async Task<(double x, double y)> GetCursorPositionAsync()
    {
        try
        {
            // Short timeout because the position is wanted live during a drag.
            var response = await HostHookHelper.CallAsync<CursorPositionResult>(
                "cursor-getPosition", TimeSpan.FromMilliseconds(100), logger);

            if (response?.Success == true)
            {
                return (response.X, response.Y);
            }
        }
        catch
        {
            // Silently fall through to default
        }

        // Fallback to default position
        return (100, 100);
    }

    /// <summary>
    /// Resolves the image path for drag feedback (returns the icon path in wwwroot)
    /// </summary>
    public Task<string> GetImagePathAsync(object draggedObjectInfo)
    {
        // Extract icon path from drag info
        if (draggedObjectInfo is Venus.Controls.AdvancedTabs.TabInfo tabInfo &&
            !string.IsNullOrEmpty(tabInfo.IconSource))
        {
            // IconSource is relative like "/static/media/..." or absolute like "http://127.0.0.1:19126/static/media/..."
            var iconPath = tabInfo.IconSource;

            // If relative and we have BaseUrl, make it absolute
            if (iconPath.StartsWith("/") && !string.IsNullOrEmpty(ElectronWindowManager.BaseUrl))
            {
                // Relative paths are resolved against the local server so the host can load the
                // icon.
                iconPath = ElectronWindowManager.BaseUrl + iconPath;
            }

            return Task.FromResult(iconPath);
        }

        // An empty path makes StartDragFeedbackAsync return without doing anything.
        return Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Starts drag feedback (if not already active)
    /// </summary>
    public async Task StartDragFeedbackAsync(string imageSourcePath)
    {
        // Calls after disposal or without an image are ignored.
        if (_isDisposed || string.IsNullOrEmpty(imageSourcePath))
        {
            return;
        }

        // Check if already active
        if (_isActive)
        {
            // A second start while active is ignored rather than restarting the overlay.
            return;
        }

        // Cleared by a stop that comes while the host is still starting the overlay.
        _isStarting = true;

        // Get current title bar color for cursor glow
        var titleBarColor = await _dekuBridge.GetCurrentTitleBarColorAsync();

        var response = await HostHookHelper.CallAsync<DragFeedbackResult>(
            "dragFeedback-start", TimeSpan.FromSeconds(2), logger, imageSourcePath, titleBarColor);

        if (response?.Success == true)
        {
            // Only set on confirmed success, so a failed start allows a retry.
            _isActive = true;

            // The drag ended while the host was starting the overlay: it is closed now.
            if (!_isStarting)
            {
                await StopDragFeedbackAsync();
            }
        }
        else
        {
            logger.Warn(LogMessage.Create($"Failed to start drag feedback: {response?.Error ?? "Unknown error"}"));
        }
        _isStarting = false;
    }

    /// <summary>
    /// Stops drag feedback
    /// </summary>
    public void StopDragFeedback()
    {
        // Fire and forget - don't block synchronous call
        _ = StopDragFeedbackAsync();
    }

    /// <summary>
    /// Stops drag feedback (async version)
    /// </summary>
    public async Task StopDragFeedbackAsync()
    {
        // Nothing is sent to the host unless a start has succeeded; a start still in progress
        // closes the overlay itself once the host has shown it.
        if (!_isActive)
        {
            _isStarting = false;
            return;
        }

        // Cleared before the call so a repeat stop does not send again, even if the call fails.
        _isActive = false;

        try
        {
            // Tell overlay to close immediately
            await HostHookHelper.CallAsync<DragFeedbackResult>(
                "dragFeedback-stop", TimeSpan.FromSeconds(1), logger);
        }
        catch
        {
            // Ignore any errors during cleanup
        }
    }

    public void Dispose()
    {
        // Set first so no new start can begin while the stop is in flight.
        _isDisposed = true;
        StopDragFeedback();
    }

    /// <summary>
    /// Response from Overseer for drag overlay operation
    /// </summary>
    private class DragFeedbackResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Response from Overseer for cursor position
    /// </summary>
    private class CursorPositionResult
    {
        public bool Success { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string? Error { get; set; }
    }
}
