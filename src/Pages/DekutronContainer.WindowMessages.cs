using System.Text.Json;
using ElectronNET.API;
using Deku.Services;
using Dekutron.Services;
using Venus;
using Venus.CommandManager;
using Venus.Controls.Menu;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Dekutron.Pages;

/// <summary>
/// DekutronContainer is the application shell for a single Dekutron window.
///
/// It routes toolbar clicks, native menu commands, deep links and test messages
/// received for the window, and hosts the toolbar and tab context popup menus.
/// </summary>
public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    #region Methods

    /// <summary>
    /// Handles circuit messages sent to this window: toolbar clicks, native menu
    /// commands, hints, deep links and focus changes.
    /// </summary>
    private void HandleMainWindowMessage(CircuitMessage message)
    {
        switch (message.MessageType)
        {
            case "toolbar-click:main-menu":
                _ = InvokeAsync(() => ShowToolbarMenuAsync("MainToolbarMenu", message.Payload, false)).EnableExceptionLogging("DekutronContainer.ShowToolbarMenu");
                break;

            case "toolbar-click:brains-list":
                _ = InvokeAsync(() =>  ShowBrainsListAsync(message.Payload)).EnableExceptionLogging("DekutronContainer.ShowBrainsList");
                break;

            case "toolbar-click:login":
            case "toolbar-click:navigate":
                _ = InvokeAsync(() => HandleNavigateAsync(message.Payload)).EnableExceptionLogging("DekutronContainer.HandleNavigate");
                break;

            case "toolbar-click:open-brains-tab":
                _ = InvokeAsync(HandleOpenBrainsTabAsync).EnableExceptionLogging("DekutronContainer.HandleOpenBrainsTab");
                break;

            case "toolbar-click:account":
                _ = InvokeAsync(() => ShowToolbarMenuAsync("AccountMenu", message.Payload, true)).EnableExceptionLogging("DekutronContainer.ShowAccountMenu");
                break;

            case "toolbar-click:settings":
                _ = InvokeAsync(HandleSettingsClickAsync).EnableExceptionLogging("DekutronContainer.HandleSettingsClick");
                break;

            case "toolbar-click:brainbox":
                _ = InvokeAsync(()=> CoreAppActions.ExecuteBrainBoxCommandAsync()).EnableExceptionLogging("DekutronContainer.HandleBrainBoxClick");
                break;

            case "toolbar-click:back":
                _ = InvokeAsync(HandleBackClickAsync).EnableExceptionLogging("DekutronContainer.HandleBackClick");
                break;

            case "toolbar-click:forward":
                _ = InvokeAsync(HandleForwardClickAsync).EnableExceptionLogging("DekutronContainer.HandleForwardClick");
                break;

            case "toolbar-click:tab-context-menu":
                // Payload is JSON: {"x":0,"y":32,"tabId":"<guid>"}
                _ = InvokeAsync(() => ShowTabContextMenuAsync(message.Payload)).EnableExceptionLogging("DekutronContainer.ShowTabContextMenu");
                break;

            case "deep-link":
                // Handle deep link forwarded via the message bus
                _ = InvokeAsync(() => HandleDeepLinkViaMessageBus(message.Payload)).EnableExceptionLogging("DekutronContainer.HandleDeepLink");
                break;

            case "native-menu-command":
                // Only execute if this window's active tab is the current one.
                // Menu commands must only affect the window's currently-displayed brain.
                if (!string.IsNullOrEmpty(message.Payload) && IsFocusedWindowActiveTab())
                {
                    var menuCommandId = message.Payload;
                    _ = InvokeAsync(async () =>
                    {
                        await ExecuteNativeMenuCommand(menuCommandId);
                        // Undo/redo labels and the menu snapshot are resent after the command, in
                        // this order, because the command may have changed the undo stack and
                        // which items are enabled.
                        await SendUndoRedoStackLabelsAsync();
                        await SendMenuStateSnapshotAsync();
                    }).EnableExceptionLogging("DekutronContainer.ExecuteNativeMenuCommand");
                }
                break;

            case "request-undo-redo-labels":
                _ = InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("DekutronContainer.SendUndoRedoStackLabels");
                break;

            case "menu-command-ids":
                HandleMenuCommandIds(message.Payload);
                break;

            case "native-menu-dynamic":
                // Dynamic menu item was clicked.
                // Only the window whose active tab matches handles it; other DekutronContainers must ignore this message.
                if (IsFocusedWindowActiveTab())
                    HandleDynamicMenuCommand(message.Payload);
                break;

            case "show-hint":
                _ = InvokeAsync(() => ShowRedirectedHintAsync(message.Payload)).EnableExceptionLogging("DekutronContainer.ShowRedirectedHint");
                break;

            case "hide-hint":
                _ = InvokeAsync(HideRedirectedHintAsync).EnableExceptionLogging("DekutronContainer.HideRedirectedHint");
                break;

            case "tab-activated":
            case "window-focused":
                // Reuse ContainerFocusedHandler for focus handling.
                ContainerFocusedHandler(this, EventArgs.Empty);
                break;

            case "window-blurred":
                ContainerBlurredHandler(this, EventArgs.Empty);
                break;

            case "request-navigation-state":
                // Main process is requesting our current navigation state
                PublishNavigationState();
                break;
        }
    }

    /// <summary>
    /// Handles E2E test messages. These trigger actual UI changes for automated testing.
    /// </summary>
    private void HandleE2EMessage(CircuitMessage message)
    {
        // Extract correlationId from payload for signaling
        string? correlationId = null;
        // A payload that is missing, not JSON or without correlationId leaves correlationId null;
        // the command still runs but nothing is signalled back.
        try
        {
            if (!string.IsNullOrEmpty(message.Payload))
            {
                using var doc = JsonDocument.Parse(message.Payload);
                if (doc.RootElement.TryGetProperty("correlationId", out var cidElement))
                    correlationId = cidElement.GetString();
            }
        }
        catch { /* correlationId extraction is best-effort; command still proceeds */ }

        _ = InvokeAsync(async () =>
        {
            try
            {
                switch (message.MessageType)
                {
                    case "e2e:open-brain":
                    {
                        // Parsing errors here, including a missing property or an id that is not a
                        // GUID, fall to the catch below and are reported as an error for the
                        // correlationId.
                        using var payload = JsonDocument.Parse(message.Payload!);
                        var brainId = payload.RootElement.GetProperty("brainId").GetGuid();
                        await CoreAppActions.OpenBrainAsync(brainId);
                        break;
                    }

                    case "e2e:close-tab":
                    {
                        using var payload = JsonDocument.Parse(message.Payload!);
                        var tabId = payload.RootElement.GetProperty("tabId").GetGuid();
                        await CoreAppActions.CloseTabAsync(tabId);
                        break;
                    }

                    case "e2e:activate-thought":
                    {
                        using var payload = JsonDocument.Parse(message.Payload!);
                        var brainId = payload.RootElement.GetProperty("brainId").GetGuid();
                        var thoughtId = payload.RootElement.GetProperty("thoughtId").GetGuid();
                        await CoreAppActions.ActivateThoughtAsync(brainId, thoughtId);
                        break;
                    }

                    case "e2e:execute-brainbox":
                    {
                        await CoreAppActions.ExecuteBrainBoxCommandAsync();
                        break;
                    }

                    default:
                        logger.Warn(LogMessage.Create($"Unknown E2E message type: {message.MessageType}"));
                        // Returns without signalling, so a test waiting on this correlationId for
                        // an unknown type gets neither completion nor error.
                        return; // Don't signal for unknown message types
                }

                // Signal successful completion
                if (correlationId != null)
                    E2ETestService.SignalCompleted(CircuitMessageBus, correlationId);
            }
            catch (Exception ex)
            {
                // Every failure is logged, but only signalled when the payload carried a
                // correlationId.
                logger.Error(LogMessage.Create($"Error handling E2E message '{message.MessageType}': {ex.Message}"));
                if (correlationId != null)
                    E2ETestService.SignalError(CircuitMessageBus, correlationId, ex.Message);
            }
        }).EnableExceptionLogging("DekutronContainer.HandleE2EMessage");
    }

    /// <summary>
    /// Handles deep links forwarded via the message bus.
    /// </summary>
    private async Task HandleDeepLinkViaMessageBus(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return;
    
        logger.Info(LogMessage.Create($"DekutronContainer handling deep link via message bus: {url}"));
    
        try
        {
            // A malformed URL throws here and is caught below; only a route the deep-link service
            // resolves to non-empty is handled.
            var uri = new Uri(url);
            var route = await DeepLinkService.ParseDeepLinkUriAsync(uri);
        
            if (!string.IsNullOrEmpty(route))
            {
                // Use the existing OnDeepLinkReceived handler
                await OnDeepLinkReceived(route);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error processing deep link: {ex.Message}"));
        }
    }

    /// <summary>
    /// Shows a hint at a specific position (received from the main process).
    /// </summary>
    private async Task ShowRedirectedHintAsync(string? payload)
    {
        if (string.IsNullOrEmpty(payload))
            return;

        try
        {
            // Property names match case-insensitively, so "x" and "X" both bind.
            var data = JsonSerializer.Deserialize<HintPayload>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (data == null)
                return;

            // Call the same hint display method used for local hints
            await VenusJS.VenusUtilsInvokeVoidAsync("showHintAt", data.X, data.Y, data.Text, new { direction = "up" });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error showing redirected hint: {ex.Message}"));
        }
    }

    /// <summary>
    /// Hides the hint (received from the main process).
    /// </summary>
    private async Task HideRedirectedHintAsync()
    {
        try
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("hideHint");
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error hiding redirected hint: {ex.Message}"));
        }
    }

    #endregion // Methods

    #region Toolbar Menu Methods

    /// <summary>
    /// Shows the appropriate toolbar menu popup.
    /// Payload is JSON: { "x": number, "y": number }
    /// </summary>
    /// <param name="menuId">Menu id, e.g. MainToolbarMenu or AccountMenu.</param>
    /// <param name="payload">JSON payload with x and y coordinates.</param>
    /// <param name="anchorRight">When true, x is treated as the right edge and the popup is measured then repositioned.</param>
    private async Task ShowToolbarMenuAsync(string menuId, string? payload, bool anchorRight = false)
    {
        // Popovers are null until the container has rendered, so clicks that arrive before it is
        // ready wait instead of being dropped.
        if (!_isReady)
            await WaitForReadyAsync();

        if (_toolbarMenuPopover is null)
            return;

        // Parse coordinates from payload
        double x = 8, y = 0;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xEl)) x = xEl.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yEl)) y = yEl.GetDouble();
            }
            catch { /* payload JSON optional; falls back to default coordinates */ }
        }

        // Each show rebuilds the menu data for the current state, so the previous data is disposed
        // first rather than leaked.
        _toolbarMenuData?.Dispose();
        _toolbarMenuData = VulcanCommandManager.GetMenuData(menuId, InteractionManager);

        // Undo/redo items are loaded before the popup is rendered.
        _toolbarMenuAnchorRight = anchorRight;
        // For right-anchored menus the payload's x is the right edge, not the left; it is kept
        // here because the repositioning step after measuring reads it.
        _toolbarMenuRightEdge = x;

        if (menuId == "MainToolbarMenu")
        {
            var brainContext = InteractionManager?.BrainContext;
            // Both lists must be loaded before the popup is rendered, because the undo and redo
            // custom fragments read these fields during render; the callbacks hide the popup and
            // rerender when an undo or redo entry is picked.
            _undoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(brainContext, Localizer, true,
                id => { _toolbarMenuPopover?.Hide(); StateHasChanged(); }, ClientInfo);
            _redoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(brainContext, Localizer, false,
                id => { _toolbarMenuPopover?.Hide(); StateHasChanged(); }, ClientInfo);
        }

        await InvokeAsync(() =>
        {
            StateHasChanged();
            // With anchorRight the popup is first shown far off-screen at x = -9999 so it can
            // render and be measured without flashing at the wrong place; the second Show below
            // moves it to its real position.
            _toolbarMenuPopover.Show(anchorRight ? -9999 : x, y, anchorRight);
        });

        if (anchorRight)
        {
            // Let the popup render once so we can read its offsetWidth, then shift left.
            await Task.Delay(1);
            await InvokeAsync(async () =>
            {
                // If no popup is found the width defaults to 220, so a right edge of 1000 places
                // the popup at x = 780.
                var actualWidth = await JSRuntime.InvokeAsync<double>("eval", "document.querySelector('.popup-window')?.offsetWidth ?? 220");
                // The stored right edge is used rather than x, so the popup's right side lines up
                // with the toolbar button that sent the payload.
                _toolbarMenuPopover.Show(_toolbarMenuRightEdge - actualWidth, y);
            });
        }
    }

    /// <summary>
    /// Shows the TabContextMenu popup anchored at a supplied position.
    /// Sets TargetTab on the interaction manager from the provided tabId so
    /// the menu's commands operate on that tab (not the active one).
    /// Payload JSON: {"x":0,"y":32,"tabId":"&lt;guid&gt;"}
    /// </summary>
    private async Task ShowTabContextMenuAsync(string? payload)
    {
        if (!_isReady)
            await WaitForReadyAsync();

        if (_toolbarMenuPopover is null || _windowTabManager is null)
            return;

        double x = 8, y = 0;
        var tabIdStr = "";

        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xEl)) x = xEl.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yEl)) y = yEl.GetDouble();
                if (doc.RootElement.TryGetProperty("tabId", out var tabEl)) tabIdStr = tabEl.GetString() ?? "";
            }
            catch { /* payload JSON optional; falls back to default coordinates */ }
        }

        IBrainTab? targetTab = null;

        // A tab id that does not match any tab of this window's tab manager leaves targetTab null.
        if (!string.IsNullOrEmpty(tabIdStr) && Guid.TryParse(tabIdStr, out var tabGuid))
            targetTab = _windowTabManager.Tabs.FirstOrDefault(t => t.Id == tabGuid);

        // Set TargetTab on the interaction manager so commands see the right tab.
        if (InteractionManager is DekuInteractionManager dekuInteractionManager)
            dekuInteractionManager.TargetTab = targetTab;

        _toolbarMenuData?.Dispose();
        _toolbarMenuData = VulcanCommandManager.GetMenuData("TabContextMenu", InteractionManager);

        // The tab context menu is always left-anchored; resetting the flag keeps a previous
        // right-anchored account menu from affecting it.
        _toolbarMenuAnchorRight = false;

        await InvokeAsync(() =>
        {
            StateHasChanged();
            _toolbarMenuPopover.Show(x, y);
        });
    }

    /// <summary>
    /// Handles MenuListControl.MenuItemClick — hides the popup when an item is clicked.
    /// </summary>
    private Task HandleToolbarMenuItemClicked(string itemId)
    {
        _toolbarMenuPopover?.Hide();
        return Task.CompletedTask;
    }

    private void OnToolbarMenuVisibilityChanged(bool isVisible)
    {
        if (!isVisible)
        {
            // Menu data is released as soon as the popup closes; the next show always creates
            // fresh data.
            _toolbarMenuData?.Dispose();
            _toolbarMenuData = null;
        }
    }

    /// <summary>
    /// Returns a named custom render fragment for the given id.
    /// Used by menu items that host interactive widgets.
    /// </summary>
    private RenderFragment GetCustomRenderFragment(string id) => id switch
    {
        "UndoCustomRenderFragment"      => UndoCustomRenderFragment,
        "RedoCustomRenderFragment"      => RedoCustomRenderFragment,
        "AccountInfoCustomRenderFragment" => AccountInfoCustomRenderFragment,
        _ => throw new Exception($"Unexpected custom render fragment id: {id}")
    };

    private RenderFragment AccountInfoCustomRenderFragment =>
        (RenderTreeBuilder builder) =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ml-2");
            builder.OpenComponent<AccountInfoWidget>(2);
            builder.AddComponentParameter(3, "Account", ClientInfo.Account);
            builder.AddComponentParameter(4, "OnClick", (Action)(() => { _toolbarMenuPopover?.Hide(); }));
            builder.CloseComponent();
            builder.CloseElement();
        };


    /// <summary>
    /// Undo section of the Edit submenu of MainToolbarMenu.
    /// </summary>
    private RenderFragment UndoCustomRenderFragment =>
        (RenderTreeBuilder builder) =>
        {
            var items = _undoMenuItems;
            // An empty or unloaded undo list shows one disabled placeholder item; it is created
            // once and reused on later renders.
            if (items is null or { Count: 0 })
            {
                _undoPlaceholderMenuItem ??= new MenuItem(Localizer["UndoRedo.NothingToUndo"], "") { IsEnabled = false };
                items = [_undoPlaceholderMenuItem];
            }
            builder.OpenComponent<MenuListControl>(0);
            builder.AddComponentParameter(1, "MenuItems", items);
            builder.CloseComponent();
        };

    /// <summary>Redo section of the Edit submenu of MainToolbarMenu.</summary>
    private RenderFragment RedoCustomRenderFragment =>
        (RenderTreeBuilder builder) =>
        {
            var items = _redoMenuItems;
            // Same rule as undo: one cached, disabled "nothing to redo" item stands in for an
            // empty list.
            if (items is null or { Count: 0 })
            {
                _redoPlaceholderMenuItem ??= new MenuItem(Localizer["UndoRedo.NothingToRedo"], "") { IsEnabled = false };
                items = [_redoPlaceholderMenuItem];
            }
            builder.OpenComponent<MenuListControl>(0);
            builder.AddComponentParameter(1, "MenuItems", items);
            builder.CloseComponent();
        };

    #endregion // Toolbar Menu Methods

    #region Brains List Popover

    /// <summary>Shows the brains list popover at the given position.</summary>
    private async Task ShowBrainsListAsync(string? payload)
    {
        if (!_isReady)
            await WaitForReadyAsync();

        if (_brainsListPopover is null)
            return;

        double x = 8, y = 0;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xEl)) x = xEl.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yEl)) y = yEl.GetDouble();
            }
            catch { /* payload JSON optional; falls back to default coordinates */ }
        }

        await InvokeAsync(() =>
        {
            _brainsListPopover.Show(x, y);
        });
    }

    /// <summary>Navigates from the brains list: hides popover then navigates.</summary>
    private async Task HandleBrainsListNavigateAsync(VulcanShared.NavigateToBrainEventArgs args)
    {
        _brainsListPopover?.Hide();
        if (_windowTabManager is not null)
        {
            await _windowTabManager.NavigateAndUpdateTabsAsync(args.Route, args.ForceUseCurrentTab, true, args.SkipAutoIndexOnLoad);
        }
    }

    #endregion

    #region Toolbar Commands

    /// <summary>Handles Dekutron root-window settings toolbar clicks by running the existing command path.</summary>
    private Task HandleSettingsClickAsync()
    {
        var command = VulcanCommandManager.GetCommandById(InteractionManager, "MainMenu.Settings");
        command?.VerifyAndExecute();
        return Task.CompletedTask;
    }

    /// <summary>Handles Dekutron root-window BrainBox toolbar clicks by running the existing command path.</summary>
    private async Task HandleBrainBoxClickAsync()
    {
        var command = new BrainBoxCommand(InteractionManager);

        await command.VerifyAndExecuteAsync();
    }

    private async Task HandleNavigateAsync(string? targetRoute)
    {
        // An empty or missing route navigates to the root "/".
        var route = string.IsNullOrEmpty(targetRoute) ? "/" : targetRoute;

        // Without a tab manager navigation goes straight through the NavigationManager, so tabs
        // are not updated.
        if (_windowTabManager is not null)
            await _windowTabManager.NavigateAndUpdateTabsAsync(route, forceUseCurrentTab: true, showWaitCursor: true, skipAutoIndexOnLoad: false);
        else
            NavigationManager.NavigateTo(route, forceLoad: false, replace: false);
    }

    private async Task HandleOpenBrainsTabAsync()
    {
        if (_windowTabManager is not null)
            await _windowTabManager.CreateBrainsTabAsync(showWaitCursor: true);
    }

    /// <summary>Handles back-button clicks by running the existing browser-history command.</summary>
    private Task HandleBackClickAsync()
    {
        var command = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.NavigateBackward");
        command?.VerifyAndExecute();
        return Task.CompletedTask;
    }

    /// <summary>Handles forward-button clicks by running the existing browser-history command.</summary>
    private Task HandleForwardClickAsync()
    {
        var command = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.NavigateForward");
        command?.VerifyAndExecute();
        return Task.CompletedTask;
    }

    /// <summary>Publishes current navigation state to main process via message bus.</summary>
    private void PublishNavigationState()
    {
        var canGoBack = PageHistory.CanGoBack();
        var canGoForward = PageHistory.CanGoForward();
        var payload = JsonSerializer.Serialize(new { canGoBack, canGoForward });
        // The payload is JSON such as {"canGoBack":true,"canGoForward":false}, sent for this
        // window's id.
        CircuitMessageBus.Publish("navigation-state-update", payload, _windowId, CircuitMessageSource.WindowTabManager);
    }

    /// <summary>Handles navigation state changes from the page history.</summary>
    private void OnNavigationStateChanged()
    {
        // Only the active tab publishes, so a background tab's history cannot overwrite the
        // toolbar's back/forward state.
        if (!TabState.IsActiveTab)
            return;

        PublishNavigationState();
    }

    #endregion // Toolbar Commands

    #region Lifecycle

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The component can be disposed while awaiting JS interop, so each await below is followed
        // by a disposal check before more setup runs.
        if (_isDisposed)
            return;

        if (firstRender)
        {
            // The dispatcher captures its context on the first render, before any setup that may
            // dispatch through it.
            if (MainThreadDispatcher is ElectronMainThreadDispatcher electronDispatcher)
                electronDispatcher.CaptureContext();

            _objRef = DotNetObjectReference.Create(this);
            await VulcanJS.GestureRecognizerJSInvokeVoidAsync("init", _objRef);
            if (_isDisposed)
                return;

            if (OperatingSystem.IsMacOS())
            {
                await VenusJS.KeyboardJSInvokeVoidAsync("initUndoContextTracking", _objRef);
                if (_isDisposed)
                    return;
            }

            // A window id of 0 means none is known yet, so it is read back from JS first.
            if (_windowId == 0)
                await RestoreWindowIdFromJSAsync();

            // Started without awaiting, so the first render returns while this setup waits for
            // readiness.
            _ = HandleFirstCompleteRenderSetupAsync().EnableExceptionLogging("DekutronContainer.OnAfterRenderAsync");
        }

        // Readiness follows initialization on every render, so it can turn true on a later render
        // than the first.
        _isReady = _isInitialized;
    }

    /// <summary>
    /// Determines the Electron window id (stored in JS, from the URL, or the first valid window)
    /// and registers this window's tab manager under it.
    /// </summary>
    private async Task RegisterWindowTabManagerAsync()
    {
        try
        {
            // A window id stored earlier in JS wins over the URL, so a reloaded page keeps its
            // window id.
            var storedWindowId = await JSRuntime.InvokeAsync<int>("eval", "window._electronWindowId || 0");
            if (storedWindowId > 0)
            {
                _electronWindowId = storedWindowId;
                logger.Info(LogMessage.Create($"RegisterWindowTabManagerAsync: Using stored windowId = {_electronWindowId}"));
            }
            else
            {
                var urlWindowId = await JSRuntime.InvokeAsync<string>("eval", "new URLSearchParams(window.location.search).get('windowId')");
                logger.Info(LogMessage.Create($"RegisterWindowTabManagerAsync: windowId from URL = '{urlWindowId}'"));

                // A missing, non-numeric or non-positive URL value falls back to the first valid
                // browser window, or -1 when none exist.
                if (int.TryParse(urlWindowId, out var parsedWindowId) && parsedWindowId > 0)
                {
                    _electronWindowId = parsedWindowId;
                    logger.Info(LogMessage.Create($"RegisterWindowTabManagerAsync: Using URL windowId = {_electronWindowId}"));
                }
                else
                {
                    var windows = ElectronWindowManager.ValidBrowserWindows.ToList();
                    logger.Info(LogMessage.Create($"RegisterWindowTabManagerAsync: No URL windowId, {windows.Count} windows exist"));
                    var firstWindow = windows.FirstOrDefault();
                    _electronWindowId = firstWindow != null ? firstWindow.Id : -1;
                    logger.Info(LogMessage.Create($"RegisterWindowTabManagerAsync: Using fallback windowId = {_electronWindowId}"));
                }

                // Only a positive id is stored in JS; -1 is never persisted, so a later attempt
                // can still find the real id.
                if (_electronWindowId > 0)
                {
                    await JSRuntime.InvokeVoidAsync("eval", $"window._electronWindowId = {_electronWindowId}");
                    logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: Stored windowId in JS"));
                }
            }

            logger.Info(LogMessage.Create($"DekutronContainer registering with window ID: {_electronWindowId}"));

            // Registration needs a positive id and the Electron state type; otherwise the tab
            // manager stays unregistered and only the log records it.
            if (_electronWindowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState electronState)
            {
                electronState.RegisterWindowTabManager(_electronWindowId, _windowTabManager);
                if (_windowTabManager is ElectronWindowTabManager electronTabManager)
                    electronTabManager.WindowId = _electronWindowId;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to register window tab manager: {ex.Message}"));
        }
    }

    /// <summary>Runs launch/activation handling and the update check once the container is ready.</summary>
    private async Task HandleFirstCompleteRenderSetupAsync()
    {
        // Launch and activation requests and the update check both wait for readiness and then run
        // independently, so a failure in one does not stop the other.
        await WaitForReadyAsync();
        _ = HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("DekutronContainer.HandleFirstRenderSetup");
        _ = ScheduleUpdateCheckAsync().EnableExceptionLogging("DekutronContainer.HandleFirstRenderSetup");
    }

    #endregion // Lifecycle
}
