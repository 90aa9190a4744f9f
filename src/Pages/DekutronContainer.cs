/*
 * Hosts the page content of one Electron window in its own Blazor circuit and wires that circuit
 * to the window it belongs to. Rendering sets the root font size and then wraps everything in an
 * error boundary. Inside it, cascading values expose the container id, the container itself and an
 * empty toolbar fragment. One of three views is shown: the maintenance overlay, the pending-update
 * page or the page fragment. Popovers and dialogs sit beside that view, and their references are
 * captured for later use. Initialize binds the circuit to a window id and its tab manager,
 * subscribes to the message bus, deep links, page history and app actions, and rebinds when the
 * window id changes. Incoming circuit messages are filtered by window, source and tab before being
 * dispatched.
 */
using System.Text.Json;
using Deku.Services;
using Deku.Services.Controls;
using Deku.Services.Controls.Dialogs;
using Deku.Services.Platform;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.CommandManager;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Controls.Menu;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Services;

namespace Dekutron.Pages;

/// <summary>
/// Content circuit component for Electron pooled main windows.
/// This component runs in a dedicated Blazor circuit (separate from the app circuit),
/// enabling true per-window session isolation.
/// 
/// It renders the page content and provides cascading values (toolbar, dialogs, etc.)
/// to child content components. Commands are routed back to the app circuit.
/// </summary>
public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    /// <summary>
    /// The underlying main page, supplied as a cascading parameter.
    /// </summary>
    [CascadingParameter]
    public IMainPage MainPage { get; set; }

    /// <summary>
    /// Rendered inside the cascading values only when neither maintenance mode nor the
    /// pending-update page is active.
    /// </summary>
    [Parameter] public RenderFragment PageFragment { get; set; }

    /// <summary>
    /// Toolbar for this container, created on first access.
    /// </summary>
    public IDekuMainToolbar DekuMainToolbar
    {
        // Built with PageHistory on first read and reused afterwards, so every caller shares one
        // toolbar instance.
        get => _mainToolbar ??= new ElectronMainToolbar(PageHistory);
    }

    /// <summary>
    /// Forwards to the public property so access through the interface and access through the class
    /// reach the same lazily created toolbar.
    /// </summary>
    IDekuMainToolbar IDekuContainer.DekuMainToolbar => DekuMainToolbar;

    /// <summary>
    /// The PageContext for the content view.
    /// </summary>
    public IPageContext PageContext => _pageContext;

    // Content circuit state
    private IPageContext _pageContext;
    private ElectronMainToolbar _mainToolbar;
    private SyncStatusDialog _syncStatusDialog;
    private DownloadRemoteBrainDialog _downloadRemoteBrainDialog;
    private UpdateDialog _updateDialog;
    private OfflineActivationDialog _offlineActivationDialog;
    private EulaDialog _eulaDialog;
    private SimpleTextInputDialog _createTypeTagDialog;
    private string _createTypeTagDialogListId;
    private IUpdateHelper _updateHelper;
    private bool _isWorkingOnSync;
    private bool _showPendingUpdatePage;  // User clicked Update - showing page with EulaDialog
    private bool _isInitialized;
    private bool _isReady;
    private bool _isDeepLinkSubscribed;
    private DotNetObjectReference<DekutronContainer> _objRef;
    private bool _isDisposed;
    /// <summary>
    /// Renders nothing; it is cascaded as the toolbar fragment so descendants get a harmless no-op
    /// instead of null.
    /// </summary>
    private RenderFragment _emptyToolbarFragment => __builder => { };

    /// <summary>
    /// Read on every render; BuildRenderTree substitutes 16 when this is zero or negative, so a
    /// value of 0 yields "16px".
    /// </summary>
    private double BaseFontSize => NativeHandlers.GetBaseFontSize();

    /// <summary>
    /// Null whenever the MainPage cascading parameter has not been supplied.
    /// </summary>
    private IPlatformWindow CurrentWindow => MainPage?.Window;

    /// <summary>
    /// Reference to the window tab manager for this window/circuit.
    /// </summary>
    private IWindowTabManager _windowTabManager;

    /// <summary>
    /// The window ID for this circuit.
    /// </summary>
    private int _windowId;

    /// <summary>
    /// Set by the component reference captures in BuildRenderTree, so these popover fields stay
    /// null until the first render completes.
    /// </summary>
    private Popover _toolbarMenuPopover;
    private MenuData _toolbarMenuData;
    private Popover _brainsListPopover;
    private List<MenuItem> _undoMenuItems;
    private List<MenuItem> _redoMenuItems;
    private MenuItem _undoPlaceholderMenuItem;
    private MenuItem _redoPlaceholderMenuItem;

    // Tracks the subscriptions behind the content-side menus so they can be released.
    private BrainGraph _subscribedBrainGraph;
    private BrainContext _subscribedMenuBrainContext;
    private IInteractionContext _subscribedSelectionContext;
    private NotesEditorEventBus _subscribedEditorEventBus;
    private FocusManager _subscribedFocusManager;
    /// <summary>
    /// SubscribeToWindowTabManagerForMenu compares against this field so that a tab manager is
    /// never subscribed twice.
    /// </summary>
    private IWindowTabManager _subscribedMenuTabManager;

    // Desktop command menu state
    private Guid? _menuActiveThoughtId;
    /// <summary>
    /// Resolved in Initialize through GetService, which returns null rather than throwing when the
    /// hub is not registered.
    /// </summary>
    private CommandStatusHub _commandStatusHub;
    private List<string> _menuCommandIds = new();
    private List<string> _menuDynamicListIds = new();
    private HashSet<string> _menuVisibilityGatedIds = new();
    private HashSet<string> _menuCheckableIds = new();
    private HashSet<string> _menuEditorFocusGatedIds = new();
    private string _lastSentMenuStateJson;

    private bool _toolbarMenuAnchorRight;
    private double _toolbarMenuRightEdge;

    private int _menuSnapshotPushing;
    private bool _menuSnapshotRerunQueued;

    /// <summary>
    /// Sequence numbers are fixed literals per position so the renderer can diff frames; inserting
    /// markup means giving new positions their own unchanging numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "style");
        __builder.AddMarkupContent(1, "\n    html {\n        font-size: ");
        // Formats the font size through ToCss; the fallback keeps the html rule valid before a
        // native size is known.
        __builder.AddContent(2, (BaseFontSize > 0 ? BaseFontSize : 16d).ToCss());
        __builder.AddMarkupContent(3, "px;\n    }\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\n\n");
        // The error boundary encloses the page content, the popovers and the dialogs, so a failure
        // in any of them is handled by the same boundary.
        __builder.OpenComponent<DekuErrorBoundary>(5);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<CascadingValue<Guid>>(7);
            __builder2.AddComponentParameter(8, "Name", "DekuContainerId");
            __builder2.AddComponentParameter(9, "Value", _containerId);
            // Because IsFixed is true, descendants read this value once and are not notified if it
            // later changes.
            __builder2.AddComponentParameter(10, "IsFixed", true);
            __builder2.AddComponentParameter(11, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<CascadingValue<IDekuContainer>>(12);
                __builder3.AddComponentParameter(13, "Value", (IDekuContainer)this);
                __builder3.AddComponentParameter(14, "IsFixed", true);
                __builder3.AddComponentParameter(15, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<CascadingValue<RenderFragment>>(16);
                    __builder4.AddComponentParameter(17, "Value", _emptyToolbarFragment);
                    __builder4.AddComponentParameter(18, "IsFixed", true);
                    __builder4.AddComponentParameter(19, "ChildContent", (RenderFragment)(__builder5 =>
                    {
                        // The maintenance overlay takes precedence over the pending-update page,
                        // which in turn takes precedence over the page; while either is shown the
                        // PageFragment is removed from the tree.
                        if (_showMaintenanceMode)
                        {
                            // Maintenance mode overlay - shown during app updates
                            __builder5.OpenComponent<MaintenanceModeOverlay>(20);
                            __builder5.AddComponentParameter(21, "IsVisible", true);
                            __builder5.AddComponentParameter(22, "IsCompleted", _maintenanceCompleted);
                            __builder5.AddComponentParameter(23, "Message", _maintenanceMessage);
                            __builder5.AddComponentParameter(24, "ProgressValue", _maintenanceProgressValue);
                            // The overlay's exit button is bound to ExitApplicationAsync through
                            // an EventCallback created on this component, so the component
                            // re-renders after it runs.
                            __builder5.AddComponentParameter(25, "OnExitClicked", EventCallback.Factory.Create(this, ExitApplicationAsync));
                            __builder5.CloseComponent();
                        }
                        else if (_showPendingUpdatePage)
                        {
                            // User clicked Update - show page that allows EulaDialog to display
                            __builder5.OpenElement(26, "div");
                            __builder5.AddAttribute(27, "class", "flex flex-col items-center justify-center h-screen");
                            __builder5.OpenElement(28, "div");
                            __builder5.AddAttribute(29, "class", "text-center");
                            __builder5.OpenElement(30, "div");
                            __builder5.AddAttribute(31, "class", "flex justify-center");
                            __builder5.OpenComponent<TheBrainLogo>(32);
                            __builder5.AddComponentParameter(33, "ShowFullLogoOnNarrowScreens", true);
                            __builder5.CloseComponent();
                            __builder5.CloseElement();
                            __builder5.AddMarkupContent(34, "\n                            ");
                            __builder5.OpenElement(35, "div");
                            __builder5.AddAttribute(36, "class", "mt-4");
                            // Looks up the localized "proceed to update" text, passing 0 as the
                            // indexer's second argument.
                            __builder5.AddContent(37, Localizer["UserAlert.ProceedToUpdate", 0]);
                            __builder5.CloseElement();
                            __builder5.CloseElement();
                            __builder5.CloseElement();
                        }
                        else
                        {
                            __builder5.AddContent(38, PageFragment);
                        }
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(39, "\n        ");
            // The toolbar menu popover renders a MenuListControl only once _toolbarMenuData has
            // been assigned; before that it has no content.
            __builder2.OpenComponent<Popover>(40);
            __builder2.AddComponentParameter(41, "OnVisibilityChanged", EventCallback.Factory.Create<bool>(this, OnToolbarMenuVisibilityChanged));
            __builder2.AddAttribute(42, "ChildContent", (RenderFragment)(__builder3 =>
            {
                if (_toolbarMenuData != null)
                {
                    __builder3.OpenComponent<MenuListControl>(43);
                    __builder3.AddComponentParameter(44, "MenuData", _toolbarMenuData);
                    __builder3.AddComponentParameter(45, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetCustomRenderFragment));
                    __builder3.AddComponentParameter(46, "OnMenuItemClickedAsync", new Func<string, Task>(HandleToolbarMenuItemClicked));
                    __builder3.CloseComponent();
                }
            }));
            // Captured after render; code that shows this popover must tolerate a null field
            // before the first render.
            __builder2.AddComponentReferenceCapture(47, __value => _toolbarMenuPopover = (Popover)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(48, "\n        ");
            __builder2.OpenComponent<Popover>(49);
            __builder2.AddAttribute(50, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<BrainsListMenu>(51);
                // Navigation chosen in the brains list is routed through
                // HandleBrainsListNavigateAsync via an EventCallback bound to this component.
                __builder3.AddComponentParameter(52, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, HandleBrainsListNavigateAsync));
                __builder3.CloseComponent();
            }));
            __builder2.AddComponentReferenceCapture(53, __value => _brainsListPopover = (Popover)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(54, "\n        ");
            __builder2.OpenElement(55, "div");
            // The dialogs are rendered outside the mode switch above, so they remain mounted in
            // maintenance and pending-update states; this is what lets the EulaDialog appear over
            // the pending-update page.
            __builder2.AddAttribute(56, "class", "absolute");
            __builder2.OpenComponent<SyncStatusDialog>(57);
            __builder2.AddComponentReferenceCapture(58, __value => _syncStatusDialog = (SyncStatusDialog)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(59, "\n            ");
            __builder2.OpenComponent<SyncStatusToolbar>(60);
            __builder2.AddComponentParameter(61, "ContainerId", _containerId);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(62, "\n            ");
            __builder2.OpenComponent<DownloadRemoteBrainDialog>(63);
            __builder2.AddComponentReferenceCapture(64, __value => _downloadRemoteBrainDialog = (DownloadRemoteBrainDialog)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(65, "\n            ");
            __builder2.OpenComponent<UpdateDialog>(66);
            __builder2.AddComponentReferenceCapture(67, __value => _updateDialog = (UpdateDialog)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(68, "\n            ");
            __builder2.OpenComponent<OfflineActivationDialog>(69);
            __builder2.AddComponentReferenceCapture(70, __value => _offlineActivationDialog = (OfflineActivationDialog)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(71, "\n            ");
            __builder2.OpenComponent<EulaDialog>(72);
            __builder2.AddComponentReferenceCapture(73, __value => _eulaDialog = (EulaDialog)__value);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(74, "\n            ");
            __builder2.OpenComponent<SimpleTextInputDialog>(75);
            // Title and placeholder are the same string, so both change together whenever
            // _createTypeTagDialogTitle is reassigned.
            __builder2.AddComponentParameter(76, "Title", _createTypeTagDialogTitle);
            __builder2.AddComponentParameter(77, "Placeholder", _createTypeTagDialogTitle);
            // Submitted text goes to PerformMenuCreateTypeTagAsync.
            __builder2.AddComponentParameter(78, "OnSubmitAsync", new Func<string, Task>(PerformMenuCreateTypeTagAsync));
            __builder2.AddComponentReferenceCapture(79, __value => _createTypeTagDialog = (SimpleTextInputDialog)__value);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    protected override void Initialize()
    {
        // Fallback for a circuit that skipped LoadingPage: the pool-view flag and the window id
        // are both derived from the current URL before anything reads CircuitContext.WindowId.
        if (!CircuitContext.IsInitialized)
        {
            logger.Warn(LogMessage.Create("CircuitContext not initialized - this circuit didn't go through LoadingPage"));
            var isPoolView = ElectronGlobalWebViewPoolManager.IsPoolViewUrl(NavigationManager.Uri);
            var windowIdFromUrl = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(NavigationManager.Uri);
            CircuitContext.Initialize(isPoolView, windowIdFromUrl);
        }

        // The window id is captured first because the tab manager, the message filter and
        // deep-link registration are all keyed by it.
        _windowId = CircuitContext.WindowId;
        logger.Debug(LogMessage.Create($"DekutronContainer (content view) initialized, WindowId={_windowId}"));

        // A tab manager is obtained only from an ElectronWindowManager; otherwise it stays null
        // and the menu subscription records null.
        if (WindowManager is ElectronWindowManager electronWindowManager)
        {
            _windowTabManager = electronWindowManager.GetWindowTabManager(_windowId);
        }
        SubscribeToWindowTabManagerForMenu();

        // The handler is attached before the request is published. The request itself carries the
        // ContentView source, which HandleCircuitMessage does not accept, so this circuit ignores
        // its own request.
        CircuitMessageBus.OnMessage += HandleCircuitMessage;
        _commandStatusHub = InteractionManager.ServiceProvider.GetService<CommandStatusHub>();
        CircuitMessageBus.Publish("menu-command-ids-request", null, _windowId, CircuitMessageSource.ContentView);
        CircuitContext.WindowIdChanged += HandleWindowIdChanged;

        // A deep link that arrived before this container registered is replayed through
        // InvokeAsync, so it runs on the component's dispatcher after Initialize returns. Any
        // exception it throws is logged instead of propagating.
        var pendingDeepLink = DeepLinkCoordinator.RegisterContainerAndGetPendingDeepLink(_windowId);
        if (!string.IsNullOrEmpty(pendingDeepLink))
        {
            InvokeAsync(() => HandleDeepLinkViaMessageBus(pendingDeepLink))
                .EnableExceptionLogging("DekutronContainer.PendingDeepLink");
        }

        PageHistory.NavigationStateChanged += OnNavigationStateChanged;
        var initialPath = new Uri(NavigationManager.Uri).AbsolutePath;
        PageHistory.SetInitialLocation(initialPath);
        DekuContainerLocator.SetCurrent(this);

        NativeHandlers.BaseFontSizeAction = BaseFontSizeChangedHandler;

        CoreAppActions.OnNavigateToBrain = HandleNavigateToBrainAsync;
        CoreAppActions.OnActivateThought = async (brainId, thoughtId) =>
        {
            // Activating a thought navigates directly to the brain route for that brain and
            // thought; the lambda contains no await, so it completes synchronously.
            NavigationManager.NavigateTo(Utils.GetBrainRoute(brainId, thoughtId));
        };
        CoreAppActions.OnOpenBrainLink = url => DeepLinkCoordinator.HandleDeepLinkAsync(url);
        CoreAppActions.OnExecuteBrainBoxCommand = HandleBrainBoxClickAsync;
        CoreAppActions.OnCloseTab = async tabId =>
        {
            // Closing a tab does nothing when no tab manager was resolved for this window.
            if (_windowTabManager != null)
            {
                await _windowTabManager.RemoveTabAsync(tabId, true);
            }
        };

        // Reports false when there are no active brain dialogs, rather than throwing.
        DekuStateManager.IsBrainBoxDialogShowingFunc = () => InteractionManager.ActiveBrainDialogs?.IsBrainBoxDialogShowing ?? false;

        PersistentApplicationState.WindowTabsRestored += WindowTabsRestoredHandler;
        EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
        ClientInfo.PresentationModeChanged += OnPresentationModeChanged;

        EnsureDeepLinkSubscription();

        // A Resolve failure is caught and logged as "not registered", and initialization
        // continues. A null result simply skips the subscription.
        try
        {
            _updateHelper = DependencyResolver.Resolve<IUpdateHelper>();
            if (_updateHelper != null)
            {
                _updateHelper.OnUpdateTriggered += UpdateTriggeredHandler;
            }
        }
        catch
        {
            logger.Warn(LogMessage.Create("IUpdateHelper not registered - skipping update helper initialization."));
        }

        if (ClientInfo.UserId != Guid.Empty)
        {
            // Started without awaiting; failures are logged under the given name rather than
            // surfacing from Initialize.
            AsdvHelper.StartAsync().EnableExceptionLogging("DekutronContainer.StartAsdv");
        }

        // Set last, so it is true only if every step above finished without an unhandled
        // exception.
        _isInitialized = true;
    }

    private void HandleWindowIdChanged(object sender, int newWindowId)
    {
        // The old id is kept so its deep-link registration can be removed before the new id
        // registers.
        var oldWindowId = _windowId;
        logger.Info(LogMessage.Create($"DekutronContainer window ID changed from {oldWindowId} to {newWindowId}"));
        _windowId = newWindowId;

        DeepLinkCoordinator.UnregisterContainer(oldWindowId);
        // As in Initialize, a deep link that waited for the new id is replayed, here once the tab
        // manager below follows the new window.
        var pendingDeepLink = DeepLinkCoordinator.RegisterContainerAndGetPendingDeepLink(newWindowId);

        if (WindowManager is ElectronWindowManager electronWindowManager)
        {
            _windowTabManager = electronWindowManager.GetWindowTabManager(newWindowId);
        }
        // Moves the OnTabsChanged subscription from the old window's tab manager to the one now
        // held in _windowTabManager.
        SubscribeToWindowTabManagerForMenu();

        if (!string.IsNullOrEmpty(pendingDeepLink))
        {
            InvokeAsync(() => HandleDeepLinkViaMessageBus(pendingDeepLink))
                .EnableExceptionLogging("DekutronContainer.PendingDeepLink");
        }
    }

    /// <summary>
    /// Keeps at most one OnTabsChanged subscription. If the manager is unchanged, including both
    /// being null, it returns early; when switching from manager A to B, A is unsubscribed first
    /// and then B is subscribed.
    /// </summary>
    private void SubscribeToWindowTabManagerForMenu()
    {
        if (_subscribedMenuTabManager == _windowTabManager)
            return;

        if (_subscribedMenuTabManager != null)
        {
            _subscribedMenuTabManager.OnTabsChanged -= OnTabsChangedForMenu;
        }

        _subscribedMenuTabManager = _windowTabManager;

        if (_subscribedMenuTabManager != null)
        {
            _subscribedMenuTabManager.OnTabsChanged += OnTabsChangedForMenu;
        }
    }

    /// <summary>
    /// Tab changes push a fresh menu state snapshot, marshalled through InvokeAsync because the
    /// event may be raised outside the component's dispatcher.
    /// </summary>
    private void OnTabsChangedForMenu(object sender, EventArgs e)
    {
        InvokeAsync(SendMenuStateSnapshotAsync)
            .EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshotOnTabsChanged");
    }

    /// <summary>
    /// A WindowId of 0 is accepted by every window; any other value must match this circuit's id.
    /// For example, a message for window 3 is dropped by the container of window 5.
    /// </summary>
    private void HandleCircuitMessage(object sender, CircuitMessage message)
    {
        if (message.WindowId != 0 && message.WindowId != _windowId)
            return;

        // Only the listed sources are handled, so messages from other sources, including
        // ContentView, fall through and are ignored.
        if (message.Source is CircuitMessageSource.MainWindow or CircuitMessageSource.E2E or CircuitMessageSource.Server or CircuitMessageSource.ClientHost or CircuitMessageSource.Electron)
        {
            // A targeted message is handled only by the tab whose id matches; an untargeted one is
            // handled only by the active tab, so each message reaches at most one tab in this
            // window.
            if (message.TargetTabId.HasValue)
            {
                if (TabState.TabId != message.TargetTabId.Value)
                    return;
            }
            else if (!TabState.IsActiveTab)
            {
                return;
            }

            // Logging happens only when the bus is the concrete CircuitMessageBus and this message
            // type is not in its suppressed set.
            if (CircuitMessageBus is VulcanShared.Services.CircuitMessageBus messageBus
                && !messageBus.SuppressedLogMessageTypes.Contains(message.MessageType))
            {
                logger.Info(LogMessage.Create($"Content view handling message from {message.Source}: type={message.MessageType}, windowId={message.WindowId}"));
            }

            // E2E messages get their own handler, and the return keeps them from also reaching
            // HandleMainWindowMessage.
            if (message.Source == CircuitMessageSource.E2E)
            {
                HandleE2EMessage(message);
                return;
            }

            HandleMainWindowMessage(message);
        }
    }
}
