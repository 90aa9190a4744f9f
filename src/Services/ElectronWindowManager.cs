using ElectronNET.API;
using ElectronNET.API.Entities;
using System.Text.Json;
using Deku.Services;
using Deku.Services.Platform;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Sys.Logging;
using TheBrain.Sys;

using TheBrain.Client;
namespace Dekutron.Services;

/// <summary>
/// Electron-specific window manager implementation.
/// Implements VulcanShared.IWindowManager using Electron.NET APIs.
/// Supports multiple concurrent windows.
/// </summary>
public class ElectronWindowManager : VulcanShared.IWindowManager
{
    private readonly IPersistentApplicationState _persistentState;
    private static readonly ILogger logger = LogManager.GetLogger(typeof(ElectronWindowManager).FullName!);

    #region Static Field Initialization Methods
    // These methods set static fields at runtime (they're null by default)
    // These are ONE-TIME setup, not per-window

    /// <summary>Track pending resize persistence to debounce rapid resize events</summary>
    private static readonly ConcurrentDictionary<int, DateTime> _lastResizeTime = new();
    private static readonly ConcurrentDictionary<int, DateTime> _lastMoveTime = new();
    private static readonly ConcurrentDictionary<int, bool> _resizeTaskRunning = new();
    private static readonly ConcurrentDictionary<int, bool> _moveTaskRunning = new();
    private const int RESIZE_DEBOUNCE_MS = 150;
    private const int MOVE_DEBOUNCE_MS = 150;

    // Track window as it's created (for event handlers)
    private static TaskCompletionSource<BrowserWindow> _firstWindowTcs = new();
    private static BrowserWindow? _firstWindow;

    // Cascade offset for windows repositioned onto the primary display
    private const int CascadeOffsetPixels = 30;
    private static int _cascadeOffsetCount;

    // Last focused window, used for focus tracking and keyboard shortcuts
    private static int _lastFocusedWindowId = 0;
    private static DateTime _lastFocusEventTime = DateTime.MinValue;

    // Static StartupChecksService reference for awaiting checks completion
    private static Deku.Services.StartupChecksService? _startupChecksServiceRef;

    // Static references to services
    private static IPersistentApplicationState? _persistentStateRef;
    private static ElectronWindowManager? _instanceRef;
    private static ElectronGlobalWebViewPoolManager? _globalPoolManagerRef;
    private static ElectronWindowStateService? _windowStateServiceRef;
    private static ElectronWindowControlActionService? _windowControlActionServiceRef;
    private static ElectronWindowEventService? _windowEventServiceRef;
    private static VulcanShared.Services.CircuitMessageBus? _circuitMessageBusRef;
    private static VulcanShared.Control.BrainPageLocator? _brainPageLocatorRef;
    private static VulcanShared.Control.PageContainerLocator? _pageContainerLocatorRef;
    private static VulcanShared.Control.BrainsListPageLocator? _brainsListPageLocatorRef;
    private static ElectronDekuContainerLocator? _dekuContainerLocatorRef;
    private static Func<Task>? _onAppExitAsync;

    /// <summary>
    /// Set the global pool manager instance for pending tab state
    /// </summary>
    public static void SetGlobalPoolManager(ElectronGlobalWebViewPoolManager poolManager)
    {
        _globalPoolManagerRef = poolManager;
    }

    /// <summary>
    /// Set the window state service for tracking window states
    /// Per-window state storage
    /// </summary>
    public static void SetWindowStateService(ElectronWindowStateService windowStateService)
    {
        _windowStateServiceRef = windowStateService;
    }

    /// <summary>
    /// Set the window control action service for window maximize state
    /// Per-window maximize state storage
    /// </summary>
    public static void SetWindowControlActionService(ElectronWindowControlActionService windowControlActionService)
    {
        _windowControlActionServiceRef = windowControlActionService;
    }

    /// <summary>
    /// Set the circuit message bus for publishing window lifecycle events (focus/blur).
    /// </summary>
    public static void SetCircuitMessageBus(VulcanShared.Services.CircuitMessageBus circuitMessageBus)
    {
        _circuitMessageBusRef = circuitMessageBus;
    }

    /// <summary>
    /// Set the BrainPageLocator for cross-window state queries.
    /// </summary>
    public static void SetBrainPageLocator(VulcanShared.Control.BrainPageLocator brainPageLocator)
    {
        _brainPageLocatorRef = brainPageLocator;
    }
    /// <summary>
    /// Set the tab-level DekuContainer locator (ElectronDekuContainerLocator).
    /// </summary>
    public static void SetDekuContainerLocator(ElectronDekuContainerLocator dekuContainerLocator)
    {
        _dekuContainerLocatorRef = dekuContainerLocator;
    }

    /// <summary>
    /// Set the page locators for cross-window state queries,
    /// so focus events update the locators' current tab.
    /// </summary>
    public static void SetPageLocators(
        VulcanShared.Control.PageContainerLocator pageContainerLocator,
        VulcanShared.Control.BrainsListPageLocator brainsListPageLocator)
    {
        _pageContainerLocatorRef = pageContainerLocator;
        _brainsListPageLocatorRef = brainsListPageLocator;
    }

    /// <summary>
    /// Set up application-level events (called from main.cs)
    /// </summary>
    public static void InitializeAppEvents()
    {
        Electron.App.Name = "WelreLio";

        // Handle WindowAllClosed event in case windows close via system means (X button, Cmd+W, etc.)
        Electron.App.WindowAllClosed += () =>
        {
            // Quit the app when all windows are closed
            try
            {
                Electron.App.Quit();
            }
            catch (Exception)
            {
                // Ignore errors - app may already be quitting
            }
        };

        Electron.App.WillQuit += async (_) =>
        {
            try
            {
                // Stop polling FIRST before anything else, so no timers call
                // Electron.WindowManager after the app quits.
                ElectronShutdownGuard.SetAppQuitting();
                ElectronShutdownGuard.SetElectronUnavailable();

                // The event service reference is cleared after disposal, so a second WillQuit, or
                // any later code, finds nothing to stop.
                _windowEventServiceRef?.StopPolling();
                _windowEventServiceRef?.Dispose();
                _windowEventServiceRef = null;

                if (_onAppExitAsync != null)
                {
                    await _onAppExitAsync();
                }
            }
            catch
            {
                // Ignore - app is already quitting, can't do anything about it
            }
        };
    }

