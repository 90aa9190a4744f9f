using System.Web;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using Deku.Services.Platform;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace Dekutron.Pages;

/// <summary>
/// Entry page for every new circuit: it sets up the circuit context, runs startup checks once and
/// then performs exactly one navigation, guarded by _hasNavigated.
/// </summary>
[Route("/")]
[Route("/loading")]
public class LoadingPage : Venus.VenusComponentBase, IDisposable
{
    private static readonly TheBrain.Sys.Logging.ILogger logger = LogManager.GetLogger("Dekutron.Pages.LoadingPage");

    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private Venus.VenusSession VenusSession { get; set; } = null!;
    [Inject] private StartupChecksService StartupChecksService { get; set; } = null!;
    [Inject] private DekuStateManager DekuStateManager { get; set; } = null!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject] private IPersistentApplicationState PersistentApplicationState { get; set; } = null!;

    [Inject] private IWindowManager WindowManager { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "route")]
    public string? TargetRoute { get; set; }

    [SupplyParameterFromQuery(Name = "startRoute")]
    public string? StartRoute { get; set; }

    /// <summary>
    /// When true, indicates this page replaces its current tab
    /// (e.g., after a WebContents crash in Electron).
    /// A fresh tab is created and the stale tab is removed.
    /// </summary>
    [SupplyParameterFromQuery(Name = "replaceTab")]
    public bool ReplaceTab { get; set; }

    [SupplyParameterFromQuery(Name = "slotId")]
    public int SlotId { get; set; } = -1;

    [SupplyParameterFromQuery(Name = "windowId")]
    public int WindowId { get; set; } = -1;

    [Inject] private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; } = null!;
    [Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!;

    [Inject] private TheBrain.Client.TabState TabState { get; set; } = null!;

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    private EulaDialog? _eulaDialog;
    private bool _showSplash = true;
    private bool _hasNavigated;
    private bool _firstRenderComplete;

    /// <summary>
    /// Setting the same value again does nothing, so repeated hides never queue extra renders;
    /// changes are marshalled through InvokeAsync because callers may run off the render thread.
    /// </summary>
    private bool ShowSplash
    {
        get => _showSplash;
        set
        {
            if (_showSplash != value)
            {
                _showSplash = value;
                InvokeAsync(StateHasChanged);
            }
        }
    }

    // Tab manager of the window this circuit belongs to, resolved in Initialize()
    // from CircuitContext.WindowId.
    private ElectronWindowTabManager? _electronTabManager;

    private TaskCompletionSource<bool>? _eulaCompletionSource;
    private IUpdateHelper? _updateHelper;

    /// <summary>
    /// The EULA dialog and alert dialog are always rendered, so their references exist before the
    /// startup checks call ShowEulaDialogAsync or ShowAlertAsync.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrainPageSplashScreen>(0);
        builder.AddComponentParameter(1, "IsVisible", ShowSplash);
        builder.CloseComponent();

        builder.OpenComponent<EulaDialog>(2);
        builder.AddComponentReferenceCapture(3, value => _eulaDialog = (EulaDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<Venus.Controls.Dialogs.AlertAndStatusDialog>(4);
        // The session's alert dialog is the one captured here, which is what ShowAlertAsync relies
        // on through DisplayAlert.
        builder.AddComponentReferenceCapture(5, value => VenusSession.AlertAndStatusDialog = (Venus.Controls.Dialogs.AlertAndStatusDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Context set-up must run before the tab manager lookup below, which is keyed by
    /// CircuitContext.WindowId; a circuit that is already initialized keeps its existing context.
    /// </summary>
    protected override void Initialize()
    {
        // Initialize circuit context from URL query parameters for Electron
        // Each circuit (Blazor SignalR connection) has its own context
        if (!CircuitContext.IsInitialized)
        {
            string url = NavigationManager.Uri;

            // Check if this is a lightweight page request - initialize as lightweight worker
            if (ElectronGlobalWebViewPoolManager.IsLightweightUrl(url))
            {
                int lightweightWindowId = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(url);
                CircuitContext.Initialize(ElectronCircuitType.Lightweight, lightweightWindowId);
                // Replace URL with canonical lightweight route
                NavigationManager.NavigateTo($"/lightweight{new Uri(url).Query}", forceLoad: false, replace: true);
                // Lightweight circuits stop here, so they never subscribe to tab, update or
                // startup-check events.
                return;
            }
            // Check if this is a PoolView request (worker hosting slots in global pool)
            else if (ElectronGlobalWebViewPoolManager.IsPoolViewUrl(url))
            {
                int poolViewWindowId = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(url);
                CircuitContext.Initialize(isPoolView: true, windowId: poolViewWindowId);
                // Register callback so this PoolView circuit follows the host window
                // when the slot is transferred to another window
                if (SlotId >= 0)
                {
                    var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
                    if (slot != null)
                    {
                        // Only a non-negative SlotId that resolves to a slot gets this callback;
                        // otherwise the circuit keeps the window id read from the URL.
                        slot.OnWindowIdChanged = newWindowId =>
                        {
                            // Update the circuit context
                            CircuitContext.UpdateWindowId(newWindowId);
                            logger.Info(LogMessage.Create($"Circuit window ID updated to {newWindowId} via slot transfer"));
                        };
                    }
                }
            }
        }

        // Get per-window tab manager - circuit context already initialized above
        if (CircuitContext.IsInitialized && WindowManager is ElectronWindowManager electronWindowManager)
        {
            _electronTabManager = electronWindowManager.GetWindowTabManager(CircuitContext.WindowId);
        }

        // Subscribe to tab activation events
        // Don't check navigation state here - the handler itself checks if navigation has already occurred
        if (_electronTabManager != null)
        {
            _electronTabManager.OnTabActivated += HandleTabActivated;
        }

        _updateHelper = ServiceProvider.GetService<IUpdateHelper>();
        if (_updateHelper != null)
        {
            _updateHelper.OnUpdateFailed += UpdateFailedOrRejectedHandler;
            _updateHelper.OnApplyUpdateRejected += UpdateFailedOrRejectedHandler;
        }

        // These delegates are assigned on every Initialize, so the most recently initialized page
        // decides which UI the startup checks use.
        StartupChecksService.ShowEulaDialogAsync = ShowEulaDialogAsync;
        StartupChecksService.ShowEulaUpdatedNotification = ShowEulaUpdatedNotification;
        StartupChecksService.ShowAlertAsync = ShowAlertAsync;
        StartupChecksService.BeginInteractiveUpdate = () => _updateHelper?.BeginInteractiveUpdate();
        StartupChecksService.OpenUrlAsync = async url => await Electron.Shell.OpenExternalAsync(url);
        StartupChecksService.ChecksCompleted += OnStartupChecksCompleted;
    }

    /// <summary>
    /// Only the first render does anything, and the steps run in a fixed order: non-PoolView
    /// redirect, crash replacement, waiting for background init, explicit target route, then
    /// startup checks or pending route.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _hasNavigated)
        {
            return;
        }

        _firstRenderComplete = true;

        // Check if this is a PoolView URL
        bool isPoolView = ElectronGlobalWebViewPoolManager.IsPoolViewUrl(NavigationManager.Uri);

        // Non-PoolView requests are sent to the primary window route.
        if (!isPoolView)
        {
            // Example: WindowId 3 with StartRoute "/a b" gives
            // "/window?windowId=3&startRoute=%2Fa%20b"; a WindowId of 0 or below drops the
            // parameter and the start route uses "?".
            string primaryUrl = WindowId > 0 ? $"/window?windowId={WindowId}" : "/window";
            if (!string.IsNullOrEmpty(StartRoute))
            {
                primaryUrl += (WindowId > 0 ? "&" : "?") + $"startRoute={Uri.EscapeDataString(StartRoute)}";
            }
            NavigateToRoute(primaryUrl);
            return;
        }

        // If this tab is replacing its current tab (crash recovery),
        // create a fresh tab and remove the crashed one.
        if (ReplaceTab && SlotId >= 0 && _electronTabManager != null)
        {
            await HandleReplaceTabAsync();
            return;
        }

        // If app initialization is still in progress (background task),
        // wait for it to complete before resolving routes.
        if (DekuStateManager.IsPerformingAppStartupChecks)
        {
            // The route is resolved later in HandleAppInitializationCompleted, not here.
            WaitForAppInitializationCompletion();
            return;
        }

        // If there is a target route, navigate to it normally
        if (!string.IsNullOrEmpty(TargetRoute))
        {
            TryUpdateTabStateFromSlot();
            // TargetRoute arrives URL-encoded in the query, so it is decoded before navigating.
            NavigateToRoute(HttpUtility.UrlDecode(TargetRoute));
            return;
        }

        if (DekuStateManager.ShouldPerformAppStartupChecks)
        {
            // Perform startup checks (EULA, update) before allowing content to load
            await StartupChecksService.PerformStartupChecksAsync();
        }
        else
        {
            // No startup checks needed, navigate immediately
            await CheckPendingRouteAsync();
        }
    }

    private bool _isWaitingForAppInitCompletion;
    private bool _isWaitingForTabRestoration;
    private Action<Deku.Services.Platform.IPlatformWindow>? _tabRestorationHandler;

    /// <summary>
    /// Subscribes to the background app initialization completion event.
    /// When init completes, resumes the loading flow.
    /// </summary>
    private void WaitForAppInitializationCompletion()
    {
        if (_isWaitingForAppInitCompletion) return;
        _isWaitingForAppInitCompletion = true;
        DekuStateManager.AppInitializationCompleted += HandleAppInitializationCompleted;
    }

    private void HandleAppInitializationCompleted(object? sender, EventArgs e)
    {
        // One-shot handler: it unsubscribes first so a second completion signal is ignored.
        DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
        _isWaitingForAppInitCompletion = false;
        if (_hasNavigated) return;

        if (!string.IsNullOrEmpty(TargetRoute))
        {
            TryUpdateTabStateFromSlot();
            NavigateToRoute(HttpUtility.UrlDecode(TargetRoute));
        }
        else
        {
            // Runs on the Blazor sync context because the event may be raised from a background
            // thread.
            InvokeAsync(CheckPendingRouteAsync);
        }
    }

    /// <summary>
    /// Shows the EULA dialog and returns true if accepted, false if rejected.
    /// </summary>
    private Task<bool> ShowEulaDialogAsync()
    {
        // Hide the loading splash so the EULA dialog is visible
        ShowSplash = false;

        // A new completion source replaces any earlier one; the accept and reject handlers
        // complete whichever one is current.
        _eulaCompletionSource = new TaskCompletionSource<bool>();

        if (_eulaDialog == null)
        {
            logger.Error(LogMessage.Create("EULA dialog reference is null"));
            // With no dialog reference, the EULA is reported as rejected rather than waiting
            // forever.
            _eulaCompletionSource.SetResult(false);
            return _eulaCompletionSource.Task;
        }

        _eulaDialog.OnAccepted += OnEulaAccepted;
        _eulaDialog.OnRejected += OnEulaRejected;
        _eulaDialog.Show(justCheckIfAccepted: false);

        return _eulaCompletionSource.Task;
    }

    /// <summary>
    /// Unsubscribes from EULA dialog events.
    /// </summary>
    private void UnsubscribeEula()
    {
        if (_eulaDialog != null)
        {
            _eulaDialog.OnAccepted -= OnEulaAccepted;
            _eulaDialog.OnRejected -= OnEulaRejected;
        }
    }

    /// <summary>
    /// Handles the EULA accepted event.
    /// </summary>
    private void OnEulaAccepted(object? sender, EventArgs e)
    {
        UnsubscribeEula();
        _eulaCompletionSource?.TrySetResult(true);
    }

    /// <summary>
    /// Handles the EULA rejected event.
    /// </summary>
    private void OnEulaRejected(object? sender, EventArgs e)
    {
        UnsubscribeEula();
        _eulaCompletionSource?.TrySetResult(false);
    }

    /// <summary>
    /// Shows a notification informing the user that the EULA has been updated.
    /// </summary>
    private void ShowEulaUpdatedNotification()
    {
        var notification = new Venus.Model.VenusNotification(Venus.Model.NotificationType.Information, EulaVersions.UpdatedNotificationId)
        {
            Title = Localizer["EulaDialog.UpdatedNoticeTitle"],
            Description = Localizer["EulaDialog.UpdatedNoticeDescription"],
        };

        ClientInfo.AddNotification(notification);
    }

    private void UpdateFailedOrRejectedHandler(object? sender, EventArgs e)
    {
        StartupChecksService.OnUpdateFailedOrRejected();
    }

    /// <summary>
    /// Shows an app-themed alert dialog with the given buttons and returns the selected button index.
    /// </summary>
    private Task<int> ShowAlertAsync(string message, string title, string[] buttonLabels)
    {
        // Hide the loading splash so the alert dialog is visible
        ShowSplash = false;

        // The task only completes when one of the buttons is pressed; with no labels it never
        // completes.
        var tcs = new TaskCompletionSource<int>();

        var buttonFuncs = new Func<Task>[buttonLabels.Length];
        for (int i = 0; i < buttonLabels.Length; i++)
        {
            // Copied so that each button reports its own index instead of the final loop value.
            int index = i; // capture for closure
            buttonFuncs[i] = () => { tcs.TrySetResult(index); return Task.CompletedTask; };
        }

        VenusSession.DisplayAlert(message, title, buttonLabels, buttonFuncs);

        return tcs.Task;
    }

    /// <summary>
    /// Handles reload button recovery: replaces crashed tab with a fresh one.
    /// </summary>
    private async Task HandleReplaceTabAsync()
    {
        // Called only when ReplaceTab is set, SlotId is non-negative and a tab manager exists.
        var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);

        if (slot == null)
        {
            logger.Error(LogMessage.Create($"ReplaceTab: Could not find slot {SlotId}"));
            return;
        }

        // Capture the crashed tab's ID and route BEFORE marking as navigated
        Guid? oldTabId = slot.CurrentTabId;

        // Default to brains page if we don't have the route
        string targetRoute = slot.CurrentRoute ?? "/brains";
        // A stored loading route is replaced with "/brains", because reopening it would start this
        // page again.
        if (targetRoute.StartsWith("/loading"))
        {
            targetRoute = "/brains";
        }

        logger.Info(LogMessage.Create($"Reload button: replacing crashed tab {oldTabId} with new tab, route={targetRoute}"));

        // Create a new tab for the reload, especially if the old tab crashed and won't respond.
        await _electronTabManager!.CreateTabFromRouteAsync(targetRoute, activateTab: true);

        // Remove the old crashed tab if it exists
        if (oldTabId.HasValue)
        {
            await _electronTabManager.RemoveTabAsync(oldTabId.Value);
        }

        // Set directly here because this page itself does not navigate; the new tab does.
        _hasNavigated = true;
    }

    /// <summary>
    /// Raised by StartupChecksService after the EULA and update checks have finished.
    /// </summary>
    private void OnStartupChecksCompleted(object? sender, EventArgs e)
    {
        // If this tab has a specific target route, navigate to it directly.
        if (!string.IsNullOrEmpty(TargetRoute))
        {
            TryUpdateTabStateFromSlot();
            NavigateToRoute(HttpUtility.UrlDecode(TargetRoute));
            return;
        }

        // If window restoration created pending tabs, wait for them to be activated
        var persistentState = PersistentApplicationState as ElectronPersistentApplicationState;
        // A WindowId of 0 or below is treated as no window, so restoration is never waited for.
        if (persistentState != null && CircuitContext.WindowId > 0 &&
            persistentState.IsWindowPendingTabRestore(CircuitContext.WindowId))
        {
            WaitForTabRestoration(persistentState);
            return;
        }

        NavigateAfterStartupChecksAsync();
    }

    private void WaitForTabRestoration(ElectronPersistentApplicationState persistentState)
    {
        if (_isWaitingForTabRestoration) return;
        _isWaitingForTabRestoration = true;

        // One-shot handler: it detaches itself on the first WindowTabsRestored for any window,
        // then resumes navigation.
        _tabRestorationHandler = window =>
        {
            _isWaitingForTabRestoration = false;
            persistentState.WindowTabsRestored -= _tabRestorationHandler!;
            _tabRestorationHandler = null;

            // Navigate on the Blazor sync context
            InvokeAsync(NavigateAfterStartupChecksAsync);
        };
        persistentState.WindowTabsRestored += _tabRestorationHandler;
    }

    private async Task NavigateAfterStartupChecksAsync()
    {
        if (_hasNavigated) return;

        // Wait for the restoration completion signal before checking PendingRoute.
        var electronPersistentState = PersistentApplicationState as ElectronPersistentApplicationState;
        if (electronPersistentState != null && CircuitContext.WindowId > 0)
        {
            TaskCompletionSource<string?>? restoreTcs =
                electronPersistentState.GetRestorationCompletionSource(CircuitContext.WindowId);
            if (restoreTcs != null)
            {
                try
                {
                    // A timeout of 15 seconds; when it expires the wait ends and the slot's
                    // pending route is checked anyway.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await restoreTcs.Task.WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    logger.Warn(LogMessage.Create($"Timeout waiting for tab restoration signal on window {CircuitContext.WindowId}"));
                }
            }
        }

        // Check if there's a pending route from tab restoration
        if (SlotId >= 0)
        {
            var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
            if (slot != null && !string.IsNullOrEmpty(slot.PendingRoute))
            {
                UpdateTabStateFromSlot(slot);
                string? pendingRoute = slot.PendingRoute;
                // The pending route is cleared after reading it, so a later check cannot navigate
                // to it a second time.
                slot.PendingRoute = null;

                NavigateToRoute(pendingRoute);
                return;
            }
        }

        // Check if this window has pending tabs that were restored but not yet activated.
        if (electronPersistentState != null && CircuitContext.WindowId > 0 &&
            electronPersistentState.IsWindowPendingTabRestore(CircuitContext.WindowId))
        {
            // Reuse the same wait-for-restoration mechanism
            WaitForTabRestoration(electronPersistentState);
            return;
        }

        // Fallback to home page
        NavigateToRoute(Utils.GetBrainRoute(Guid.Empty));
    }

    /// <summary>
    /// Callback for when a tab becomes the active/visible tab on this window.
    /// </summary>
    private void HandleTabActivated(object? sender, Guid tabId)
    {
        // Activations that arrive before the first render are ignored; OnAfterRenderAsync handles
        // that case.
        if (!_hasNavigated && _firstRenderComplete)
        {
            // Check for pending route when this tab is activated
            InvokeAsync(CheckPendingRoute);
        }
    }

    /// <summary>
    /// Must run on the render sync context; it is only reached through InvokeAsync or from
    /// CheckPendingRouteAsync.
    /// </summary>
    private void CheckPendingRoute()
    {
        if (_hasNavigated)
        {
            return;
        }

        // Check if there's a pending route from window restoration
        if (SlotId < 0) return;

        var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
        if (slot == null) return;

        string? pendingRoute = slot.PendingRoute;
        if (!string.IsNullOrEmpty(pendingRoute))
        {
            // This navigation is intentional - it completes window restoration
            UpdateTabStateFromSlot(slot);
            slot.PendingRoute = null;

            NavigateToRoute(pendingRoute);
            return;
        }

        // No pending route yet - check if tab restoration is in progress and subscribe
        var persistentState = PersistentApplicationState as ElectronPersistentApplicationState;
        if (persistentState != null && CircuitContext.WindowId > 0 &&
            persistentState.IsWindowPendingTabRestore(CircuitContext.WindowId))
        {
            WaitForTabRestoration(persistentState);
        }
    }

    /// <summary>
    /// Waits up to 15 seconds for the restoration signal and then checks the pending route once.
    /// </summary>
    private async Task CheckPendingRouteAsync()
    {
        if (_hasNavigated)
        {
            return;
        }

        // Wait for the restoration completion signal before checking PendingRoute.
        var persistentState = PersistentApplicationState as ElectronPersistentApplicationState;
        if (persistentState != null && CircuitContext.WindowId > 0)
        {
            TaskCompletionSource<string?>? restoreTcs =
                persistentState.GetRestorationCompletionSource(CircuitContext.WindowId);
            if (restoreTcs != null)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await restoreTcs.Task.WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    logger.Warn(LogMessage.Create($"Timeout waiting for tab restoration signal on window {CircuitContext.WindowId}"));
                }
            }
        }

        CheckPendingRoute();
    }

    private void TryUpdateTabStateFromSlot()
    {
        if (SlotId < 0) return;

        var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
        if (slot != null)
        {
            UpdateTabStateFromSlot(slot);
        }
    }

    /// <summary>
    /// The pending tab state is applied once and then cleared, so it only reaches the first page
    /// that loads in the slot.
    /// </summary>
    private void UpdateTabStateFromSlot(ElectronGlobalWebViewSlot slot)
    {
        if (slot.PendingTabState != null)
        {
            TabState.SetProxyTabState(slot.PendingTabState);

            // Consume the pending state by nulling it
            slot.PendingTabState = null;
        }
    }

    /// <summary>
    /// This is the only place the page navigates; the flag is set first so concurrent callers
    /// return early.
    /// </summary>
    private void NavigateToRoute(string route)
    {
        if (_hasNavigated)
        {
            return;
        }

        _hasNavigated = true;

        // Update slot's CurrentRoute
        if (SlotId >= 0)
        {
            var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
            if (slot != null)
            {
                // The slot records the route before navigation, so HandleReplaceTabAsync can
                // reopen it after a crash.
                slot.CurrentRoute = route;
            }
        }

        try
        {
            // The history entry state marks this navigation as a replacement of the loading entry.
            NavigationManager.NavigateTo(route, new NavigationOptions
            {
                HistoryEntryState = "replace-history-entry"
            });
        }
        catch (NavigationException)
        {
            // Ignore navigation exceptions.
        }
    }

    public void Dispose()
    {
        // Unsubscribe from window events
        if (_electronTabManager != null)
        {
            _electronTabManager.OnTabActivated -= HandleTabActivated;
        }

        // Unsubscribe from EULA dialog events (safety in case component is destroyed mid-dialog)
        if (_eulaDialog != null)
        {
            _eulaDialog.OnAccepted -= OnEulaAccepted;
            _eulaDialog.OnRejected -= OnEulaRejected;
        }

        // Unsubscribe from background init completion (safety in case component is destroyed while waiting)
        if (_isWaitingForAppInitCompletion)
        {
            DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
        }

        // Unsubscribe from tab restoration event
        if (_isWaitingForTabRestoration && _tabRestorationHandler != null)
        {
            var persistentState = PersistentApplicationState as ElectronPersistentApplicationState;
            if (persistentState != null)
            {
                persistentState.WindowTabsRestored -= _tabRestorationHandler;
            }
        }

        // Unsubscribe from update helper events
        if (_updateHelper != null)
        {
            _updateHelper.OnUpdateFailed -= UpdateFailedOrRejectedHandler;
            _updateHelper.OnApplyUpdateRejected -= UpdateFailedOrRejectedHandler;
        }

        // The delegates assigned in Initialize are left on the service; only the completion event
        // is detached.
        StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;
    }
}
