using Microsoft.AspNetCore.Components.Server.Circuits;
using TheBrain.Client;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Client circuit implementation of cross-circuit overlay coordination.
/// Handles toolbar overlay visibility across Blazor circuits.
/// 
/// CLIENT sends:
/// - "overlay-showing" messages when a toolbar overlay is shown on the active tab, or is re-announced
/// - "overlay-hiding" messages when a toolbar overlay is hidden or its tab/circuit is no longer active
/// </summary>
public class CrossCircuitOverlayService : CircuitHandler, ICrossCircuitOverlayService, IDisposable
{
    /// <summary>
    /// Scoped per circuit. It also acts as a CircuitHandler, so connection and close events for
    /// this circuit arrive here.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.CrossCircuitOverlayService");
    private readonly CircuitMessageBus _circuitMessageBus;
    private readonly ICircuitContext _circuitContext;
    private readonly TabState _tabState;

    /// <summary>
    /// The bus is subscribed lazily on the first overlay show, so a circuit that never shows an
    /// overlay never receives server messages here.
    /// </summary>
    private bool _isSubscribed;
    private bool _isDisposed;

    /// <summary>
    /// Event raised when toolbar overlay is clicked in another circuit.
    /// Server circuit handlers should subscribe to this event.
    /// </summary>
    public event EventHandler<string>? OnToolbarOverlayClicked;

    /// <summary>
    /// Tracks which toolbar overlays are active on this circuit.
    /// Re-announced when the window reconnects after a disconnect.
    /// Thread-safe via lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, bool> _activeOverlays = new();

    public CrossCircuitOverlayService(
        CircuitMessageBus circuitMessageBus,
        ICircuitContext circuitContext,
        TabState tabState)
    {
        _circuitMessageBus = circuitMessageBus;
        _circuitContext = circuitContext;
        _tabState = tabState;
    }

    /// <summary>
    /// Once disposed, it never subscribes again, so a late NotifyOverlayShowing after Dispose
    /// cannot leave a handler on the shared bus.
    /// </summary>
    private void EnsureSubscribed()
    {
        if (!_isSubscribed && !_isDisposed)
        {
            _circuitMessageBus.OnMessage += HandleCircuitMessage;
            _isSubscribed = true;
        }
    }

    /// <summary>
    /// Client overlay view calls this when a toolbar overlay is shown.
    /// Only broadcasts overlay-showing if this tab is the active tab for its window.
    /// The overlay is always tracked for reconnection re-announcement regardless.
    /// </summary>
    /// <param name="overlayId">Unique identifier for the overlay</param>
    /// <param name="isDismissible">Whether clicking outside the overlay dismisses it</param>
    public void NotifyOverlayShowing(string overlayId, bool isDismissible)
    {
        EnsureSubscribed();

        // Always track the overlay so we can re-announce on reconnect
        lock (_activeOverlays)
        {
            // The key is the overlay ID, so showing the same overlay again only updates its
            // dismissible flag and never adds a duplicate.
            _activeOverlays[overlayId] = isDismissible;
        }

        // Only announce to OTHER circuits if we are the active tab.
        // Non-active tabs don't need to block the active tab's shield overlay.
        if (_tabState.IsActiveTab)
        {
            PublishOverlayShowing(overlayId, isDismissible);
        }
    }

    /// <summary>
    /// Client overlay view calls this when a toolbar overlay is hidden.
    /// Always signals hide and removes from the active overlay tracking.
    /// </summary>
    /// <param name="overlayId">The overlay ID that's now hidden</param>
    public void NotifyOverlayHiding(string overlayId)
    {
        lock (_activeOverlays)
        {
            _activeOverlays.Remove(overlayId);
        }

        // Hiding is published even from an inactive tab or for an ID that was never tracked, so a
        // stale shield elsewhere is always cleared.
        _circuitMessageBus.Publish(
            "overlay-hiding",
            overlayId,
            _circuitContext.WindowId,
            CircuitMessageSource.Client);
    }

    /// <summary>
    /// Publish overlay-showing message for a single overlay ID + dismissible state.
    /// </summary>
    private void PublishOverlayShowing(string overlayId, bool isDismissible)
    {
        // Payload format is "id|flag". For example, "search|1" means the search overlay is
        // dismissible. An ID that itself contains '|' would make the split ambiguous for the
        // receiver.
        var payload = $"{overlayId}|{(isDismissible ? "1" : "0")}";
        _circuitMessageBus.Publish(
            "overlay-showing",
            payload,
            _circuitContext.WindowId,
            CircuitMessageSource.Client);
    }