    /// <summary>
    /// Create the initial window (called from main.cs startup)
    /// Creates ONE window without loading content.
    /// CompleteFirstWindowSetup then restores all saved windows.
    /// </summary>
    public static async Task<BrowserWindow> CreateFirstWindowAsync(
        PersistentWindowState? storedState)
    {
        ResetCascadeOffset();

        int windowX, windowY, windowWidth, windowHeight;
        bool isMaximized = false;

        // Use saved position directly - no cascade for first window
        if (storedState != null && storedState.Width > 0 && storedState.Height > 0)
        {
            windowX = storedState.X;
            windowY = storedState.Y;
            windowWidth = storedState.Width;
            windowHeight = storedState.Height;
            isMaximized = storedState.IsMaximized;

            // Validate bounds
            var validated = await ValidateWindowBoundsAsync(windowX, windowY, windowWidth, windowHeight);
            windowX = validated.x;
            windowY = validated.y;
            windowWidth = validated.width;
            windowHeight = validated.height;
        }
        else
        {
            // Default: 80% of primary display, centered
            var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
            var displayWidth = primaryDisplay.WorkAreaSize.Width;
            // Default size is 80% of the primary work area, capped at 1600 on each side, and
            // centered. Example: a 2560x1440 area gives 1600x1152 at (480, 144). The position
            // ignores the work area origin, so it is relative to (0, 0).
            var displayHeight = primaryDisplay.WorkAreaSize.Height;

            windowWidth = Math.Min((int)(displayWidth * 0.8), 1600);
            windowHeight = Math.Min((int)(displayHeight * 0.8), 1600);
            windowX = (displayWidth - windowWidth) / 2;
            windowY = (displayHeight - windowHeight) / 2;
        }

        // Create window without loading content yet
        var windowOptions = CreateStandardWindowOptions(windowX, windowY, windowWidth, windowHeight);
        var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

        // Set position and size explicitly on Windows (workaround for width/height bug)
        if (!isMaximized && storedState != null && OperatingSystem.IsWindows())
        {
            window.SetBounds(new ElectronNET.API.Entities.Rectangle
            {
                X = windowX,
                Y = windowY,
                Width = windowWidth,
                Height = windowHeight
            });
        }

        if (isMaximized)
        {
            window.Maximize();
        }

        if (storedState?.IsAlwaysOnTop == true)
        {
            window.SetAlwaysOnTop(true);
        }

        // The options create the window hidden (Show = false). It becomes visible only after
        // bounds, maximize and always-on-top have been applied, so it does not flash at the wrong
        // position.
        window.Show();

        // Store for CompleteFirstWindowSetupAsync
        _firstWindow = window;

        // Signal to CompleteFirstWindowSetup that window handle is ready for use
        _firstWindowTcs.TrySetResult(window);

        return window;
    }

    /// <summary>
    /// Do async setup after first window is ready (called from main.cs AFTER window creation)
    /// Creates secondary windows for all saved windows.
    /// Uses the pre-loaded window states list.
    /// </summary>
    public static void CompleteFirstWindowSetup(
        IPersistentApplicationState persistentState,
        StartupChecksService startupChecksService,
        List<PersistentWindowState> preloadedWindowStates,
        Func<Task>? onAppExitAsync,
        Func<Task>? onPostStartupAsync)
    {
        // A completed source holds the first window of an earlier start in this process (tests
        // start Program more than once): this start waits for its own first window.
        if (_firstWindowTcs.Task.IsCompleted)
            _firstWindowTcs = new();

        // Store references for event handlers and post-startup tasks
        _persistentStateRef = persistentState;
        _startupChecksServiceRef = startupChecksService;
        _onAppExitAsync = onAppExitAsync;

        // Run async initialization in background (doesn't block return)
        TheBrain.Sys.Extensions.EnableExceptionLogging(
            CompleteFirstWindowSetupAsync(persistentState, preloadedWindowStates, onPostStartupAsync),
            "ElectronWindowManager.CompleteFirstWindowSetupAsync");
    }

    /// <summary>
    /// Async portion of CompleteFirstWindowSetup - runs in background.
    /// Creates secondary windows for all saved windows.
    /// </summary>
    private static async Task CompleteFirstWindowSetupAsync(
        IPersistentApplicationState persistentState,
        List<PersistentWindowState> preloadedWindowStates,
        Func<Task>? onPostStartupAsync)
    {
        // This waits until CreateFirstWindowAsync has produced the window, so
        // CompleteFirstWindowSetup may be called before or after it.
        var window = await _firstWindowTcs.Task;

        // Wire up window event handlers
        WireUpWindowEventsCore(window, () => _persistentStateRef as ElectronPersistentApplicationState);

        // Initialize last focused window ID for keyboard shortcuts (F12/Shift+F12)
        _lastFocusedWindowId = window.Id;

        // Set AlwaysOnTop if saved state says so
        if (preloadedWindowStates.Count > 0 && preloadedWindowStates[0].IsAlwaysOnTop)
        {
            _windowStateServiceRef?.SetAlwaysOnTop(window.Id, true);
        }

        // Run post-startup tasks in background
        TheBrain.Sys.Extensions.EnableExceptionLogging(
            Task.Run(async () =>
        {
            try
            {
                logger.Info(LogMessage.Create($"Post-startup: preloadedWindowStates.Count = {preloadedWindowStates.Count}"));

                // Call the post-startup callback to set BaseUrl
                await onPostStartupAsync!();

                logger.Info(LogMessage.Create("Post-startup: BaseUrl set"));

                // Set up first window for restore (it's always index 0).
                // This prepares the window state tracking so polling can start correctly.
                var electronState = persistentState as ElectronPersistentApplicationState;
                if (electronState != null)
                {
                    electronState.SetupFirstWindowForRestore(window.Id);
                }

                // Wait for startup checks to complete (at most 60 seconds) before restoring other windows.
                if (_startupChecksServiceRef != null)
                {
                    var tcs = new TaskCompletionSource<bool>();

                    void OnChecksCompleted(object? s, EventArgs e)
                    {
                        // The handler removes itself so a later ChecksCompleted event does not
                        // complete an already-finished wait. On timeout it is removed below as
                        // well, and restoring goes ahead anyway.
                        _startupChecksServiceRef.ChecksCompleted -= OnChecksCompleted;
                        tcs.TrySetResult(true);
                    }

                    _startupChecksServiceRef.ChecksCompleted += OnChecksCompleted;

                    // Checks that finished before this subscription raised their event unseen.
                    if (_startupChecksServiceRef.IsCompleted)
                    {
                        OnChecksCompleted(null, EventArgs.Empty);
                    }

                    var timeout = Task.Delay(TimeSpan.FromSeconds(60));

                    var completed = await Task.WhenAny(tcs.Task, timeout);
                    if (completed == timeout)
                    {
                        logger.Warn(LogMessage.Create("Timeout waiting for startup checks to complete"));
                        _startupChecksServiceRef.ChecksCompleted -= OnChecksCompleted;
                    }
                }

                // Restore secondary windows in index order
                await RestoreSecondaryWindowsAsync(persistentState, preloadedWindowStates);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Post-startup tasks failed: {ex.Message}"));
            }
        }), "ElectronWindowManager.CompleteFirstWindowSetupAsync");
    }

