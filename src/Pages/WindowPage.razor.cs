/*
 * Hosts the top-level page of an Electron window. It settles on a window id, binds that window's
 * tab manager and web view pool, and draws one of three tops: the tabbed toolbar, a plain
 * draggable strip, or nothing in presentation mode. It can also draw an overlay that catches
 * clicks. Initialize reads the id from the query string and subscribes to tab, circuit-message and
 * dark-mode events. The first interactive render then recovers the id from session storage, sets
 * up the pool, registers JS callbacks for deep links, dropped files and hints, and restores saved
 * tabs now or after startup checks finish. Circuit messages for this window drive the overlay,
 * theme, presentation and maintenance state, and Dispose detaches every handler and releases the
 * JS object references.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VulcanShared.Services;
using VulcanShared.Model;
using VulcanShared;
using Venus;
using Venus.Controls;
using System.Web;
using Venus.Services;
using Dekutron.Services;
using ElectronNET.API;
using Deku.Services.Platform;
using Deku.Services.Services;
using Deku.Services;
using TheBrain.Sys.Logging;
using TheBrain.Sys;
using System.Linq;

namespace Dekutron.Pages
{
    /// <summary>
    /// Reached at /window. The query string carries windowId, which Initialize parses by hand, and
    /// startRoute, which binds to StartRoute.
    /// </summary>
    [Route("/window")]
    public class WindowPage : VenusComponentBase, IDisposable
    {
        /// <summary>
        /// One logger shared by every window page instance.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Pages.WindowPage");

        /// <summary>
        /// The Electron-specific behaviour below runs only when the abstract services
        /// (WindowManager, PersistentApplicationState and the tab manager) turn out to be their
        /// Electron types. Each use checks this with a pattern match, so any other implementation
        /// silently skips those steps.
        /// </summary>
        [Inject] private BrainBoxFileImporter BrainBoxFileImporter { get; set; }
        [Inject] private ElectronDekuBridge ElectronDekuBridge { get; set; }
        [Inject] private VenusSession VenusSession { get; set; }
        [Inject] private ElectronStartup Startup { get; set; }
        [Inject] private DekuStateManager DekuStateManager { get; set; }
        [Inject] private StartupChecksService StartupChecksService { get; set; }
        [Inject] private VenusJS VenusJS { get; set; }
        [Inject] private IDeepLinkCoordinator DeepLinkCoordinator { get; set; }
        [Inject] private IPersistentApplicationState PersistentApplicationState { get; set; }
        [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private ElectronCircuitContext CircuitContext { get; set; }
        [Inject] private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; }
        [Inject] private IServiceProvider ServiceProvider { get; set; }
        [Inject] private IWindowManager WindowManager { get; set; }

        /// <summary>
        /// Route for the first tab when no tab restore is pending. If it is null or empty,
        /// InitializePoolAsync falls back to /brains.
        /// </summary>
        [SupplyParameterFromQuery(Name = "startRoute")]
        public string StartRoute { get; set; }

        /// <summary>
        /// This window's slice of the global pool. It is set in InitializePoolManagerAsync during
        /// the first render and is null before then.
        /// </summary>
        private ElectronWebViewPoolManager _webViewPoolManager;
        /// <summary>
        /// Tab manager keyed by window id. It is cascaded to the toolbar, and
        /// RecoverWindowIdFromSessionStorageAsync may replace it when the stored id differs.
        /// </summary>
        private IWindowTabManager _windowTabManager;
        /// <summary>
        /// Three separate references to this page, one per JS registration. Each is released in
        /// Dispose.
        /// </summary>
        private DotNetObjectReference<WindowPage> _deepLinkObjRef;
        private DotNetObjectReference<WindowPage> _brainBoxObjRef;
        private DotNetObjectReference<WindowPage> _hintRedirectObjRef;

        /// <summary>
        /// -1 means no id is known. Only positive ids come from the query or session storage, and
        /// most Electron steps require _windowId &gt; 0.
        /// </summary>
        private int _windowId = -1;
        /// <summary>
        /// Makes sure the first-render setup runs at most once, even if firstRender were reported
        /// again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set by overlay-showing and cleared by a matching overlay-hiding. It decides whether the
        /// overlay element is drawn and whether dragging is disabled.
        /// </summary>
        private bool _showToolbarOverlay;
        /// <summary>
        /// Starts true and returns to true on hide. A missing or malformed payload also counts as
        /// dismissible.
        /// </summary>
        private bool _isOverlayDismissible = true;
        private bool _isInMaintenanceMode;
        private bool _isPresentationMode;
        /// <summary>
        /// Id of the overlay on screen. A hide message clears the overlay only if its id equals
        /// this one.
        /// </summary>
        private string _overlayId;
        
        /// <summary>
        /// Height class for the fallback strip, taller when the user chose the tall title bar.
        /// </summary>
        private string FallbackToolbarHeightClass => ClientInfo.UserSettings.TallTitleBar 
            ? "h-[47px]" 
            : "h-[31px]";

        /// <summary>
        /// Captured by the render tree. Every theme change calls it to re-read the dark state,
        /// which is why theme work waits for a render.
        /// </summary>
        private VenusProbe _venusProbe;

        /// <summary>
        /// Created once in Initialize around the page's JS runtime and used only for the theme
        /// storage key.
        /// </summary>
        public LocalStorage LocalStorage { get; private set; }

        /// <summary>
        /// Draws the probe and the JS module helper on every render. Unless presentation mode is
        /// on, it then draws either the toolbar with the tab manager cascaded to it (when startup
        /// succeeded and maintenance is off) or a bare draggable strip. The overlay is added last
        /// so it sits above the rest.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Venus.Controls.VenusProbe>(0);
            __builder.AddComponentReferenceCapture(1, (__value) =>
            {
                this._venusProbe = (Venus.Controls.VenusProbe)__value;
            });
            __builder.CloseComponent();
            __builder.AddMarkupContent(2, "\n");
            __builder.OpenComponent<global::Venus.Controls.JSModuleHelperWidget>(3);
            __builder.CloseComponent();
            if (!_isPresentationMode)
            {
                if (Startup.IsStartedSuccessfully && !_isInMaintenanceMode)
                {
                    __builder.OpenElement(4, "div");
                    // While an overlay is shown, the top area gets drag-disabled so clicks reach
                    // the overlay instead of moving the window.
                    __builder.AddAttribute(5, "class", (_showToolbarOverlay ? "drag-disabled" : ""));
                    __builder.OpenComponent<CascadingValue<IWindowTabManager>>(6);
                    __builder.AddComponentParameter(7, "Value", _windowTabManager);
                    // The cascade carries a name, so the toolbar must ask for it by the name
                    // WindowTabManager, not only by type.
                    __builder.AddComponentParameter(8, "Name", "WindowTabManager");
                    __builder.AddComponentParameter(9, "ChildContent", (RenderFragment)((__builder2) =>
                    {
                        __builder2.OpenComponent<global::Deku.Services.Controls.DekutronWindowToolbar>(10);
                        __builder2.AddComponentParameter(11, "ShowTabs", true);
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else
                {
                    // Fallback top used before a successful startup or during maintenance. It
                    // keeps the window draggable unless an overlay is up.
                    __builder.OpenElement(12, "div");
                    __builder.AddAttribute(13, "class",
                        "bg-vapp-surface-1 " + (FallbackToolbarHeightClass) + " shrink-0" + (_showToolbarOverlay ? " drag-disabled" : ""));
                    __builder.AddAttribute(14, "style",
                        _showToolbarOverlay ? "" : "-webkit-app-region: drag;");
                    __builder.CloseElement();
                }
            }
            // A dismissible overlay covers the whole window and reports clicks. A non-dismissible
            // one covers only the toolbar height and stays a drag region; with ToolbarHeight 32
            // its style is "height: 32px; -webkit-app-region: drag;".
            if (_showToolbarOverlay)
            {
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class",
                    "fixed left-0 top-0 w-full z-50 bg-transparent cursor-default " + ((_isOverlayDismissible ? "h-full" : "")));
                __builder.AddAttribute(17, "style",
                    _isOverlayDismissible ? "" : $"height: {GlobalWebViewPoolManager.ToolbarHeight}px; -webkit-app-region: drag;");
                // Left clicks and context-menu clicks both go to OnToolbarOverlayClick. The click
                // is not passed on to parent elements, and the browser's own context menu is
                // suppressed.
                __builder.AddAttribute(18, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarOverlayClick));
                __builder.AddAttribute(19, "oncontextmenu",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarOverlayClick));
                __builder.AddEventStopPropagationAttribute(20, "onclick", true);
                __builder.AddEventPreventDefaultAttribute(21, "oncontextmenu", true);
                __builder.CloseElement();
            }
        }

        #region Initialization

        /// <summary>
        /// Chooses the window id before anything renders. "?windowId=3" gives 3. A missing,
        /// non-numeric or non-positive value falls back to the id of the first valid browser
        /// window, or -1 when there is none. The id is then used to bind the circuit context, get
        /// the tab manager and register it for persistence.
        /// </summary>
        protected override void Initialize()
        {
            // Creating the storage wrapper only when it is absent keeps one instance if Initialize
            // runs again.
            if (LocalStorage == null)
            {
                LocalStorage = new (JSRuntime);
            }

            var uri = new Uri(NavigationManager.Uri);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);

            if (int.TryParse(queryParams["windowId"], out int windowId) && windowId > 0)
            {
                _windowId = windowId;
            }
            else
            {
                var browserWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
                _windowId = browserWindow?.Id ?? -1;
            }

            logger.Info(LogMessage.Create($"WindowPage initializing for window {_windowId}"));

            // The circuit context is tied to the window id before the tab manager is looked up.
            CircuitContext.Initialize(false, _windowId);

            // With a window manager that is not the Electron type, _windowTabManager stays null
            // and the toolbar receives null.
            if (WindowManager is ElectronWindowManager electronWindowManager)
            {
                _windowTabManager = electronWindowManager.GetOrCreateWindowTabManager(_windowId, ServiceProvider);
            }

            // Registering with the persistent state lets it restore and save this window's tabs.
            // It is skipped for an unknown id, and the manager is also told its own window id.
            if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState eps)
            {
                eps.RegisterWindowTabManager(_windowId, _windowTabManager);

                if (_windowTabManager is ElectronWindowTabManager registeredTabManager)
                {
                    registeredTabManager.WindowId = _windowId;
                }
            }

            // OnTabsChanged is attached to any tab manager, but OnTabActivated only to the
            // Electron one. Dispose mirrors this split.
            if (_windowTabManager != null)
            {
                _windowTabManager.OnTabsChanged += OnTabsChanged;
            }

            if (_windowTabManager is ElectronWindowTabManager electronTabManager)
            {
                electronTabManager.OnTabActivated += OnTabActivated;
            }
            CircuitMessageBus.OnMessage += HandleCircuitMessage;

            VenusSession.IsDarkChanged += OnIsDarkChanged;
        }

        /// <summary>
        /// The order of the first-render steps matters. Id recovery comes first because the pool,
        /// the tab manager and the registrations all use _windowId. The pool must exist before tabs
        /// are restored. If startup failed, restore and theming are skipped, although the JS
        /// handlers are already registered.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender && !_isInitialized)
            {
                _isInitialized = true;
                await RecoverWindowIdFromSessionStorageAsync();
                await InitializePoolAsync();
                await RegisterDeepLinkHandlerAsync();
                await EnableHintRedirectModeAsync();

                if (!Startup.IsStartedSuccessfully)
                {
                    return;
                }

                // Three outcomes for a known id in the Electron state: restore now if the app is
                // ready, wait for startup checks if it is not, or, with no pending restore, mark
                // the window fully initialized right away.
                if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState eps)
                {
                    if (eps.IsWindowPendingTabRestore(_windowId))
                    {
                        if (DekuStateManager.IsAppFullyInitializedAndReady)
                        {
                            await eps.RestoreTabsAsync(_windowId);
                        }
                        else
                        {
                            // The restore is deferred to OnStartupChecksCompleted. Dispose
                            // unsubscribes this handler in case the page goes away first.
                            StartupChecksService.ChecksCompleted += OnStartupChecksCompleted;
                        }
                    }
                    else
                    {
                        eps.MarkWindowFullyInitialized(_windowId);
                    }
                }

                // Applies the window theme without a brain theme. The actual work waits until the
                // next render.
                UpdateCurrentWindowTheme();
            }
        }

        /// <summary>
        /// Detaches itself first, so it runs at most once. It checks the pending restore again
        /// because state may have changed while waiting. The restore runs on the component's
        /// dispatcher, and its exceptions are logged rather than thrown to the raiser.
        /// </summary>
        private void OnStartupChecksCompleted(object sender, EventArgs e)
        {
            StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;

            if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState electronState
                && electronState.IsWindowPendingTabRestore(_windowId))
            {
                _ = InvokeAsync(async () =>
                {
                    await electronState.RestoreTabsAsync(_windowId);
                }).EnableExceptionLogging();
            }
        }

        #endregion

        #region Tab Events

        /// <summary>
        /// Tab list changes may be raised off the renderer's thread, so the re-render is dispatched
        /// through InvokeAsync.
        /// </summary>
        private void OnTabsChanged(object sender, EventArgs e)
        {
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// When a tab becomes active, the current locators are updated only if this window has
        /// focus. Then two messages target that tab: request-theme asks its container to report a
        /// theme, and tab-activated announces the switch.
        /// </summary>
        private void OnTabActivated(object sender, Guid tabId)
        {
            _ = SetCurrentLocatorsIfFocusedWindowAsync(tabId).EnableExceptionLogging();
            CircuitMessageBus.Publish(new CircuitMessage("request-theme", null, _windowId, CircuitMessageSource.Server)
            {
                TargetTabId = tabId
            });

            CircuitMessageBus.Publish(new CircuitMessage("tab-activated", null, _windowId, CircuitMessageSource.Server)
            {
                TargetTabId = tabId
            });
        }

        /// <summary>
        /// Asks Electron which window has focus. A background window whose tab changes leaves the
        /// current locators alone.
        /// </summary>
        private async Task SetCurrentLocatorsIfFocusedWindowAsync(Guid tabId)
        {
            var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync(logResult: true);
            if (focusedWindow != null && focusedWindow.Id == _windowId)
            {
                ElectronWindowManager.SetCurrentLocatorsByTabId(tabId);
            }
        }

        #endregion

        #region Dark Mode

        /// <summary>
        /// Pushes the new dark state to the native window and refreshes its system bars. Nothing
        /// happens for an unknown id or when IsDark has no value yet.
        /// </summary>
        private Task OnIsDarkChanged(object sender, EventArgs args)
        {
            if (_windowId > 0 && VenusSession.IsDark != null)
            {
                ElectronDekuBridge.SetWindowDarkMode(_windowId, VenusSession.IsDark.Value);
                ElectronDekuBridge.SetSystemBarsAsync(null, _windowId);
            }
            return Task.CompletedTask;
        }

        #endregion

        #region Pool Initialization

        /// <summary>
        /// The first window to arrive finds the global manager without a server URL. It initializes
        /// the manager with the base URI (trailing slash removed) and sets the toolbar height: 48
        /// with the tall title bar, 32 otherwise. Later windows skip this and only get their own
        /// per-window pool manager.
        /// </summary>
        private async Task InitializePoolManagerAsync()
        {
            if (string.IsNullOrEmpty(GlobalWebViewPoolManager.ServerUrl))
            {
                var serverUrl = NavigationManager.BaseUri.TrimEnd('/');
                GlobalWebViewPoolManager.Initialize(serverUrl);

                int toolbarHeight = ClientInfo.UserSettings.TallTitleBar ? 48 : 32;
                await GlobalWebViewPoolManager.SetToolbarHeightAsync(toolbarHeight);
            }

            _webViewPoolManager = GlobalWebViewPoolManager.GetOrCreateWindowPoolManager(_windowId);

            // The tab manager gets the same pool, so tab operations act on this window's web
            // views.
            if (_windowTabManager is ElectronWindowTabManager electronTabManager)
            {
                electronTabManager.WebViewPoolManager = _webViewPoolManager;
            }
        }

        /// <summary>
        /// Takes one of two paths. If the tab manager already holds tabs, as when the circuit
        /// restarts for an existing window, it recreates their circuits and re-activates the active
        /// tab without building a new pool. Otherwise it creates one initial tab and starts the
        /// pool with it. Any exception leads to RecoverFromPoolInitFailureAsync.
        /// </summary>
        private async Task InitializePoolAsync()
        {
            try
            {
                await InitializePoolManagerAsync();

                // Check if we're restoring from a previous state
                if (_windowTabManager is ElectronWindowTabManager etmRestore && etmRestore.Tabs.Count > 0)
                {
                    var existingSlots = _webViewPoolManager.GetSlotsForWindow();
                    logger.Info(LogMessage.Create(
                        $"Window {_windowId}: circuit restarted with {etmRestore.Tabs.Count} existing tabs, " +
                        $"slots={existingSlots.Count}, messageBusSubscribers={CircuitMessageBus.SubscriberCount}, " +
                        $"skipping pool initialization"));

                    await _webViewPoolManager.RecreateAllCircuitsAsync(etmRestore.Tabs);

                    var activeTab = etmRestore.GetActiveTab();
                    if (activeTab != null)
                    {
                        await etmRestore.ActivateTabAsync(activeTab);
                    }

                    return;
                }

                var appState = PersistentApplicationState as ElectronPersistentApplicationState;
                bool hasPendingRestore = appState?.IsWindowPendingTabRestore(_windowId) ?? false;

                // With a restore pending, the first tab gets no route, because the restore fills
                // the window. Otherwise the route is StartRoute, or "/brains" when StartRoute is
                // empty.
                string targetRoute = hasPendingRestore
                    ? null
                    : (string.IsNullOrEmpty(StartRoute) ? "/brains" : StartRoute);

                string loadingPath = BrainTabHelper.GetLoadingPageUrl(targetRoute);
                logger.Info(LogMessage.Create($"Initializing pool with loadingPath: {loadingPath}, hasPendingRestore: {hasPendingRestore}"));

                // The completion source is set up before the tab and pool exist, so the restore
                // has something to signal once it completes.
                if (hasPendingRestore)
                {
                    appState.SetupRestorationCompletionSource(_windowId);
                }

                if (_windowTabManager is ElectronWindowTabManager etm)
                {
                    // The tab is created without activation and marked active. The pool is
                    // initialized with it, and only then is the tab activated, so activation finds
                    // web views ready.
                    var initialTab = await etm.CreateTabFromRouteAsync(targetRoute, activateTab: false);
                    etm.SetActiveTab(initialTab.Id);

                    await _webViewPoolManager.InitializeAsync(loadingPath, initialTab);
                    await etm.ActivateTabAsync(initialTab);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error initializing pool: {ex.Message}"));
                await RecoverFromPoolInitFailureAsync();
            }
        }

        /// <summary>
        /// Drops any pending restore and marks the window initialized, so nothing keeps waiting on
        /// it. It then removes every tab (iterating a copied list, because removal changes Tabs),
        /// pauses half a second and rebuilds with a single brains tab, using the same create,
        /// initialize, activate order. A second failure is only logged, which can leave the window
        /// without tabs.
        /// </summary>
        private async Task RecoverFromPoolInitFailureAsync()
        {
            try
            {
                logger.Warn(LogMessage.Create("Attempting recovery from pool initialization failure..."));

                if (PersistentApplicationState is ElectronPersistentApplicationState appState)
                {
                    appState.RemoveWindowPendingTabRestore(_windowId);
                    appState.MarkWindowFullyInitialized(_windowId);
                }

                if (_windowTabManager is ElectronWindowTabManager etm)
                {
                    var existingTabs = etm.Tabs.ToList();
                    foreach (var tab in existingTabs)
                    {
                        await etm.RemoveTabAsync(tab.Id);
                    }

                    await Task.Delay(500);

                    var freshTab = await etm.CreateBrainsTabAsync(activateTab: false);
                    etm.SetActiveTab(freshTab.Id);

                    var loadingPath = BrainTabHelper.GetLoadingPageUrl("/brains");
                    await _webViewPoolManager.InitializeAsync(loadingPath, freshTab);
                    await etm.ActivateTabAsync(freshTab);

                    logger.Info(LogMessage.Create("Pool initialization recovery succeeded"));
                }
            }
            catch (Exception recoveryEx)
            {
                logger.Error(LogMessage.Create($"Pool initialization recovery also failed: {recoveryEx.Message}"));
            }
        }

        #endregion

        #region Deep Link Handling

        /// <summary>
        /// Hands JS a reference for deep links and another for dropped files, and after each
        /// registration drains one pending item. Both steps share one try block, so a failure in
        /// the deep-link part also skips the file handler.
        /// </summary>
        private async Task RegisterDeepLinkHandlerAsync()
        {
            try
            {
                _deepLinkObjRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("setDeepLinkHandler", _deepLinkObjRef);

                // Drain any deep link that arrived before .NET was ready
                var pendingUrl = await JSRuntime.InvokeAsync<string>("checkPendingDeepLink");
                if (!string.IsNullOrEmpty(pendingUrl))
                {
                    HandleDeepLinkFromElectron(pendingUrl);
                }

                _brainBoxObjRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("setBrainBoxFilesHandler", _brainBoxObjRef);

                var pendingPaths = await JSRuntime.InvokeAsync<string[]>("checkPendingBrainBoxFiles");
                // A null or empty array from JS means no files are waiting.
                if (pendingPaths?.Length > 0)
                {
                    HandleBrainBoxFilesFromElectron(pendingPaths);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error registering deep link handler: {ex.Message}"));
            }
        }

        [JSInvokable, Obfuscation(Exclude = true)]
        public void HandleDeepLinkFromElectron(string url)
        {
            if (string.IsNullOrEmpty(url)) return;

            if (url.StartsWith("brain://auth0/callback", StringComparison.OrdinalIgnoreCase) ||
                (Uri.TryCreate(url, UriKind.Absolute, out var createdUri) &&
                 createdUri.AbsolutePath.Equals("/auth/callback", StringComparison.OrdinalIgnoreCase)))
            {
                logger.Info(LogMessage.Create("WindowPage received Auth0 callback"));
                Deku.Services.ExternalAuthProviderBase.HandleAuthCallback(url);
                return;
            }

            logger.Info(LogMessage.Create($"WindowPage received deep link: {url}"));
            _ = DeepLinkCoordinator.HandleDeepLinkAsync(url).EnableExceptionLogging();
        }

        /// <summary>
        /// Entry point JS calls with file paths to import. Null or empty arrays are ignored. The
        /// import is started and not awaited, so its errors only reach the log.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public void HandleBrainBoxFilesFromElectron(string[] paths)
        {
            if (paths == null || paths.Length == 0) return;

            logger.Info(LogMessage.Create($"WindowPage received {paths.Length} Send-to-BrainBox file(s)"));
            _ = BrainBoxFileImporter.AddFilesToBrainBoxAsync(paths).EnableExceptionLogging();
        }

        #endregion

        #region Hint Redirect

        /// <summary>
        /// Registers this page so JS reports hints to it. The reference is stored before the call,
        /// and a failed call is only logged.
        /// </summary>
        private async Task EnableHintRedirectModeAsync()
        {
            try
            {
                _hintRedirectObjRef = DotNetObjectReference.Create(this);
                await VenusJS.VenusUtilsInvokeVoidAsync("setHintRedirectModeFromDotNet", _hintRedirectObjRef);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error enabling hint redirect mode: {ex.Message}"));
            }
        }

        /// <summary>
        /// Relays a hint from JS to the circuits of this window as a show-hint message. The payload
        /// is JSON with text, x and y properties.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public void OnHintRedirect(string targetId, string text, double x, double y)
        {
            var payload = JsonSerializer.Serialize(new { text, x, y = 0d });
            CircuitMessageBus.Publish("show-hint", payload, _windowId);
        }

        /// <summary>
        /// Tells this window's circuits to hide the hint. The message has no payload.
        /// </summary>
        [JSInvokable, Obfuscation(Exclude = true)]
        public void OnHintHide()
        {
            CircuitMessageBus.Publish("hide-hint", null, _windowId);
        }

        #endregion

        #region WindowId Recovery

        /// <summary>
        /// Reads the id this window stored in its session storage. Failures are logged and the id
        /// chosen in Initialize is kept.
        /// </summary>
        private async Task RecoverWindowIdFromSessionStorageAsync()
        {
            try
            {
                // A missing or non-numeric value makes parseInt return NaN, and "|| 0" turns that
                // into 0, so nothing changes.
                int recoveredId = await JSRuntime.InvokeAsync<int>("eval",
                    "parseInt(sessionStorage.getItem('dekutronWindowId')) || 0");
                // When the stored id differs, the circuit context, tab manager and persisted-state
                // registration are all redone for that id, and the tab handlers attached in
                // Initialize move to the new tab manager.
                if (recoveredId > 0 && recoveredId != _windowId)
                {
                    logger.Info(LogMessage.Create($"WindowPage: recovered windowId={recoveredId} from sessionStorage (was {_windowId})"));
                    _windowId = recoveredId;
                    // The context is rebuilt as a main-window circuit under the recovered id.
                    CircuitContext.Reinitialize(ElectronCircuitType.MainWindow, recoveredId);

                    if (WindowManager is ElectronWindowManager electronWindowManager)
                    {
                        if (_windowTabManager is ElectronWindowTabManager oldEtm)
                        {
                            oldEtm.OnTabsChanged -= OnTabsChanged;
                            oldEtm.OnTabActivated -= OnTabActivated;
                        }
                        _windowTabManager = electronWindowManager.GetOrCreateWindowTabManager(_windowId, ServiceProvider);
                        if (_windowTabManager is ElectronWindowTabManager newEtm)
                        {
                            newEtm.OnTabsChanged += OnTabsChanged;
                            newEtm.OnTabActivated += OnTabActivated;
                        }
                    }

                    if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState eps)
                    {
                        eps.RegisterWindowTabManager(_windowId, _windowTabManager);
                        if (_windowTabManager is ElectronWindowTabManager registeredTabManager)
                        {
                            registeredTabManager.WindowId = _windowId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"WindowPage: failed to recover windowId from sessionStorage: {ex.Message}"));
            }
        }

        #endregion

        #region Circuit Messages

        /// <summary>
        /// Messages with WindowId 0 reach every window; others reach only the window whose id
        /// matches. Messages from the E2E source are ignored here. The bus may call in from another
        /// thread, so each state change re-renders through InvokeAsync.
        /// </summary>
        private void HandleCircuitMessage(object sender, CircuitMessage message)
        {
            if (message.WindowId != 0 && message.WindowId != _windowId)
            {
                return;
            }

            if (message.Source != CircuitMessageSource.E2E)
            {
                switch (message.MessageType)
                {
                    case "update-window-theme":
                        // Called directly, because UpdateCurrentWindowTheme only queues its work
                        // for the next render.
                        UpdateCurrentWindowTheme(message.Payload);
                        break;

                    case "apply-brain-theme":
                        _ = InvokeAsync(() => ApplyBrainThemeColorsAsync(message.Payload)).EnableExceptionLogging();
                        break;

                    case "remove-brain-theme":
                        _ = InvokeAsync(RemoveBrainThemeColorsAsync).EnableExceptionLogging();
                        break;

                    case "overlay-showing":
                        // Showing a new overlay replaces the id and dismissibility of any earlier
                        // one.
                        ParseOverlayPayload(message.Payload, out var shownOverlayId, out var isDismissible);
                        _overlayId = shownOverlayId;
                        _isOverlayDismissible = isDismissible;
                        _showToolbarOverlay = true;
                        _ = InvokeAsync(StateHasChanged);
                        break;

                    case "overlay-hiding":
                        // The hide takes effect only when its id matches the overlay on screen, so
                        // hiding an older overlay cannot remove a newer one. Two null ids also
                        // match.
                        ParseOverlayPayload(message.Payload, out var hiddenOverlayId, out _);
                        if (_overlayId == hiddenOverlayId)
                        {
                            _showToolbarOverlay = false;
                            _overlayId = null;
                            _isOverlayDismissible = true;
                            _ = InvokeAsync(StateHasChanged);
                        }
                        break;

                    case "account-state-changed":
                        _ = InvokeAsync(StateHasChanged);
                        break;

                    case "presentation-mode-changed":
                        // Only the exact payload "true" turns presentation mode on. The toolbar
                        // height becomes 0 in that mode, otherwise 48 or 32 depending on the
                        // tall-title-bar setting.
                        _isPresentationMode = message.Payload == "true";
                        _ = InvokeAsync(async () =>
                        {
                            int height = _isPresentationMode ? 0 : (ClientInfo.UserSettings.TallTitleBar ? 48 : 32);
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(height);
                            StateHasChanged();
                        });
                        break;

                    case "entering-maintenance":
                        // Maintenance sets the pool's toolbar height to 32 whatever the title bar
                        // setting, and the page draws the fallback strip instead of the toolbar.
                        _isInMaintenanceMode = true;
                        _ = InvokeAsync(async () =>
                        {
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(32);
                            StateHasChanged();
                        });
                        break;

                    case "exiting-maintenance":
                        _isInMaintenanceMode = false;
                        _ = InvokeAsync(async () =>
                        {
                            int height = ClientInfo.UserSettings.TallTitleBar ? 48 : 32;
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(height);
                            StateHasChanged();
                        });
                        break;

                    // Re-applies the locators for the active tab when this window has focus. It is
                    // skipped while no tab is active (empty Guid).
                    case "container-activated":
                        if (_windowTabManager is ElectronWindowTabManager etm && etm.ActiveTabId != Guid.Empty)
                        {
                            _ = SetCurrentLocatorsIfFocusedWindowAsync(etm.ActiveTabId)
                                .EnableExceptionLogging();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Clicks are reported only for a dismissible overlay that has an id. The id is published
        /// so the overlay's owner can close it.
        /// </summary>
        private void OnToolbarOverlayClick()
        {
            if (!string.IsNullOrEmpty(_overlayId) && _isOverlayDismissible)
            {
                CircuitMessageBus.Publish("toolbar-overlay-clicked", _overlayId, _windowId);
            }
        }

        /// <summary>
        /// The payload has the form "id|flag", split at the first '|'. Null or empty gives (null,
        /// true); "menu" gives ("menu", true); "menu|0" gives ("menu", false). Any other flag
        /// counts as dismissible, so "menu|1", "menu|" and "a|b|0" all give true.
        /// </summary>
        private static void ParseOverlayPayload(string payload, out string overlayId, out bool isDismissible)
        {
            if (string.IsNullOrEmpty(payload))
            {
                overlayId = null;
                isDismissible = true;
                return;
            }

            int sep = payload.IndexOf('|');
            if (sep < 0)
            {
                overlayId = payload;
                isDismissible = true;
                return;
            }

            overlayId = payload[..sep];
            isDismissible = payload[(sep + 1)..] != "0";
        }

        #endregion

        #region Theme Management

        /// <summary>
        /// Handles theme requests from WebView containers.
        /// When the window follows the brain theme and no brain theme is given, the stored theme is cleared
        /// and the default theme is applied.
        /// </summary>
        public void UpdateCurrentWindowTheme(string brainTheme = null)
        {
            // Nothing happens while the user settings are null. The work is queued until after a
            // render because it needs the captured probe and JS. The System setting removes the
            // stored theme, and any setting other than System or UseBrain is stored under its enum
            // name. Every branch ends by asking JS to apply the theme and the probe to re-read the
            // dark state.
            if (ClientInfo.UserSettings != null)
            {
                VenusJS.QueueActionOnNextRender(async () =>
                {
                    var storageKey = await JSRuntime.InvokeAsync<string>("window.getThemeStorageKey");
                    if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.System)
                    {
                        await LocalStorage.RemoveAsync(storageKey);
                        await JSRuntime.InvokeVoidAsync("window.updateTheme");
                        await _venusProbe.GetIsDarkAsync();
                    }
                    else if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.UseBrain)
                    {
                        if (!string.IsNullOrEmpty(brainTheme))
                        {
                            await ApplyThemeAsync(brainTheme, storageKey);
                        }
                        else
                        {
                            await LocalStorage.RemoveAsync(storageKey);
                            await JSRuntime.InvokeVoidAsync("window.updateTheme");
                            await _venusProbe.GetIsDarkAsync();
                        }
                    }
                    else
                    {
                        await ApplyThemeAsync(ClientInfo.UserSettings.DekuWindowTheme.ToString(), storageKey);
                    }
                });
            }
        }

        /// <summary>
        /// The storage key is fetched from JS only when the caller did not pass one. Storing the
        /// theme has no visible effect until window.updateTheme runs.
        /// </summary>
        private async Task ApplyThemeAsync(string theme, string storageKey = null)
        {
            storageKey = storageKey ?? await JSRuntime.InvokeAsync<string>("window.getThemeStorageKey");
            await LocalStorage.SetAsync(storageKey, theme);
            await JSRuntime.InvokeVoidAsync("window.updateTheme");
            await _venusProbe.GetIsDarkAsync();
        }

        /// <summary>
        /// Expects "r,g,b|r,g,b": background first, then text. For "30,30,40|240,240,240" the
        /// background is (30,30,40) and the text (240,240,240). A payload that lacks two parts of
        /// three integers each is dropped without a message. The same colours go to both the app
        /// and the user CSS variable sets.
        /// </summary>
        private async Task ApplyBrainThemeColorsAsync(string themeColors)
        {
            if (string.IsNullOrEmpty(themeColors))
                return;

            var parts = themeColors.Split('|');
            if (parts.Length != 2)
                return;

            var bgParts = parts[0].Split(',');
            var textParts = parts[1].Split(',');

            if (bgParts.Length != 3 || textParts.Length != 3)
                return;

            if (!int.TryParse(bgParts[0], out int bgR) ||
                !int.TryParse(bgParts[1], out int bgG) ||
                !int.TryParse(bgParts[2], out int bgB) ||
                !int.TryParse(textParts[0], out int textR) ||
                !int.TryParse(textParts[1], out int textG) ||
                !int.TryParse(textParts[2], out int textB))
                return;

            await VenusJS.VenusUtilsInvokeVoidAsync("applyAppVenusCssVarsFromTwoColors", bgR, bgG, bgB, textR, textG, textB);
            await VenusJS.VenusUtilsInvokeVoidAsync("applyUserVenusCssVarsFromTwoColors", bgR, bgG, bgB, textR, textG, textB);
        }

        /// <summary>
        /// Removes only the app set of CSS variables and then refreshes this window's system bars.
        /// </summary>
        private async Task RemoveBrainThemeColorsAsync()
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("removeAppCssVars");
            await ElectronDekuBridge.SetSystemBarsAsync(null, _windowId);
        }

        #endregion

        #region Disposal

        /// <summary>
        /// Detaches each handler added in Initialize, on first render, or in id recovery against
        /// the tab manager held now. The ChecksCompleted handler is removed as well, since a
        /// deferred restore may still be waiting. The three object references are released last;
        /// the null checks cover a page that never reached its first interactive render.
        /// </summary>
        public void Dispose()
        {
            VenusSession.IsDarkChanged -= OnIsDarkChanged;
            CircuitMessageBus.OnMessage -= HandleCircuitMessage;
            StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;

            // Mirrors Initialize: OnTabsChanged comes off any tab manager, OnTabActivated only off
            // the Electron one.
            if (_windowTabManager != null)
            {
                _windowTabManager.OnTabsChanged -= OnTabsChanged;
            }

            if (_windowTabManager is ElectronWindowTabManager etm)
            {
                etm.OnTabActivated -= OnTabActivated;
            }

            // Not awaited; disposal does not wait for the JS call or see its errors. Only a page
            // that turned the mode on (after its first interactive render) turns it off.
            if (_hintRedirectObjRef != null)
            {
                VenusJS.VenusUtilsInvokeVoidAsync("clearHintRedirectMode");
            }

            // Once released, a reference can no longer be used by JS to call into this page.
            _deepLinkObjRef?.Dispose();
            _brainBoxObjRef?.Dispose();
            _hintRedirectObjRef?.Dispose();
        }

        #endregion
    }
}