    /// <summary>
    /// Handles only server-sourced messages, which skips this service's own client publishes on the
    /// same bus. A window ID of 0 on either side counts as a wildcard.
    /// </summary>
    private void HandleCircuitMessage(object? sender, CircuitMessage message)
    {
        // Only process messages originating from SERVER
        if (message.Source != CircuitMessageSource.Server)
            return;

        // Check window ID - ignore messages for other windows
        if (_circuitContext.WindowId != 0 && message.WindowId != 0 && 
            message.WindowId != _circuitContext.WindowId)
            return;

        // Handle toolbar-overlay-clicked from server
        if (message.MessageType == "toolbar-overlay-clicked" && !string.IsNullOrEmpty(message.Payload))
        {
            OnToolbarOverlayClicked?.Invoke(this, message.Payload);
            return;
        }

        // Tab activation transition: this tab became the active tab.
        // Re-announce overlays so the window can re-block its inactive tab shields.
        if (message.MessageType == "tab-activated")
        {
            // A tab-activated message without a target tab ID is ignored.
            if (message.TargetTabId is Guid activatedTabId)
            {
                if (activatedTabId == _tabState.TabId)
                {
                    ReannounceActiveOverlays("tab activated");
                }
                else
                {
                    // Another tab was activated. If we have active overlays, hide them
                    // since we're no longer the active tab.
                    PublishHidingForActiveOverlays("tab deactivated");
                }
            }
        }
    }

    /// <summary>
    /// Publishes hiding but keeps the tracking, so OnConnectionUpAsync can restore the same
    /// overlays.
    /// </summary>
    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Remote client circuit went down (network disruption).
        // Hide toolbar shield on all windows so user can interact if circuit comes back.
        // Overlays are still tracked in _activeOverlays so we can re-announce on reconnect.
        PublishHidingForActiveOverlays("connection down");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when a circuit reconnects after a disconnect.
    /// The window may have lost its in-memory overlay tracking state,
    /// so we re-announce any active overlays to restore the shield.
    /// Only announces if this tab is still the MRU tab.
    /// </summary>
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (_tabState.IsActiveTab)
        {
            ReannounceActiveOverlays("reconnect");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-publishes overlay-showing for all currently tracked active overlays.
    /// Called on reconnect and tab activation transition to restore toolbar shield.
    /// </summary>
    private void ReannounceActiveOverlays(string reason)
    {
        // Snapshot under the lock, then publish outside it, so bus handlers never run while the
        // dictionary is locked.
        KeyValuePair<string, bool>[] overlays;
        lock (_activeOverlays)
        {
            overlays = _activeOverlays.ToArray();
        }

        foreach (var kvp in overlays)
        {
            logger.Info(LogMessage.Create(
                $"Re-announcing overlay {kvp.Key} ({reason}, windowId={_circuitContext.WindowId})"));
            PublishOverlayShowing(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Called when a circuit is removed from an active pool (blur timeout, explicit cleanup).
    /// The remote client is now paused - hide the toolbar so the user can interact
    /// with whatever is good now.
    /// </summary>
    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Always hide overlays when circuit finally closes.
        // The window is either: closed entirely, being reacquired, or going to sleep.
        // In all cases, toolbar shield should be hidden.
        PublishHidingForActiveOverlays("circuit closed");
        
        // Also clear the active overlays tracking so stale state doesn't persist
        lock (_activeOverlays)
        {
            // Hiding is published before clearing; clearing first would leave nothing to hide.
            _activeOverlays.Clear();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Publishes overlay-hiding for all currently tracked active overlays.
    /// </summary>
    private void PublishHidingForActiveOverlays(string reason)
    {
        KeyValuePair<string, bool>[] overlays;
        lock (_activeOverlays)
        {
            overlays = _activeOverlays.ToArray();
        }

        foreach (var kvp in overlays)
        {
            logger.Info(LogMessage.Create(
                $"Hiding toolbar overlay {kvp.Key} ({reason}, windowId={_circuitContext.WindowId})"));
            _circuitMessageBus.Publish(
                "overlay-hiding",
                kvp.Key,
                _circuitContext.WindowId,
                CircuitMessageSource.Client);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;

        if (_isSubscribed)
        {
            _circuitMessageBus.OnMessage -= HandleCircuitMessage;
            _isSubscribed = false;
        }
    }
}
