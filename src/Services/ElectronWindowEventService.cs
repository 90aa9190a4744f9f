using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.JSInterop;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;


/// <summary>
/// Service that polls for native Electron window events from the host process.
/// Since Electron runs a separate Node.js process, events cannot be input directly to .NET.
/// This service polls the host for events and triggers the appropriate .NET events.
/// </summary>
public class ElectronWindowEventService : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.ElectronWindowEventService");

    /// <summary>
    /// Fires when a window gains focus
    /// </summary>
    public event EventHandler<int>? OnWindowFocus;

    /// <summary>
    /// Fires when a window loses focus
    /// </summary>
    public event EventHandler<int>? OnWindowBlur;

    /// <summary>
    /// Fires when a window is maximized
    /// </summary>
    public event EventHandler<int>? OnWindowMaximize;

    /// <summary>
    /// Fires when a window is unmaximized
    /// </summary>
    public event EventHandler<int>? OnWindowUnmaximize;

    /// <summary>
    /// Fires when a window is minimized
    /// </summary>
    public event EventHandler<int>? OnWindowMinimize;

    /// <summary>
    /// Fires when a window is restored
    /// </summary>
    public event EventHandler<int>? OnWindowRestore;

    /// <summary>
    /// Fires when a window enters full screen
    /// </summary>
    public event EventHandler<int>? OnWindowEnterFullScreen;

    /// <summary>
    /// Fires when a window leaves full screen
    /// </summary>
    public event EventHandler<int>? OnWindowLeaveFullScreen;
    /// <summary>
    /// Not synchronized; StartPolling and StopPolling are expected to be called from one thread.
    /// </summary>
    private bool _isPolling;
    private CancellationTokenSource? _pollCts;
    private bool _isDisposed;
    /// <summary>
    /// Volatile because it is written by callers and read by the polling loop on another thread.
    /// </summary>
    private volatile bool _isSuspended;

    /// <summary>
    /// Suspends window event polling. Called before Brain switchover so that stale
    /// minimize/restore/resize events from the old circuit cannot fire during the
    /// switching phase and disrupt layout calculations.
    /// </summary>
    public void Suspend()
    {
        _isSuspended = true;
        logger.Info(LogMessage.Create("Window event polling suspended"));
    }

    /// <summary>
    /// Resumes window event polling after Brain switchover has completed.
    /// </summary>
    public void Resume()
    {
        _isSuspended = false;
        logger.Info(LogMessage.Create("Window event polling resumed"));
    }

    /// <summary>
    /// Starts polling for window events
    /// </summary>
    public void StartPolling()
    {
        if (_isPolling)
            return;

        _isPolling = true;
        _pollCts = new CancellationTokenSource();
        // Not awaited on purpose: the loop runs in the background until the token is cancelled.
        PollEventsLoopAsync(_pollCts.Token);

        logger.Info(LogMessage.Create("Started polling for native window events"));
    }

    private async Task PollEventsLoopAsync(CancellationToken ct)
    {
        // Initial delay to let things stabilize
        await Task.Delay(1000, ct);

        while (!ct.IsCancellationRequested)
        {
            // While suspended no host call is made, so events raised in that period are never
            // fetched by this loop.
            if (_isSuspended)
            {
                // During Brain switching, slow down polling — don't fire any events.
                try { await Task.Delay(2000, ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try
            {
                // One poll returns a batch of events, handled in the order received. A failed or
                // empty response simply waits for the next poll.
                var response = await HostHookHelper.CallAsync<PollEventsResult>("window-pollEvents", null, new object[]{"{}"});

                if (response?.Success == true && response.Events != null)
                {
                    foreach (var evt in response.Events)
                    {
                        // A handler that throws is logged and the rest of the batch is still raised.
                        try
                        {
                            ProcessEvent(evt);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(LogMessage.Create($"Window event '{evt?.Event}' handler failed: {ex.Message}"));
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* Silently ignore poll errors */ }

            // About 250 ms between polls, which is the worst-case delay before an event is raised.
            try { await Task.Delay(250, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
    
    private void ProcessEvent(WindowEventData? evt)
    {
        if (evt == null) return;

        // Unknown event names are ignored; Data is never read here.
        switch (evt.Event)
        {
            case "focus":
                OnWindowFocus?.Invoke(this, evt.WindowId);
                break;
            case "blur":
                OnWindowBlur?.Invoke(this, evt.WindowId);
                break;
            case "maximize":
                OnWindowMaximize?.Invoke(this, evt.WindowId);
                break;
            case "unmaximize":
                OnWindowUnmaximize?.Invoke(this, evt.WindowId);
                break;
            case "minimize":
                OnWindowMinimize?.Invoke(this, evt.WindowId);
                break;
            case "restore":
                OnWindowRestore?.Invoke(this, evt.WindowId);
                break;
            case "enter-full-screen":
                OnWindowEnterFullScreen?.Invoke(this, evt.WindowId);
                break;
            case "leave-full-screen":
                OnWindowLeaveFullScreen?.Invoke(this, evt.WindowId);
                break;
        }
    }

    /// <summary>
    /// Stops polling for window events
    /// </summary>
    public void StopPolling()
    {
        if (!_isPolling)
            return;

        _isPolling = false;
        // Cancelling only stops the loop; the source is disposed in Dispose, and a later
        // StartPolling creates a new source without disposing the old one.
        try { _pollCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        logger.Info(LogMessage.Create("Stopped polling for native window events"));
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        // Set before stopping so a second Dispose call returns at once.
        _isDisposed = true;
        StopPolling();
        try { _pollCts?.Dispose(); }
        catch (ObjectDisposedException) { }
        _pollCts = null;
    }


    private class PollEventsResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("events")]
        public List<WindowEventData>? Events { get; set; }
    }

    private class WindowEventData
    {
        [JsonPropertyName("event")]
        public string Event { get; set; } = "";

        [JsonPropertyName("windowId")]
        public int WindowId { get; set; }

        [JsonPropertyName("data")]
        public object? Data { get; set; }
    }
}
