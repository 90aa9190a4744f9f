using Deku.Services;
using ElectronNET.API;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Electron client implementation for deep link handling and routing.
/// 
/// Handles deep link events from the Electron main process via the DeepLinkReceived event,
/// parses URLs to extract brainId, queries ElectronWindowManager for window/tab containing
/// that brain, activates the target window/tab, and delegates delivery to DeepLinkCoordinatorBase.
/// 
/// If brain isn't found in any window, sends event to focused window for handling.
/// Stores pending deep links in coordinator until appropriate BrainPage is ready to handle.
/// </summary>
public class ElectronDeepLinkCoordinator : DeepLinkCoordinatorBase
{
    /// <summary>
    /// Routes deep links to a window and tab by brain ID. A link that cannot be delivered yet is
    /// stored as pending, per window or globally.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronDeepLinkCoordinator");
    private readonly ElectronWindowManager _windowManager;
    private readonly ICircuitMessageBus _circuitMessageBus;

    public ElectronDeepLinkCoordinator(
        IDeepLinkService deepLinkService,
        ElectronWindowManager windowManager,
        ICircuitMessageBus circuitMessageBus) 
        : base(deepLinkService)
    {
        _windowManager = windowManager;
        _circuitMessageBus = circuitMessageBus;
    }
    
    /// <summary>
    /// Handle incoming deep link URL from Electron's DeepLinkToken signal.
    /// Parses brainId, finds target window/tab, activates it, and delegates delivery.
    /// </summary>
    public override async Task HandleDeepLinkAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;
        
        logger.Info(LogMessage.Create($"ElectronDeepLinkCoordinator handling: {url}"));
        
        try
        {
            var uri = new Uri(url);
            var brainId = ParseBrainIdFromUri(uri);
            
            // Initialize targeting info
            Guid? targetTabId = null;
            bool needsTabActivation = false;
            // Window ID 0 means no focused window was found; it leads to global pending storage
            // below.
            int targetWindowId;
            
            // For new-note URLs (empty brainId), target the focused/foreground window
            if (brainId == Guid.Empty)
            {
                var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                targetWindowId = focusedWindow?.Id ?? 0;
            }
            else
            {
                // Find best target window for existing brain
                var target = FindBestTarget(brainId);
                
                if (target.HasValue)
                {
                    targetWindowId = (int)target.Value.WindowIdentifier;
                    targetTabId = target.Value.TargetTabId;
                    needsTabActivation = target.Value.NeedsTabActivation;
                }
                else
                {
                    // No window has this brain - send to focused window
                    var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                    targetWindowId = focusedWindow?.Id ?? 0;
                }
            }

            if (targetWindowId <= 0)
            {
                logger.Info(LogMessage.Create("No window available, storing as global pending deep link"));
                StoreAsGlobalPending(url);
                return;
            }

            // If window isn't ready, store for later
            if (!IsWindowReady(targetWindowId))
            {
                StorePendingDeepLink(targetWindowId, url);
                return;
            }

            // Focus window if it exists
            if (targetWindowId > 0)
            {
                await FocusWindowAsync(targetWindowId);
            }

            

            // Activate specific tab if needed (brain exists in multiple tabs)
            if (needsTabActivation && targetTabId.HasValue && brainId != Guid.Empty)
            {
                var windowTabManager = _windowManager.GetWindowTabManager(targetWindowId);
                if (windowTabManager != null)
                {
                    var tab = windowTabManager.FindTabWithBrain(brainId);
                    if (tab != null)
                    {
                        await windowTabManager.ActivateTabAsync(tab);
                    }
                }
            }

            // Deliver deep link
            // Include TargetTabId so the receiver can route to the correct circuit pool.
            var message = new CircuitMessage("deep-link", url, targetWindowId, CircuitMessageSource.Server)
            {
                TargetTabId = targetTabId
            };
            _circuitMessageBus.Publish(message);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling deep link: {ex.Message}"));
            var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            var focusedWindowId = focusedWindow?.Id ?? 0;
            if (focusedWindowId > 0 && IsWindowReady(focusedWindowId))
            {
                _circuitMessageBus.Publish(new CircuitMessage("deep-link", url, focusedWindowId, CircuitMessageSource.Server));
            }
            else if (focusedWindowId > 0)
            {
                StorePendingDeepLink(focusedWindowId, url);
            }
            else
            {
                StoreAsGlobalPending(url);
            }
        }
    }
    
    /// <summary>
    /// Validates that the window identifier is an integer (window ID).
    /// </summary>
    protected override bool IsValidWindowIdentifier(object windowIdentifier)
    {
        // Only positive int IDs are valid; 0 is the "no window" value used above.
        return windowIdentifier is int windowId && windowId > 0;
    }
    
    /// <summary>
    /// Gets all window tab managers from ElectronWindowManager (as IWindowTabManager).
    /// </summary>
    protected override IEnumerable<(object WindowIdentifier, IWindowTabManager Manager)> GetAllWindowTabManagers()
    {
        var managers = _windowManager.GetAllWindowTabManagers();
        foreach (var (windowId, manager) in managers)
        {
            yield return (windowId, manager);
        }
    }
    
    /// <summary>
    /// Gets the currently focused window ID from ElectronWindowManager.
    /// </summary>
    protected override async Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true)
    {
        var window = await ElectronWindowManager.GetFocusedWindowAsync(fallbackToFirst);
        return window?.Id;
    }
    
    /// <summary>
    /// Focuses the specified window via BrowserWindow.Focus().
    /// </summary>
    protected override async Task FocusWindowAsync(object windowIdentifier)
    {
        if (!(windowIdentifier is int windowId))
            return;

        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if (window != null)
        {
            try
            {
                // A minimized window is restored first, so Focus brings it into view. Focus errors
                // are logged and swallowed, so delivery still goes ahead.
                var isMinimized = await window.IsMinimizedAsync();
                if (isMinimized)
                {
                    window.Restore();
                }
                window.Focus();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to focus window {windowId}: {ex.Message}"));
            }
        }
    }
    
    /// <summary>
    /// Delivers a deep link to the appropriate window/circuit.
    /// When TargetTabId is provided, the ClientContainer uses it to route to
    /// the correct circuit pool (e.g., switching to the Calendar tab).
    /// </summary>
    protected override Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId)
    {
        if (!(windowIdentifier is int windowId))
            return Task.CompletedTask;

        _circuitMessageBus.Publish(new CircuitMessage("deep-link", url, windowId, CircuitMessageSource.Server)
        {
            TargetTabId = targetTabId
        });
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Atomically registers a ClientContainer and checks for pending deep links.
    /// </summary>
    /// <param name="windowId">The window ID of the container</param>
    /// <returns>The pending deep link URL if one existed, null otherwise</returns>
    public override string? RegisterContainerAndGetPendingDeepLink(int windowId)
    {
        // Non-positive IDs are rejected before reaching the base, which matches the rule in
        // IsValidWindowIdentifier.
        if (windowId <= 0) return null;
        return base.RegisterContainerAndGetPendingDeepLink(windowId);
    }
    
    /// <summary>
    /// Unregisters a ClientContainer when it's being disposed.
    /// </summary>
    /// <param name="windowId">The window ID of the container to unregister</param>
    public override void UnregisterContainer(int windowId)
    {
        if (windowId <= 0) return;
        base.UnregisterContainer(windowId);
    }
}