    /// <summary>
    /// Create secondary windows for all remaining windows in the session.
    /// Uses preloaded window states from Startup.
    /// </summary>
    private static async Task RestoreSecondaryWindowsAsync(IPersistentApplicationState persistentState, List<PersistentWindowState> windowStates)
    {
        var electronState = persistentState as ElectronPersistentApplicationState;
        if (electronState == null)
        {
            return;
        }

        // Index 0 belongs to the first window, which already exists, so a list of zero or one
        // state means there is nothing to restore.
        if (windowStates.Count <= 1)
        {
            // Only one window (first window already created), nothing to restore
            logger.Info(LogMessage.Create("No secondary windows to restore"));
            return;
        }

        logger.Info(LogMessage.Create($"Creating {windowStates.Count - 1} secondary windows"));

        // Create the rest of the windows by state INDEX (not windowId)
        // This ensures we create each window with its correct state
        for (var i = 1; i < windowStates.Count; i++)
        {
            var state = windowStates[i];

            var windowId = await CreateSecondaryWindowForRestoreAsync(
                state.X, state.Y, state.Width, state.Height,
                electronState, i);

            // A failed creation returns -1 and is skipped, so one bad state does not stop the
            // remaining windows from being restored.
            if (windowId > 0)
            {
                // The new window is not among ValidBrowserWindows until its page registers it.
                var window = Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId);
                if (state.IsAlwaysOnTop)
                {
                    window?.SetAlwaysOnTop(true);
                    _windowStateServiceRef?.SetAlwaysOnTop(windowId, true);
                }

                if (state.IsMaximized)
                {
                    window?.Maximize();
                }

                logger.Info(LogMessage.Create($"Created secondary window {windowId} with state index {i}"));
            }
        }
    }


    /// <summary>
    /// Create a new browser window
    /// </summary>
    private static async Task<int> CreateNewWindowInternalAsync(int x, int y, int width, int height, string startPath)
    {
        try
        {
            var baseUrl = BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var existingWindow = ValidBrowserWindows.FirstOrDefault();
                if (existingWindow != null)
                {
                    var currentUrl = await existingWindow.WebContents.GetUrl();
                    if (!string.IsNullOrEmpty(currentUrl))
                    {
                        var uri = new Uri(currentUrl);
                        baseUrl = $"{uri.Scheme}://{uri.Authority}";
                    }
                }
            }

            if (string.IsNullOrEmpty(baseUrl))
            {
                logger.Error(LogMessage.Create("Cannot create new window - no base URL available"));
                return -1;
            }

            var windowOptions = CreateStandardWindowOptions(x, y, width, height);

            var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

            // Set position and size explicitly on Windows (workaround for width/height bug)
            if (OperatingSystem.IsWindows())
            {
                window.SetBounds(new ElectronNET.API.Entities.Rectangle
                {
                    X = x,
                    Y = y,
                    Width = width,
                    Height = height
                });
            }

            var encodedPath = Uri.EscapeDataString(startPath);
            var windowId = window.Id;
            // The route is URL-escaped so a path with "?" or "&" stays a single query value.
            // Example: "/a b" is sent as startRoute=%2Fa%20b.
            var url = $"{baseUrl}?startRoute={encodedPath}&windowId={windowId}";

            await window.WebContents.LoadURLAsync(url);
            window.Show();

            WireUpWindowEventsStatic(window);

            logger.Info(LogMessage.Create($"Created new window {windowId} for route: {startPath}"));
            return windowId;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to create window: {ex.Message}"));
            return -1;
        }
    }

    /// <summary>
    /// Create a secondary window for restoration during startup.
    /// Sets up the window as a secondary window (not first window) since the first window handles its own restore.
    /// </summary>
    private static async Task<int> CreateSecondaryWindowForRestoreAsync(
        int x, int y, int width, int height,
        ElectronPersistentApplicationState persistentState, int stateIndex)
    {
        try
        {
            var baseUrl = BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var existingWindow = ValidBrowserWindows.FirstOrDefault();
                if (existingWindow != null)
                {
                    var currentUrl = await existingWindow.WebContents.GetUrl();
                    if (!string.IsNullOrEmpty(currentUrl))
                    {
                        var uri = new Uri(currentUrl);
                        baseUrl = $"{uri.Scheme}://{uri.Authority}";
                    }
                }
            }

            if (string.IsNullOrEmpty(baseUrl))
            {
                logger.Error(LogMessage.Create("Cannot create secondary window - no base URL available"));
                return -1;
            }

            // Only restored secondary windows go through bounds validation. Windows created on
            // demand use the given coordinates as they are.
            var (validX, validY, validW, validH) = await ValidateWindowBoundsAsync(x, y, width, height);
            x = validX;
            y = validY;
            width = validW;
            height = validH;

            var windowOptions = CreateStandardWindowOptions(x, y, width, height);

            var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

            // Set position and size explicitly on Windows (workaround for width/height bug)
            if (OperatingSystem.IsWindows())
            {
                window.SetBounds(new ElectronNET.API.Entities.Rectangle
                {
                    X = x,
                    Y = y,
                    Width = width,
                    Height = height
                });
            }

            var windowId = window.Id;

            // The window id is registered against its state index before the page loads, so the
            // page can find its restore data when it starts.
            persistentState.SetupWindowForRestore(windowId, stateIndex);

            var url = $"{baseUrl}?windowId={windowId}";

            await window.WebContents.LoadURLAsync(url);
            window.Show();

            WireUpWindowEventsStatic(window);

            logger.Info(LogMessage.Create($"Created secondary window {windowId} for restoration (state index {stateIndex})"));
            return windowId;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to create secondary window for restore: {ex.Message}"));
            return -1;
        }
    }

    /// <summary>
    /// Register handlers for the native window events raised by ElectronWindowEventService.
    /// </summary>
    public static void SetWindowEventService(ElectronWindowEventService windowEventService)
    {
        _windowEventServiceRef = windowEventService;

        windowEventService.OnWindowFocus += (_, windowId) => HandleWindowFocused(windowId);
        windowEventService.OnWindowBlur += (_, windowId) => HandleWindowBlurred(windowId);
        windowEventService.OnWindowMaximize += (_, windowId) => HandleWindowMaximized(windowId);
        windowEventService.OnWindowUnmaximize += (_, windowId) => HandleWindowUnmaximized(windowId);
        windowEventService.OnWindowMinimize += (_, windowId) => HandleWindowMinimized(windowId);
        windowEventService.OnWindowRestore += (_, windowId) => HandleWindowRestored(windowId);
        windowEventService.OnWindowEnterFullScreen += (_, windowId) => HandleWindowEnteredFullScreen(windowId);
        windowEventService.OnWindowLeaveFullScreen += (_, windowId) => HandleWindowLeftFullScreen(windowId);

        logger.Info(LogMessage.Create("Native window event handlers configured"));
    }

    private static void HandleWindowFocused(int windowId)
    {
        var now = DateTime.UtcNow;
        // Focus events for the same window that arrive within 300 ms of the previous one are
        // dropped, so a burst of native focus events updates the locators and publishes
        // "window-focused" only once. A focus on a different window always goes through, whatever
        // the timing.
        if (windowId == _lastFocusedWindowId && (now - _lastFocusEventTime).TotalMilliseconds < 300)
        {
            return;
        }

        _lastFocusedWindowId = windowId;
        _lastFocusEventTime = now;

        // Set locators to show the active tab of this specific window,
        // looked up via the window's tab manager.
        var activeTabId = _instanceRef?.GetWindowTabManager(windowId)?.ActiveTabId;
        var effectiveTabId = activeTabId ?? Guid.Empty;

        if (effectiveTabId != Guid.Empty)
        {
            SetCurrentLocatorsByTabId(effectiveTabId);
        }

        _circuitMessageBusRef?.Publish(new VulcanShared.Services.CircuitMessage(
            "window-focused",
            null,
            windowId,
            VulcanShared.Services.CircuitMessageSource.Electron)
        {
            TargetTabId = effectiveTabId != Guid.Empty ? effectiveTabId : null
        });
    }

    /// <summary>
    /// Set ALL locators to show content for the specified tab.
    /// MUST be called before PublishToWindow so receiving circuits render correctly.
    /// </summary>
    internal static void SetCurrentLocatorsByTabId(Guid tabId)
    {
        _pageContainerLocatorRef?.SetCurrentByTabId(tabId);
        _brainPageLocatorRef?.SetCurrentByTabId(tabId);
        _brainsListPageLocatorRef?.SetCurrentByTabId(tabId);
    }

    private static void HandleWindowBlurred(int windowId)
    {
        _persistentStateRef?.Persist();
        _circuitMessageBusRef?.Publish("window-blurred", null, windowId,
            VulcanShared.Services.CircuitMessageSource.Electron);
    }

    private static void HandleWindowMaximized(int windowId)
    {
        _windowControlActionServiceRef?.SetMaximized(windowId, true);
        _persistentStateRef?.Persist();
    }

    private static void HandleWindowUnmaximized(int windowId)
    {
        _windowControlActionServiceRef?.SetMaximized(windowId, false);
        _persistentStateRef?.Persist();
    }

    private static void HandleWindowMinimized(int windowId)
    {
    }

    private static void HandleWindowRestored(int windowId)
    {
    }

    private static void HandleWindowEnteredFullScreen(int windowId)
    {
        _windowStateServiceRef?.SetFullscreen(windowId, true);
        _persistentStateRef?.Persist();
    }

    private static void HandleWindowLeftFullScreen(int windowId)
    {
        _windowStateServiceRef?.SetFullscreen(windowId, false);
        _persistentStateRef?.Persist();
    }

    /// <summary>
    /// Create the browser window options shared by all regular windows.
    /// </summary>
    public static BrowserWindowOptions CreateStandardWindowOptions(int x, int y, int width, int height)
    {
        var windowOptions = new BrowserWindowOptions
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
            MinWidth = 800,
            Title = "WelreLio",
            Show = false,
            IsRunningBlazor = true,
            WebPreferences = new WebPreferences
            {
                NodeIntegration = true,
                ContextIsolation = false,
                BackgroundThrottling = false
            }
        };

        if (OperatingSystem.IsWindows())
        {
            windowOptions.TitleBarStyle = TitleBarStyle.hidden;
            windowOptions.TitleBarOverlay = new TitleBarOverlay
            {
                Color = "#05080e",
                SymbolColor = "#727f98",
                Height = 31
            };
        }
        else if (OperatingSystem.IsMacOS())
        {
            windowOptions.TitleBarStyle = TitleBarStyle.hiddenInset;
            windowOptions.TrafficLightPosition = new ElectronNET.API.Entities.Point { X = 8, Y = 16 };
            windowOptions.HasShadow = true;
        }
        else if (OperatingSystem.IsLinux())
        {
            windowOptions.TitleBarStyle = TitleBarStyle.hidden;
            windowOptions.Icon = Path.Combine(AppContext.BaseDirectory, "icon.png");
        }

        return windowOptions;
    }

    /// <summary>
    /// Reset the cascade offset used when repositioning offscreen windows.
    /// </summary>
    public static void ResetCascadeOffset()
    {
        _cascadeOffsetCount = 0;
    }

    /// <summary>
    /// Make sure the window bounds are visible on some display.
    /// Offscreen windows are moved to the primary display, centered and cascaded.
    /// </summary>
    private static async Task<(int x, int y, int width, int height)> ValidateWindowBoundsAsync(int x, int y, int width, int height)
    {
        try
        {
            var displays = await Electron.Screen.GetAllDisplaysAsync();
            // With no display information, or when the lookup throws, the saved bounds are
            // returned unchanged rather than guessed.
            if (displays == null || displays.Length == 0)
            {
                return (x, y, width, height);
            }

            var isVisible = false;
            foreach (var display in displays)
            {
                var area = display.WorkArea;
                // This is a strict rectangle overlap test: a window touching a display edge only
                // at its border does not count as visible. Any overlap at all, even one pixel,
                // keeps the saved position.
                var intersects = x < area.X + area.Width && x + width > area.X &&
                                 y < area.Y + area.Height && y + height > area.Y;
                if (intersects)
                {
                    isVisible = true;
                    break;
                }
            }

            if (isVisible)
            {
                return (x, y, width, height);
            }

            logger.Info(LogMessage.Create($"Window at ({x}, {y}) is offscreen, repositioning to primary display"));

            var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
            var workArea = primaryDisplay.WorkArea;

            // An offscreen window is shrunk to at most 80% of the primary work area, then centered
            // in it. Example: a 2000x1400 window on a 1920x1080 area becomes 1536x864 at (192,
            // 108) relative to the work area origin.
            var newWidth = Math.Min(width, (int)(workArea.Width * 0.8));
            var newHeight = Math.Min(height, (int)(workArea.Height * 0.8));
            var centeredX = workArea.X + (workArea.Width - newWidth) / 2;
            var centeredY = workArea.Y + (workArea.Height - newHeight) / 2;

            int offset;
            var marginX = (workArea.Width - newWidth) / 2;
            var marginY = (workArea.Height - newHeight) / 2;
            // Cascading applies only when the centered window leaves a margin on both axes. The
            // step count is capped so the offset never pushes the window past the work area.
            // Example: a 1920x1080 work area with a 1536x864 window gives margins 192 and 108, so
            // maxSteps = 108/30 = 3 and the offsets cycle 0, 30, 60, 0, and so on.
            if (marginX > 0 && marginY > 0)
            {
                var maxSteps = Math.Min(marginX, marginY) / CascadeOffsetPixels;
                offset = maxSteps > 0 ? _cascadeOffsetCount % maxSteps * CascadeOffsetPixels : 0;
            }
            else
            {
                offset = 0;
            }

            // The counter advances on every repositioned window, including ones that got no
            // offset. ResetCascadeOffset restarts the cascade at each startup.
            _cascadeOffsetCount++;
            return (centeredX + offset, centeredY + offset, newWidth, newHeight);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to validate window bounds: {ex.Message}"));
            return (x, y, width, height);
        }
    }

    /// <summary>
    /// Handle window moved - persist state only after dragging stops (debounced)
    /// Only persist after MOVE_DEBOUNCE_MS ms of no movement
    /// </summary>
    private static void HandleWindowMoved(int windowId)
    {
        _lastMoveTime[windowId] = DateTime.UtcNow;

        // Only one debounce loop runs per window. Later move events only refresh _lastMoveTime,
        // which the running loop checks, so a long drag produces a single Persist call after the
        // window has been still for MOVE_DEBOUNCE_MS.
        if (!_moveTaskRunning.TryAdd(windowId, true))
        {
            return;
        }

        TheBrain.Sys.Extensions.EnableExceptionLogging(
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(MOVE_DEBOUNCE_MS);

                        // A missing timestamp was taken by the cleanup of the loop before this
                        // one, after this loop's move; the move is then persisted at once.
                        if (!_lastMoveTime.TryGetValue(windowId, out var lastMove)
                            || (DateTime.UtcNow - lastMove).TotalMilliseconds >= MOVE_DEBOUNCE_MS)
                        {
                            break;
                        }
                    }

                    _persistentStateRef?.Persist();
                }
                finally
                {
                    // Both entries are cleared together, so the next move after a persist starts a
                    // new loop. If a move event lands between the Persist call and this cleanup,
                    // its timestamp may be removed here; the loop it started then persists at once.
                    _moveTaskRunning.TryRemove(windowId, out _);
                    _lastMoveTime.TryRemove(windowId, out _);
                }
            }), "ElectronWindowManager.HandleWindowMoved");
    }

    /// <summary>
    /// Handle window resized - persist state only after resizing stops (debounced)
    /// Only persist after RESIZE_DEBOUNCE_MS ms of no resizing
    /// </summary>
    private static void HandleWindowResized(int windowId)
    {
        _lastResizeTime[windowId] = DateTime.UtcNow;

        // The same single-loop debounce as HandleWindowMoved, keyed by window id. For example,
        // resize events every 20 ms for one second give one Persist call, roughly 150 to 300 ms
        // after the last event.
        if (!_resizeTaskRunning.TryAdd(windowId, true))
        {
            return;
        }

        TheBrain.Sys.Extensions.EnableExceptionLogging(
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(RESIZE_DEBOUNCE_MS);

                        if (!_lastResizeTime.TryGetValue(windowId, out var lastResize)
                            || (DateTime.UtcNow - lastResize).TotalMilliseconds >= RESIZE_DEBOUNCE_MS)
                        {
                            break;
                        }
                    }

                    _persistentStateRef?.Persist();
                }
                finally
                {
                    _resizeTaskRunning.TryRemove(windowId, out _);
                    _lastResizeTime.TryRemove(windowId, out _);
                }
            }), "ElectronWindowManager.HandleWindowResized");
    }

    /// <summary>
    /// Handle window closed - persist state and clean up per-window resources
    /// </summary>
    private static async Task HandleWindowClosedAsync(int windowId, Func<ElectronPersistentApplicationState?> getElectronState)
    {
        try
        {
            // Per-window state and maximize state are dropped before persisting. The persisted
            // snapshot is taken from the state service, not from these services.
            _windowStateServiceRef?.RemoveWindow(windowId);
            _windowControlActionServiceRef?.RemoveWindow(windowId);

            var state = getElectronState();
            // Per-window persistence is skipped during CloseAllWindowsAndExitAsync, which has
            // already persisted every window with windowId 0. Saving each window as it closes
            // would record a shrinking set of windows.
            if (state != null && !(_instanceRef?.IsClosingAllWindows ?? false))
            {
                var ids = state.GetRegisteredWindowIds();
                // When the closing window is the last one registered, it is persisted with
                // windowId 0 (the whole session) instead of its own id. The final state is
                // therefore saved as the complete session rather than as one window's removal.
                var forceSingle = ids.Count == 1 && ids.Contains(windowId);
                await state.PersistAsync(force: true, excludeWindowId: forceSingle ? 0 : windowId);
            }

            if (_globalPoolManagerRef != null)
            {
                try
                {
                    await _globalPoolManagerRef.RemoveWindowPoolManagerAsync(windowId);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error cleaning up pool manager for window {windowId}: {ex.Message}"));
                }
            }

            // CleanupClosedWindow runs after PersistAsync, so the closing window's data is still
            // registered when the snapshot is written.
            if (state != null)
            {
                state.CleanupClosedWindow(windowId);
            }

            _instanceRef?.RemoveWindowTabManager(windowId);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling window close for window {windowId}: {ex.Message}"));
        }
    }

    private void WireUpWindowEvents(BrowserWindow window)
    {
        WireUpWindowEventsCore(
            window,
            () => _persistentState as ElectronPersistentApplicationState);
    }

    /// <summary>
    /// Static version of WireUpWindowEvents for use by static methods.
    /// Uses the persistent state reference passed into CompleteFirstWindowSetup.
    /// </summary>
    private static void WireUpWindowEventsStatic(BrowserWindow window)
    {
        WireUpWindowEventsCore(
            window,
            () => _persistentStateRef as ElectronPersistentApplicationState);
    }

    /// <summary>
    /// Core implementation shared by both instance and static handlers.
    /// </summary>
    private static void WireUpWindowEventsCore(BrowserWindow window, Func<ElectronPersistentApplicationState?> getElectronState)
    {
        var windowId = window.Id;

        Action onMovedHandler = () => HandleWindowMoved(windowId);
        Action onResizeHandler = () => HandleWindowResized(windowId);

        // Store close handler in variable so it can unwire itself FIRST
        Action? onCloseHandler = null;
        // The handler unhooks its own subscriptions, including itself, before awaiting the close
        // cleanup. This ensures no move or resize debounce is started for a window that is being
        // torn down, and a repeated close event cannot run the cleanup twice.
        onCloseHandler = async () =>
        {
            window.OnMoved -= onMovedHandler;
            window.OnResize -= onResizeHandler;
            window.OnClose -= onCloseHandler;

            await HandleWindowClosedAsync(windowId, getElectronState);
        };

        window.OnMoved += onMovedHandler;
        window.OnResize += onResizeHandler;
        window.OnClose += onCloseHandler;
    }

    #endregion

    /// <summary>Window tab managers - one per Electron window</summary>
    private readonly ConcurrentDictionary<int, ElectronWindowTabManager> _windowTabManagers = new();
    private readonly object _tabManagerLock = new();

    public ElectronWindowManager(IPersistentApplicationState persistentState)
    {
        _persistentState = persistentState;
        _instanceRef = this;
    }

    /// <summary>BaseUrl for loading content in windows - set after Blazor server starts</summary>
    public static string? BaseUrl { get; set; }

    /// <summary>
    /// Get valid Electron browser windows - filters out stale windows whose IDs were restored
    /// from the database but don't currently exist. Electron's IDs are session-scoped and don't
    /// match what we saved from a previous session. We only trust windows we explicitly created.
    /// </summary>
    public static IEnumerable<BrowserWindow> ValidBrowserWindows
    {
        get
        {
            // Once any window is registered in the persistent state, only registered windows
            // count. Before registration, which covers early startup, every Electron window is
            // returned.
            var registeredIds = (_persistentStateRef as ElectronPersistentApplicationState)
                ?.GetRegisteredWindowIds();

            if (registeredIds != null && registeredIds.Count > 0)
            {
                return Electron.WindowManager.BrowserWindows
                    .Where(w => registeredIds.Contains(w.Id));
            }

            return Electron.WindowManager.BrowserWindows;
        }
    }

    /// <summary>
    /// Get the browser window that is currently focused.
    /// Returns the last known focused window if it is still valid, otherwise queries
    /// windows asynchronously and short-circuits on the first focused result.
    /// Optionally falls back to the first valid window, records the result as last focused
    /// (setLastUsed) and logs it (logResult).
    /// </summary>
    public static async Task<BrowserWindow?> GetFocusedWindowAsync(bool fallbackToFirst = false, bool logResult = false, bool setLastUsed = false)
    {
        var focused = await FindFocusedWindowAsync(fallbackToFirst);
        if (setLastUsed && focused != null)
            _lastFocusedWindowId = focused.Id;
        if (logResult)
            logger.Info(LogMessage.Create($"Focused window: {focused?.Id.ToString() ?? "none"}"));
        return focused;
    }

    private static async Task<BrowserWindow?> FindFocusedWindowAsync(bool fallbackToFirst)
    {
        var validWindows = ValidBrowserWindows.ToList();
        if (validWindows.Count == 0)
        {
            return null;
        }

        // The cached focus id is trusted as long as that window is still valid, without asking
        // Electron whether it really has focus. Only when the cached window is gone are windows
        // queried one by one.
        if (_lastFocusedWindowId > 0)
        {
            var cached = validWindows.FirstOrDefault(w => w.Id == _lastFocusedWindowId);
            if (cached != null)
            {
                return cached;
            }
        }

        // Query only valid windows
        foreach (var window in validWindows)
        {
            try
            {
                var isFocused = await window.IsFocusedAsync();
                if (isFocused)
                {
                    _lastFocusedWindowId = window.Id;
                    return window;
                }
            }
            catch
            {
                continue;
            }
        }

        return fallbackToFirst ? validWindows.FirstOrDefault() : null;
    }

    /// <summary>Flag to control the app quit behavior. Set to true when closing all windows to allow quit.</summary>
    public bool IsClosingAllWindows { get; set; } = false;

    /// <summary>
    /// Gets the ID of the last window that was focused (via native focus event).
    /// Used for keyboard shortcuts (F12/Shift+F12) that need to determine
    /// which window to open dev tools for.
    /// </summary>
    public static int LastFocusedWindowId => _lastFocusedWindowId;

    #region Window Tab Manager Management (Native Tabs)

    /// <summary>
    /// Get or create a WindowTabManager for the specified window.
    /// Creates a new manager if one doesn't exist for this window.
    /// </summary>
    public ElectronWindowTabManager GetOrCreateWindowTabManager(int windowId, IServiceProvider serviceProvider)
    {
        // A lock-free fast path is followed by a double check under the lock, so two callers for
        // the same new window id never both build a tab manager.
        if (_windowTabManagers.TryGetValue(windowId, out var existing))
            return existing;

        lock (_tabManagerLock)
        {
            // Double-check after lock
            if (_windowTabManagers.TryGetValue(windowId, out existing))
                return existing;

            var brainProvider = serviceProvider.GetRequiredService<VulcanShared.Model.BrainProvider>();
            var clientInfo = serviceProvider.GetRequiredService<VulcanShared.Model.VulcanClientInfo>();
            var brainIconManager = serviceProvider.GetRequiredService<VulcanShared.Model.BrainIconManager>();
            var localizer = serviceProvider.GetRequiredService<TheBrain.Sys.ILocalizer>();
            var eventBus = serviceProvider.GetRequiredService<TheBrain.Core.EventBus>();
            var stateManager = serviceProvider.GetRequiredService<DekuStateManager>();
            var persistentState = serviceProvider.GetRequiredService<IPersistentApplicationState>();
            var browserViewManager = serviceProvider.GetRequiredService<ElectronBrowserViewManager>();
            var brainTabEventBus = serviceProvider.GetRequiredService<VulcanShared.Services.BrainTabEventBus>();
            var brainPageLocator = serviceProvider.GetRequiredService<VulcanShared.Control.BrainPageLocator>();

            var tabManager = new ElectronWindowTabManager(
                brainProvider,
                clientInfo,
                brainIconManager,
                localizer,
                eventBus,
                stateManager,
                persistentState,
                browserViewManager,
                brainTabEventBus,
                brainPageLocator);

            _windowTabManagers[windowId] = tabManager;
            logger.Info(LogMessage.Create($"Created window tab manager for window {windowId}"));

            return tabManager;
        }
    }

    /// <summary>
    /// Get the WindowTabManager for a specific window (returns null if not found)
    /// </summary>
    public ElectronWindowTabManager? GetWindowTabManager(int windowId)
    {
        _windowTabManagers.TryGetValue(windowId, out var manager);
        return manager;
    }

    /// <summary>
    /// Remove the WindowTabManager for a window (called when window closes)
    /// </summary>
    public void RemoveWindowTabManager(int windowId)
    {
        if (_windowTabManagers.TryRemove(windowId, out var manager))
        {
            manager.Dispose();
            logger.Info(LogMessage.Create($"Removed window tab manager for window {windowId}"));
        }
    }

    /// <summary>
    /// Get all window tab managers (for querying cross-window state)
    /// </summary>
    public IReadOnlyDictionary<int, ElectronWindowTabManager> GetAllWindowTabManagers()
    {
        // This returns a snapshot copy, so callers can enumerate it while windows open or close.
        return _windowTabManagers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    #endregion

    #region IWindowManager Implementation

    /// <inheritdoc />
    public void CreateNewWindow(double? x = null, double? y = null, double? width = null, double? height = null, string? startPath = null)
    {
        // Fire and forget: failures are logged inside CreateNewWindowInternalAsync, and the window
        // id it returns is discarded.
        _ = CreateNewWindowAsync(x, y, width, height, startPath);
    }

    /// <inheritdoc />
    public async Task CreateNewWindowAsync(double? x, double? y, double? width, double? height, string? startPath, TabState? sourceTabState = null)
    {
        await CreateNewWindowInternalAsync(x, y, width, height, startPath, sourceTabState);
    }

    /// <summary>
    /// Internal method that returns the new window ID for tab transfer operations.
    /// </summary>
    public async Task<int> CreateNewWindowInternalAsync(double? x, double? y, double? width, double? height, string? startPath, TabState? sourceTabState = null)
    {
        try
        {
            var baseUrl = BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var existingWindow = ValidBrowserWindows.FirstOrDefault();
                if (existingWindow != null)
                {
                    var currentUrl = await existingWindow.WebContents.GetUrl();
                    if (!string.IsNullOrEmpty(currentUrl))
                    {
                        var uri = new Uri(currentUrl);
                        baseUrl = $"{uri.Scheme}://{uri.Authority}";
                    }
                }
            }

            if (string.IsNullOrEmpty(baseUrl))
            {
                logger.Error(LogMessage.Create("Cannot create new window - no base URL available"));
                return -1;
            }

            // Missing geometry defaults to a 1200x800 window at (100, 100). Fractional values are
            // truncated toward zero by the int cast.
            var windowX = (int)(x ?? 100);
            var windowY = (int)(y ?? 100);
            var windowWidth = (int)(width ?? 1200);
            var windowHeight = (int)(height ?? 800);

            var windowOptions = CreateStandardWindowOptions(windowX, windowY, windowWidth, windowHeight);

            var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

            // Set position and size explicitly on Windows (workaround for width/height bug)
            if (OperatingSystem.IsWindows())
            {
                window.SetBounds(new ElectronNET.API.Entities.Rectangle
                {
                    X = windowX,
                    Y = windowY,
                    Width = windowWidth,
                    Height = windowHeight
                });
            }

            var encodedPath = Uri.EscapeDataString(startPath ?? "/");

            var windowId = window.Id;
            var url = $"{baseUrl}?startRoute={encodedPath}&windowId={windowId}";

            // If tab transfer is pending, pass the source state to the new window's pending tab state
            // This allows the new window's DekuService to use it during initialization
            if (sourceTabState is not null && _globalPoolManagerRef != null)
            {
                _globalPoolManagerRef.SetPendingTabStateForWindow(windowId, sourceTabState);
            }

            await window.WebContents.LoadURLAsync(url);
            window.Show();

            WireUpWindowEvents(window);

            logger.Info(LogMessage.Create($"Created new window {windowId} for route: {startPath}"));
            return windowId;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to create window: {ex.Message}"));
            return -1;
        }
    }

    /// <inheritdoc />
    public Task CloseWindowForBrainTabAsync(Guid brainTabId)
    {
        var persistentState = _persistentState as ElectronPersistentApplicationState;
        var windowId = persistentState?.GetWindowIdForTab(brainTabId) ?? 0;

        if (windowId > 0)
        {
            var window = ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
            window?.Close();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task CloseAllWindowsAndExitAsync()
    {
        logger.Info(LogMessage.Create("CloseAllWindowsAndExitAsync - initiating shutdown"));

        IsClosingAllWindows = true;
        ElectronShutdownGuard.SetAppQuitting();

        // Hard timeout: if graceful shutdown takes too long, force exit
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (!ElectronShutdownGuard.IsElectronUnavailable)
            {
                logger.Warn(LogMessage.Create("CloseAllWindowsAndExitAsync - shutdown timeout, forcing quit"));
                try { Electron.App.Quit(); } catch { }
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            // Last resort: exit the process
            System.Environment.Exit(0);
        });

        try
        {
            // Notes are saved and state is persisted before any window is closed, because the
            // close handlers skip their own persisting while IsClosingAllWindows is true.
            if (_brainPageLocatorRef != null)
            {
                await _brainPageLocatorRef.SaveAllNotesAsync();
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"CloseAllWindowsAndExitAsync - error saving notes: {ex.Message}"));
        }

        try
        {
            var electronState = _persistentState as ElectronPersistentApplicationState;
            if (electronState != null)
            {
                await electronState.PersistAsync(force: true, excludeWindowId: 0);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"CloseAllWindowsAndExitAsync - error persisting state: {ex.Message}"));
        }

        var windows = ValidBrowserWindows.ToList();
        logger.Info(LogMessage.Create($"CloseAllWindowsAndExitAsync - closing {windows.Count} windows"));

        foreach (var window in windows)
        {
            try { window.Close(); }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error closing window {window.Id}: {ex.Message}"));
            }
        }

        // Fire-and-forget Electron cleanup only; do not block the caller.
        try
        {
            Electron.App.Quit();
        }
        catch
        {
            // Ignore; the hard timeout is the final fallback.
        }
    }

    /// <inheritdoc />
    public void PersistApplicationState()
    {
        _persistentState.Persist();
    }

    /// <inheritdoc />
    public async Task<bool> EnterMaintenanceModeAsync(
        string message,
        Func<IProgress<double>, Task>? maintenanceTask,
        object? currentWindow = null)
    {
        logger.Info(LogMessage.Create($"Entering maintenance mode: {message}"));

        var progress = new Progress<double>();

        var containers = _dekuContainerLocatorRef?.AllContainers;
        if (containers != null)
        {
            foreach (var container in containers)
            {
                await container.EnterMaintenanceMode(message, progress);
            }
        }

        if (maintenanceTask != null)
        {
            await maintenanceTask(progress);
        }

        return true;
    }

    /// <inheritdoc />
    public async Task ShowMaintenanceCompleteAsync(string message)
    {
        var containers = _dekuContainerLocatorRef?.AllContainers;
        if (containers != null)
        {
            foreach (var container in containers)
            {
                await container.ShowMaintenanceComplete(message);
            }
        }
    }

    /// <inheritdoc />
    public async Task ExitMaintenanceModeAsync()
    {
        logger.Info(LogMessage.Create("Exiting maintenance mode"));

        var containers = _dekuContainerLocatorRef?.AllContainers;
        if (containers != null)
        {
            foreach (var container in containers)
            {
                await container.ExitMaintenanceMode();
            }
        }
    }

    /// <inheritdoc />
    public async Task CloseOtherWindowsAndTabsAsync(int currentWindowId)
    {
        logger.Info(LogMessage.Create($"CloseOtherWindowsAndTabsAsync - keeping window {currentWindowId}"));

        var windows = ValidBrowserWindows.ToList();
        foreach (var window in windows)
        {
            if (window.Id != currentWindowId)
            {
                try
                {
                    logger.Info(LogMessage.Create($"Closing window {window.Id}"));
                    window.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error closing window {window.Id}: {ex.Message}"));
                }
            }
        }

        var tabManager = GetWindowTabManager(currentWindowId);
        if (tabManager != null)
        {
            // Every tab except the first is removed without activating a neighbour. The remaining
            // tab is reset and activated once at the end, instead of once for each removal.
            var tabsToRemove = tabManager.Tabs.Skip(1).Select(t => t.Id).ToList();
            foreach (var tabId in tabsToRemove)
            {
                try
                {
                    await tabManager.RemoveTabAsync(tabId, activateNewTabOnRemoval: false);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error removing tab {tabId}: {ex.Message}"));
                }
            }

            // If the window had no tabs, nothing is reset or activated.
            if (tabManager.Tabs.Count > 0)
            {
                tabManager.ResetRemainingTabForLogout();
                await tabManager.ActivateTabAsync(tabManager.Tabs[0]);
            }

            logger.Info(LogMessage.Create($"Removed {tabsToRemove.Count} tabs, keeping 1 tab in window {currentWindowId}"));
        }
    }

    #endregion

    #region Lightweight Windows

    /// <summary>
    /// Track lightweight windows separately from regular windows
    /// </summary>
    private static readonly ConcurrentDictionary<int, BrowserWindow> _lightweightWindows = new();

    /// <summary>
    /// Create a lightweight window that contains a single Blazor component.
    /// </summary>
    public async Task<int> CreateLightweightWindowAsync(
        string componentName,
        Dictionary<string, object?>? parameters = null,
        LightweightWindowOptions? options = null)
    {
        if (string.IsNullOrEmpty(componentName))
        {
            logger.Error(LogMessage.Create("Cannot create lightweight window - component name is required"));
            return -1;
        }

        options ??= new LightweightWindowOptions();

        try
        {
            var baseUrl = BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var existingWindow = ValidBrowserWindows.FirstOrDefault();
                if (existingWindow != null)
                {
                    var currentUrl = await existingWindow.WebContents.GetUrl();
                    if (!string.IsNullOrEmpty(currentUrl))
                    {
                        var uri = new Uri(currentUrl);
                        baseUrl = $"{uri.Scheme}://{uri.Authority}";
                    }
                }
            }

            if (string.IsNullOrEmpty(baseUrl))
            {
                logger.Error(LogMessage.Create("Cannot create lightweight window - no base URL available"));
                return -1;
            }

            var windowOptions = CreateLightweightWindowOptions(options);
            var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");
            var windowId = window.Id;

            var url = $"{baseUrl}/lightweight?lightweight=true&component={Uri.EscapeDataString(componentName)}&windowId={windowId}";

            // Parameters are sent as one URL-escaped JSON query value. An empty or null dictionary
            // adds no params field.
            if (parameters != null && parameters.Count > 0)
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                url += $"&params={Uri.EscapeDataString(paramsJson)}";
            }

            try
            {
                await window.WebContents.LoadURLAsync(url);
            }
            catch
            {
                // The hidden window would otherwise stay open, untracked, for the rest of the session.
                window.Destroy();
                throw;
            }

            // The window is tracked only after its URL has loaded. A failure earlier returns -1
            // and leaves nothing in _lightweightWindows.
            _lightweightWindows[windowId] = window;

            window.OnClose += () =>
            {
                _lightweightWindows.TryRemove(windowId, out _);
            };

            // Non-focusable windows are shown without taking focus away from the current window.
            if (!options.Focusable)
            {
                window.ShowInactive();
            }
            else
            {
                window.Show();
            }

            logger.Info(LogMessage.Create($"Created lightweight window {windowId} for component '{componentName}'"));
            return windowId;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to create lightweight window: {ex.Message}"));
            return -1;
        }
    }

    /// <summary>
    /// Close a lightweight window via host hook.
    /// Uses destroyWindow (forceful) so modal popups close immediately as requested.
    /// </summary>
    public async Task CloseLightweightWindowAsync(int windowId)
    {
        // The entry is removed before destroying, so a second close call for the same id only logs
        // a warning.
        if (_lightweightWindows.TryRemove(windowId, out var window))
        {
            try
            {
                var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                    "lightweight-destroyWindow",
                    TimeSpan.FromSeconds(5),
                    logger,
                    windowId);

                // Destroy is used as the fallback when the host hook reports anything but success,
                // including a null result.
                if (result?.Success != true)
                {
                    logger.Warn(LogMessage.Create($"HostHook destroy failed, using fallback: {result?.Error}"));
                    window.Destroy();
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error destroying lightweight window {windowId}: {ex.Message}"));
                try
                {
                    window.Destroy();
                }
                catch
                {
                    // Already destroyed
                }
            }
        }
        else
        {
            logger.Warn(LogMessage.Create($"Lightweight window {windowId} not found"));
        }
    }

    private class LightweightWindowResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Update the position of a lightweight window
    /// </summary>
    public async Task UpdateLightweightWindowPositionAsync(int windowId, int x, int y)
    {
        if (_lightweightWindows.TryGetValue(windowId, out var window))
        {
            try
            {
                window.SetPosition(x, y);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error updating lightweight window position: {ex.Message}"));
            }
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Get a lightweight window by ID for advanced operations
    /// </summary>
    public BrowserWindow? GetLightweightWindow(int windowId)
    {
        _lightweightWindows.TryGetValue(windowId, out var window);
        return window;
    }

    #endregion

    #region Lightweight Window and Tab Bar HostHook Methods

    /// <summary>
    /// Create browser window options for a lightweight window
    /// </summary>
    private static BrowserWindowOptions CreateLightweightWindowOptions(LightweightWindowOptions options)
    {
        var windowOptions = new BrowserWindowOptions
        {
            Width = options.Width,
            Height = options.Height,
            Show = false,
            Frame = !options.Frameless,
            Transparent = options.Transparent,
            AlwaysOnTop = options.AlwaysOnTop,
            Resizable = options.Resizable,
            Movable = options.Movable,
            Minimizable = options.Minimizable,
            Maximizable = options.Maximizable,
            Closable = options.Closable,
            SkipTaskbar = options.SkipTaskbar,
            Focusable = options.Focusable,
            IsRunningBlazor = true,
            WebPreferences = new WebPreferences
            {
                NodeIntegration = true,
                ContextIsolation = false
            }
        };

        // Set position or center
        if (options.X.HasValue)
            windowOptions.X = options.X.Value;
        else
            windowOptions.Center = true;

        if (options.Y.HasValue)
            windowOptions.Y = options.Y.Value;

        return windowOptions;
    }

    /// <summary>
    /// Result from getting window at coordinates
    /// </summary>
    public class WindowAtPointResult
    {
        public bool Success { get; set; }
        public int? WindowId { get; set; }
        public WindowBounds? Bounds { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Window boundary information
    /// </summary>
    public class WindowBounds
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// Get the window at specified screen coordinates using HostHook.
    /// </summary>
    public static async Task<WindowAtPointResult> GetWindowAtCoordinatesAsync(double x, double y)
    {
        return await HostHookHelper.CallAsync<WindowAtPointResult>(
            "window-getWindowAtPoint",
            TimeSpan.FromMilliseconds(500),
            logger,
            x, y);
    }

    /// <summary>
    /// Highlight the tab bar of a specific window
    /// </summary>
    public static async Task HighlightTabBarAsync(int windowId)
    {
        // The highlight call waits at most 200 ms, and its result is ignored.
        await HostHookHelper.CallAsync<SimpleResult>(
            "window-highlightTabBar",
            TimeSpan.FromMilliseconds(200),
            logger,
            windowId,
            true);
    }

    /// <summary>
    /// Remove tab bar highlight from a specific window
    /// </summary>
    public static async Task RemoveTabBarHighlightAsync(int windowId)
    {
        await HostHookHelper.CallAsync<SimpleResult>(
            "window-highlightTabBar",
            TimeSpan.FromMilliseconds(200),
            logger,
            windowId,
            false);
    }

    /// <summary>
    /// Simple result for operations that only need success/failure.
    /// </summary>
    private class SimpleResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    #endregion
}
