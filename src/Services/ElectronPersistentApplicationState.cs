using System.Collections.Concurrent;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Controls;

namespace Dekutron.Services;

using TheBrain.Client.Data;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using Deku.Services;
using Deku.Services.Platform;
using VulcanShared.Model;
using TheBrain.Sys;
using System.Drawing;
using Newtonsoft.Json;

/// <summary>
/// Electron-specific implementation of IPersistentApplicationState.
/// Handles multi-window tab persistence and restoration with Electron BrowserWindow.
/// </summary>
public class ElectronPersistentApplicationState : IPersistentApplicationState
{
    private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.Services.ElectronPersistentApplicationState");

    /// <summary>
    /// Loads stored window states directly from SQLite, bypassing hydration and caching.
    /// Called at startup to get saved window states.
    /// </summary>
    /// <param name="config">The CoreConfiguration with connection details</param>
    /// <returns>List of PersistentWindowState, or empty list if none found</returns>
    public static List<PersistentWindowState> LoadStoredWindowStates(CoreConfiguration config)
    {
        try
        {
            // Reads the raw value from the database at startup. Any parse or read failure falls
            // through to an empty list, so startup proceeds with no restore.
            var json = SqliteClientDataConnectionManager.ReadMetaSettingDirect(config, "application.state.deku");
            if (!string.IsNullOrEmpty(json))
            {
                var states = JsonConvert.DeserializeObject<List<PersistentWindowState>>(json);
                // A stored empty list and a JSON null both end up as the empty list returned
                // below.
                if (states != null && states.Count > 0)
                {
                    Logger.Info(LogMessage.Create($"Loaded {states.Count} window states from database"));
                    return states;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(LogMessage.Create($"Failed to load window states: {ex.Message}"));
        }
        return [];
    }

    private readonly DekuStateManager _dekuStateManager;
    private readonly IServiceProvider _serviceProvider;
    private const int DEBOUNCE_DELAY_MS = 500;
    private readonly object _debounceLock = new();
    private CancellationTokenSource? _debounceCts;
    private bool _skipRestoration;

    // Single lock for all persistence operations - prevents concurrent writes
    private readonly SemaphoreSlim _persistLock = new(1, 1);

    // Track all registered window tab managers by window ID
    private readonly ConcurrentDictionary<int, IWindowTabManager> _windowTabManagers = new();

    // Track which windows have pending tab restoration (not yet fully initialized)
    private readonly ConcurrentDictionary<int, bool> _windowsPendingTabRestore = new();

    // Track mapping from windowId to state index in PersistentApplicationState
    private readonly ConcurrentDictionary<int, int> _windowStateIndexMap = new();

    // Track windows that have been fully initialized (protected from later restoration)
    private readonly ConcurrentDictionary<int, bool> _fullyInitializedWindows = new();

    // Track restoration completion sources for particular windows being restored
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string?>> _windowRestorationCompletionSources = new();

    // Cached window bounds, used as fallback when window queries are not possible
    private readonly ConcurrentDictionary<int, (int X, int Y, int Width, int Height, bool IsMaximized, bool IsAlwaysOnTop)>
        _cachedWindowBounds = new();

    /// <summary>
    /// Gets the desktop settings for app state and restoration control.
    /// </summary>
    private DesktopSettings AppStateSettings => _dekuStateManager.AppStateSettings;

    public ElectronPersistentApplicationState(DekuStateManager dekuStateManager, IServiceProvider serviceProvider)
    {
        _dekuStateManager = dekuStateManager;
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc />
    public bool IsRestoring { get; private set; }

    /// <inheritdoc />
    public void RegisterWindowTabManager(int windowId, IWindowTabManager windowTabManager)
    {
        _windowTabManagers[windowId] = windowTabManager;

        // Pre-populate cache from stored PersistentWindowState so crash recovery
        // has valid bounds even though windows are recreated with new IDs
        if (_windowStateIndexMap.TryGetValue(windowId, out var stateIndex))
        {
            var storedStates = AppStateSettings.PersistentApplicationState;
            // Guards against a stale index when the stored list is shorter than expected.
            if (storedStates != null && stateIndex < storedStates.Count)
            {
                var stored = storedStates[stateIndex];
                _cachedWindowBounds[windowId] =
                    (stored.X, stored.Y, stored.Width, stored.Height, stored.IsMaximized, stored.IsAlwaysOnTop);
            }
        }
    }

    /// <inheritdoc />
    public void UnregisterWindowTabManager(int windowId)
    {
        _windowTabManagers.TryRemove(windowId, out _);
        _windowsPendingTabRestore.TryRemove(windowId, out _);
    }

    /// <inheritdoc />
    public void CleanupClosedWindow(int windowId)
    {
        _windowTabManagers.TryRemove(windowId, out _);
        _windowsPendingTabRestore.TryRemove(windowId, out _);
        _windowStateIndexMap.TryRemove(windowId, out _);
        _fullyInitializedWindows.TryRemove(windowId, out _);
        _cachedWindowBounds.TryRemove(windowId, out _);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<int> GetRegisteredWindowIds()
    {
        return _windowTabManagers.Keys.ToList().AsReadOnly();
    }

    /// <inheritdoc />
    public int GetWindowIdForTab(Guid tabId)
    {
        foreach (var (windowId, manager) in _windowTabManagers)
        {
            if (manager.Tabs.Any(t => t.Id == tabId))
                return windowId;
        }
        // Returns 0 when no registered window holds the tab.
        return 0;
    }

    /// <inheritdoc />
    public IWindowTabManager? GetWindowTabManager(int windowId)
    {
        _windowTabManagers.TryGetValue(windowId, out var manager);
        return manager;
    }

    /// <inheritdoc />
    public IReadOnlyList<IBrainTab> GetAllTabs() // Get all tabs from all registered window tab managers
    {
        var allTabs = new List<IBrainTab>();
        foreach (var manager in _windowTabManagers.Values)
        {
            allTabs.AddRange(manager.Tabs);
        }
        return allTabs;
    }

    /// <inheritdoc />
    [Obsolete("Use RegisterWindowTabManager(int windowId, IWindowTabManager) instead")]
    public void SetWindowTabManager(IWindowTabManager windowTabManager)
    {
        // For backward compatibility, register with main window ID
        var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
        if (mainWindow != null)
        {
            RegisterWindowTabManager(mainWindow.Id, windowTabManager);
        }
    }

    /// <inheritdoc />
    public void Persist()
    {
        // Skip if Electron is unavailable
        if (ElectronShutdownGuard.IsElectronUnavailable)
        {
            return;
        }

        // Don't persist until application state restoration is fully complete
        if (!_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            return;
        }

        // Don't persist during restoration or when windows are pending tab restore
        if (IsRestoring || _windowsPendingTabRestore.Any(kvp => kvp.Value))
        {
            return;
        }

        // Debounce rapid persist calls (500ms delay)
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;
            // Each call cancels the previous pending delay, so a burst of Persist calls ends in a
            // single write 500 ms after the last one.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DEBOUNCE_DELAY_MS, token);
                    // A cancel that lands after the delay has already completed is caught here, so
                    // a superseded request does not write.
                    if (!token.IsCancellationRequested)
                    {
                        // Debounced - not forced
                        await PersistAsync(force: false, excludeWindowId: 0);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when new persist request comes in
                }
            });
        }
    }

    /// <inheritdoc />
    public void SetExiting()
    {
        // Set flag to treat Electron as unavailable
        // This prevents new persist attempts and makes waiting operations bail out
        ElectronShutdownGuard.SetElectronUnavailable();
    }

    /// <summary>
    /// Persists the tab and window states of all registered windows except the excluded one.
    /// </summary>
    public async Task PersistAsync(bool force = false, int excludeWindowId = 0)
    {
        // Only forced persists may run while Electron is unavailable
        if (!force && ElectronShutdownGuard.IsElectronUnavailable)
        {
            return;
        }

        if (!force)
        {
            // Non-force: try non-blocking first, debounced persists will retry anyway
            var acquired = await _persistLock.WaitAsync(0);
            if (!acquired)
            {
                return;
            }
        }
        else
        {
            // Force persist: wait up to 2 seconds for lock - ensures final state is always saved
            var acquired = await _persistLock.WaitAsync(TimeSpan.FromSeconds(2));
            if (!acquired)
            {
                Logger.Warn(LogMessage.Create("Could not acquire persist lock within timeout"));
                return;
            }
        }

        try
        {
            // Bounds the whole persist, including the window queries, to 5 seconds. Cancellation
            // is checked between windows, so a single awaited window call is not interrupted.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await PersistCoreAsync(force, excludeWindowId, cts.Token);
        }
        catch (OperationCanceledException)
        {
            Logger.Warn(LogMessage.Create("Persist operation timed out"));
        }
        catch (ObjectDisposedException)
        {
            // Shutdown in progress - silently ignore
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to persist window state: {ex.Message}"));
        }
        finally
        {
            try
            {
                // The lock is released only after one of the waits above succeeded, because the
                // failed-wait paths return before reaching this try.
                _persistLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Shutdown in progress - safe to ignore
            }
        }
    }

    private async Task PersistCoreAsync(bool force, int excludeWindowId, CancellationToken ct)
    {
        // Step 1: Collect all tab states WITHOUT window I/O operations
        // This ensures we always get tab state captured, even if window queries fail
        var tabStatesPerWindow = new Dictionary<int, (List<PersistentTabState> Tabs, int ActiveIndex)>();

        // The key list is snapshotted before the loop, so windows registered or removed during
        // collection are handled by the TryGetValue below.
        var managersToPersist = _windowTabManagers.Keys.Where(id => id != excludeWindowId).ToList();

        foreach (var windowId in managersToPersist)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                if (!_windowTabManagers.TryGetValue(windowId, out var windowTabManager))
                    continue;

                var persistentTabStates = new List<PersistentTabState>();
                // Stays 0 when there is no active tab or the active tab is not in the list.
                int selectedTabIndex = 0;
                var activeTab = windowTabManager.GetActiveTab();

                for (int i = 0; i < windowTabManager.Tabs.Count; i++)
                {
                    var tab = windowTabManager.Tabs[i];
                    if (activeTab?.Id is { } activeTabId && tab.Id == activeTabId)
                        selectedTabIndex = i;

                    persistentTabStates.Add(GetPersistentTabState(tab));
                }

                // Store tab states keyed by windowId for later matching with window state
                if (persistentTabStates.Count > 0)
                {
                    tabStatesPerWindow[windowId] = (persistentTabStates, selectedTabIndex);
                }
            }
            catch (ObjectDisposedException)
            {
                // Window was disposed during enumeration - skip it
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"Failed to collect tab state for window {windowId}: {ex.Message}"));
            }
        }

        // If no windows have tabs, nothing to persist
        if (tabStatesPerWindow.Count == 0)
        {
            return;
        }

        // Step 2: Match tab states with window data, using safe window queries
        var windowStatesWithBounds = new List<PersistentWindowState>();

        foreach (var (windowId, tabData) in tabStatesPerWindow)
        {
            ct.ThrowIfCancellationRequested();

            // A forced persist runs at close or shutdown, when window queries may hang or fail. It
            // therefore makes no window calls and uses the cached bounds, or the 100,100 at
            // 1200x800 default.
            if (force)
            {
                // Use cached bounds when forced — don't clear them, just read
                var hasCachedBounds = _cachedWindowBounds.TryGetValue(windowId, out var cachedBounds);
                windowStatesWithBounds.Add(new PersistentWindowState
                {
                    X = hasCachedBounds ? cachedBounds.X : 100,
                    Y = hasCachedBounds ? cachedBounds.Y : 100,
                    Width = hasCachedBounds ? cachedBounds.Width : 1200,
                    Height = hasCachedBounds ? cachedBounds.Height : 800,
                    IsMaximized = hasCachedBounds && cachedBounds.IsMaximized,
                    IsAlwaysOnTop = hasCachedBounds && cachedBounds.IsAlwaysOnTop,
                    IsActive = false,
                    TabStates = tabData.Tabs,
                    SelectedTabIndex = tabData.ActiveIndex
                });
                continue;
            }

            try
            {
                var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
                if (window == null)
                {
                    // Window gone - use cached bounds if available
                    if (_cachedWindowBounds.TryGetValue(windowId, out var cachedBounds))
                    {
                        windowStatesWithBounds.Add(new PersistentWindowState
                        {
                            X = cachedBounds.X,
                            Y = cachedBounds.Y,
                            Width = cachedBounds.Width,
                            Height = cachedBounds.Height,
                            IsMaximized = cachedBounds.IsMaximized,
                            IsAlwaysOnTop = cachedBounds.IsAlwaysOnTop,
                            IsActive = false,
                            TabStates = tabData.Tabs,
                            SelectedTabIndex = tabData.ActiveIndex
                        });
                    }

                    continue;
                }

                var isMaximized = await window.IsMaximizedAsync();

                Rectangle bounds;
                if (isMaximized)
                {
                    // A maximized window reports the screen-filling bounds, so its normal
                    // (restored) bounds are fetched instead. If the host call fails, the default
                    // rectangle 100,100 at 1200x800 is used.
                    var normalBounds = await HostHookHelper.CallAsync<NormalBoundsResult>(
                        "window-getNormalBounds", Logger, new { windowId });
                    bounds = normalBounds?.Success == true
                        ? new Rectangle(normalBounds.X, normalBounds.Y, normalBounds.Width, normalBounds.Height)
                        : new Rectangle(100, 100, 1200, 800);
                }
                else
                {
                    var electronBounds = await window.GetBoundsAsync(); bounds = new Rectangle(electronBounds.X, electronBounds.Y, electronBounds.Width, electronBounds.Height);
                }

                // Skip off-screen windows (offscreen parking) — don't update cache
                if (bounds.X < -20000 || bounds.Y < -20000)
                    continue;

                var isFocused = await window.IsFocusedAsync();
                var isAlwaysOnTop = await window.IsAlwaysOnTopAsync();

                // Update bounds cache with valid values from this window
                _cachedWindowBounds[windowId] = (bounds.X, bounds.Y, bounds.Width, bounds.Height, isMaximized, isAlwaysOnTop);

                windowStatesWithBounds.Add(new PersistentWindowState
                {
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    IsMaximized = isMaximized,
                    IsAlwaysOnTop = isAlwaysOnTop,
                    IsActive = isFocused,
                    TabStates = tabData.Tabs,
                    SelectedTabIndex = tabData.ActiveIndex
                });
            }
            catch (Exception ex)
            {
                Logger.Debug(LogMessage.Create($"PersistCoreAsync: Window {windowId} error: {ex.Message}"));

                // Tab collection succeeded, window state got skipped
                // Use cached bounds if available as fallback
                if (_cachedWindowBounds.TryGetValue(windowId, out var cachedBounds))
                {
                    windowStatesWithBounds.Add(new PersistentWindowState
                    {
                        X = cachedBounds.X,
                        Y = cachedBounds.Y,
                        Width = cachedBounds.Width,
                        Height = cachedBounds.Height,
                        IsMaximized = cachedBounds.IsMaximized,
                        IsAlwaysOnTop = cachedBounds.IsAlwaysOnTop,
                        IsActive = false,
                        TabStates = tabData.Tabs,
                        SelectedTabIndex = tabData.ActiveIndex
                    });
                }
            }
        }

        // Step 3: Save all collected states, even if window data is incomplete
        if (windowStatesWithBounds.Count > 0)
        {
            // Ensure at least one window is marked as active
            if (!windowStatesWithBounds.Any(s => s.IsActive))
                windowStatesWithBounds[0].IsActive = true;

            // This assignment replaces the whole stored list, so windows that were excluded or
            // skipped above are not kept from the previous save.
            AppStateSettings.PersistentApplicationState = windowStatesWithBounds;
        }
    }

    /// <summary>
    /// Converts IBrainTab to PersistentTabState.
    /// </summary>
    private PersistentTabState GetPersistentTabState(IBrainTab tab)
    {
        var tabState = new PersistentTabState
        {
            UserId = tab.UserId,
            IsBrainsListPageTab = tab.IsBrainsListPageTab,
            IsInboxTab = tab.IsBrainBox
        };

        // Only set specific brain properties if not an empty tab
        if (tab.BrainId != Guid.Empty)
        {
            tabState.BrainId = tab.BrainId;

            // Capture the complete TabState (includes navigation, editor, and scroll)
            tabState.CopyFromTabState(tab.TabState);

            // Mutually exclusive: brain tab should not be BrainsListPage
            tabState.IsBrainsListPageTab = false;
        }
        return tabState;
    }

    #region Restore methods

    /// <inheritdoc />
    public bool IsWindowPendingTabRestore(IPlatformWindow window)
    {
        // This overload ignores the window argument. It returns true if any window is pending and
        // not yet initialized.
        return _windowsPendingTabRestore.Any(kvp =>
            kvp.Value && !_fullyInitializedWindows.ContainsKey(kvp.Key));
    }

    /// <summary>
    /// Checks if a window is pending tab restoration.
    /// </summary>
    public bool IsWindowPendingTabRestore(int windowId)
    {
        if (_skipRestoration) return false;
        // Protect already-initialized windows from being restored again
        if (_fullyInitializedWindows.ContainsKey(windowId)) return false;
        return _windowsPendingTabRestore.GetValueOrDefault(windowId, false);
    }

    /// <inheritdoc />
    public void RemoveWindowPendingTabRestore(IPlatformWindow window)
    {
        // Electron doesn't use string-based window IDs - this method is a no-op
        // Use the int windowId overload instead
    }

    /// <inheritdoc />
    public void RemoveWindowPendingTabRestore(int windowId)
    {
        _windowsPendingTabRestore.TryRemove(windowId, out _);
        SignalRestorationComplete(windowId, null);
    }

    /// <inheritdoc />
    public void MarkWindowFullyInitialized(int windowId)
    {
        _fullyInitializedWindows[windowId] = true;
    }

    /// <inheritdoc />
    public async Task UpdateCachedBoundsAsync(int windowId)
    {
        try
        {
            var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
            if (window == null) return;
            var isMaximized = await window.IsMaximizedAsync();
            // NOTE: This method caches bounds only, NOT the persistent state
            // The bounds cache is used as fallback when window queries fail
            // Actual persistent state capture happens in PersistCoreAsync
            var bounds = await window.GetBoundsAsync();
            if (isMaximized)
            {
                // A maximized window reports the screen-filling bounds, so its normal bounds are
                // cached instead; without them the cache is left as it is.
                var normalBounds = await HostHookHelper.CallAsync<NormalBoundsResult>(
                    "window-getNormalBounds", Logger, new { windowId });
                if (normalBounds?.Success != true) return;
                (bounds.X, bounds.Y, bounds.Width, bounds.Height) = (normalBounds.X, normalBounds.Y, normalBounds.Width, normalBounds.Height);
            }
            // Skip off-screen windows (offscreen parking)
            if (bounds.X < -20000 || bounds.Y < -20000) return;
            _cachedWindowBounds[windowId] = (bounds.X, bounds.Y, bounds.Width, bounds.Height, isMaximized, await window.IsAlwaysOnTopAsync());
        }
        catch
        {
            /* Ignore errors */
        }
    }

    /// <summary>
    /// Sets up tab restoration for the first window using index 0.
    /// </summary>
    public void SetupFirstWindowForRestore(int windowId)
    {
        if (_skipRestoration) return;
        _windowsPendingTabRestore[windowId] = true;
        _windowStateIndexMap[windowId] = 0;
    }

    /// <inheritdoc />
    public void SetupWindowForRestore(int windowId, int stateIndex)
    {
        if (_skipRestoration) return;
        _windowsPendingTabRestore[windowId] = true;
        _windowStateIndexMap[windowId] = stateIndex;
    }

    /// <inheritdoc />
    public void SetupRestorationCompletionSource(int windowId)
    {
        // A waiter source is created only for windows that are already pending. Call this after
        // SetupWindowForRestore or SetupFirstWindowForRestore.
        if (_skipRestoration || !_windowsPendingTabRestore.GetValueOrDefault(windowId, false)) return;
        // Create completion source for this window's restoration
        _windowRestorationCompletionSources[windowId] = new TaskCompletionSource<string?>();
    }

    /// <inheritdoc />
    public TaskCompletionSource<string?>? GetRestorationCompletionSource(int windowId)
    {
        _windowRestorationCompletionSources.TryGetValue(windowId, out var source);
        return source;
    }

    /// <summary>
    /// Signals that restoration is complete for a window.
    /// </summary>
    private void SignalRestorationComplete(int windowId, string? route)
    {
        if (_windowRestorationCompletionSources.TryRemove(windowId, out var source))
        {
            // TryRemove and TrySetResult together make repeated signals harmless. Only the first
            // signal delivers a route.
            source.TrySetResult(route);
        }
    }

    /// <inheritdoc />
    public Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs)
    {
        // No-op
        return Task.FromResult(new List<IPlatformWindow>());
    }

    /// <inheritdoc />
    public void ClearAllPendingRestoreState()
    {
        Logger.Info(LogMessage.Create("Clearing all pending restore state"));

        // Set skip flag first - this prevents any pending setup operations from adding stale state
        _skipRestoration = true;

        // Drop all pending restore tracking
        _windowsPendingTabRestore.Clear();
        _windowStateIndexMap.Clear();

        // Mark all existing windows as fully initialized (protects from later restoration)
        foreach (var windowId in _windowTabManagers.Keys)
        {
            // Currently registered windows are protected from any later restoration. Windows that
            // register afterwards are covered only by _skipRestoration.
            _fullyInitializedWindows[windowId] = true;
        }
    }

    /// <summary>
    /// Assigns a persistent state index to an already-registered window.
    /// This enables restoration for windows that were registered before persistence was ready.
    /// Does NOT apply to windows already marked via MarkWindowFullyInitialized.
    /// </summary>
    public void AssignWindowStateIndex(int windowId)
    {
        if (_skipRestoration) return;

        // Skip if window was already initialized
        if (_fullyInitializedWindows.ContainsKey(windowId)) return;

        // Skip if window already has restoration tracking
        if (_windowStateIndexMap.ContainsKey(windowId)) return;

        var states = AppStateSettings.PersistentApplicationState;
        if (states == null) return;

        // Find the next available state index (not already assigned to another window)
        var assignedIndices = _windowStateIndexMap.Values.ToHashSet();
        for (int i = 0; i < states.Count; i++)
        {
            if (!assignedIndices.Contains(i))
            {
                _windowStateIndexMap[windowId] = i;
                _windowsPendingTabRestore[windowId] = true;
                return;
            }
        }
    }

    /// <inheritdoc />
    public async Task RestoreTabsAsync(IPlatformWindow window)
    {
        if (_skipRestoration)
        {
            Logger.Info(LogMessage.Create("RestoreTabsAsync skipped: restoration disabled"));
            return;
        }

        // Set restoring flag to prevent Persist() while window state is being manipulated
        IsRestoring = true;
        try
        {
            // Find the window that needs restoration
            var windowId = _windowsPendingTabRestore.FirstOrDefault(kvp => kvp.Value).Key;
            if (windowId > 0)
            {
                await RestoreTabsForWindowAsync(windowId);
            }

            // Notify that window tabs have been restored
            WindowTabsRestored?.Invoke(window);
        }
        finally
        {
            IsRestoring = false;
        }
    }

    /// <summary>
    /// Restores tabs for a specific Electron window by its integer ID.
    /// This is the primary entry point for Electron-based window restoration.
    /// </summary>
    public async Task RestoreTabsAsync(int windowId)
    {
        if (_skipRestoration)
        {
            Logger.Info(LogMessage.Create($"RestoreTabsAsync skipped for window {windowId}: restoration disabled"));
            return;
        }

        if (!IsWindowPendingTabRestore(windowId))
        {
            return;
        }

        IsRestoring = true;
        try
        {
            await RestoreTabsForWindowAsync(windowId);
            WindowTabsRestored?.Invoke(null);
        }
        finally
        {
            IsRestoring = false;
        }
    }

    /// <summary>
    /// Restores tabs for a specific Electron window.
    /// </summary>
    private async Task RestoreTabsForWindowAsync(int windowId)
    {
        try
        {
            var persistentWindowStates = AppStateSettings.PersistentApplicationState;
            if (persistentWindowStates == null || persistentWindowStates.Count == 0)
            {
                Logger.Info(LogMessage.Create($"No window states to restore for window {windowId}"));
                // Every early exit also clears the pending flag and resolves the completion
                // source. Without this, Persist would stay blocked and waiters would hang.
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            // Get the state index assigned to this window
            if (!_windowStateIndexMap.TryGetValue(windowId, out var stateIndex))
            {
                Logger.Warn(LogMessage.Create($"No state index mapping for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            if (stateIndex >= persistentWindowStates.Count)
            {
                Logger.Warn(LogMessage.Create($"State index {stateIndex} out of range for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            var windowState = persistentWindowStates[stateIndex];
            if (windowState.TabStates.Count == 0)
            {
                Logger.Info(LogMessage.Create($"No tabs to restore for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            // Get the WindowTabManager for this window
            if (!_windowTabManagers.TryGetValue(windowId, out var tabManager))
            {
                Logger.Warn(LogMessage.Create($"WindowTabManager not available for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            if (tabManager is not ElectronWindowTabManager etm)
            {
                Logger.Warn(LogMessage.Create($"WindowTabManager is not ElectronWindowTabManager for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            var tabStates = windowState.TabStates;
            var activeTabIndex = windowState.SelectedTabIndex;
            if (activeTabIndex < 0 || activeTabIndex >= tabStates.Count)
            {
                // A saved index that is out of range falls back to the last tab. Tab states are
                // known to be non-empty at this point, so the result is never negative.
                activeTabIndex = tabStates.Count - 1;
            }

            Logger.Info(LogMessage.Create($"Restoring {tabStates.Count} tabs for window {windowId}, active tab index: {activeTabIndex}"));

            // Get the window's initial tab
            var initialTab = tabManager.Tabs.FirstOrDefault();
            if (initialTab == null)
            {
                Logger.Warn(LogMessage.Create($"No initial tab found for window {windowId}"));
                RemoveWindowPendingTabRestore(windowId);
                return;
            }

            // Get the active tab's state
            var activeTabState = tabStates[activeTabIndex];
            var activeRoute = GetRouteForTabState(activeTabState);

            // Update the initial tab with the active tab's state
            if (!string.IsNullOrEmpty(activeRoute))
            {
                await UpdateTabFromPersistentStateAsync(initialTab, activeTabState);

                etm.RefreshTabsUI();

                // Hand the route and state to the initial tab's WebView slot
                var initialSlot = etm.WebViewPoolManager?.GetSlotForTab(initialTab.Id);
                // When the initial tab has no WebView slot, no route is handed over and the
                // completion source is left for RemoveWindowPendingTabRestore to resolve with
                // null.
                if (initialSlot != null)
                {
                    initialSlot.PendingRoute = activeRoute;
                    initialSlot.PendingTabState = initialTab.TabState;
                    // Resolves the window's waiter with the active route before the remaining tabs
                    // are created, so the first page can load while the other tabs are still being
                    // rebuilt.
                    SignalRestorationComplete(windowId, activeRoute);
                    etm.FireTabActivated(initialTab.Id);
                }
            }

            // Create remaining tabs (skip active tab)
            for (var i = 0; i < tabStates.Count; i++)
            {
                // The active tab's state has already been applied to the window's first tab, so it
                // must not be created a second time.
                if (i == activeTabIndex) continue;

                var tabState = tabStates[i];
                var tabUrl = GetRouteForTabState(tabState);
                // GetRouteForTabState never returns an empty route, so this skip does not happen
                // with the routes it builds.
                if (string.IsNullOrEmpty(tabUrl)) continue;

                // Get brain if needed
                ExtendedBrainInfo? brain = null;
                if (tabState.BrainId != Guid.Empty)
                {
                    brain = await _serviceProvider.GetRequiredService<BrainProvider>()
                        .TryGetBrainAsync(tabState.UserId, tabState.BrainId);
                }

                // This flag is set before every creation so that rebuilding the tabs does not
                // itself trigger a persist of a half-built tab list.
                etm.DoNotPersistApplicationStateOnNextTabCreation = true;
                var newTab = await tabManager.CreateTabAsync(brain, tabState.ActiveThoughtId, false,
                    restoring: true, tabState.BrainSettingsOverrides);

                tabState.ApplyToTabState(newTab.TabState);
            }

            // Move the active tab to its saved position
            if (activeTabIndex > 0 && tabManager.Tabs.Count > 1)
            {
                // The active state was loaded into the first tab and the other tabs were appended
                // in saved order, so the active tab sits at 0. Moving it to activeTabIndex
                // restores the saved layout. Example: saved tabs A, B, C with B active give B, A,
                // C before this move and A, B, C after it.
                tabManager.ReorderTab(0, activeTabIndex);
            }

            RemoveWindowPendingTabRestore(windowId);
            MarkWindowFullyInitialized(windowId);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to restore tabs for window {windowId}: {ex.Message}"));
            RemoveWindowPendingTabRestore(windowId);
            // Mark as fully initialized even on error to prevent cascade restoration failures
            MarkWindowFullyInitialized(windowId);
        }
    }

    /// <summary>
    /// Updates a tab from persistent state without creating a new one.
    /// </summary>
    private async Task UpdateTabFromPersistentStateAsync(IBrainTab tab, PersistentTabState tabState)
    {
        // Set brain-specific properties if this tab has a brain
        if (tabState.BrainId != Guid.Empty)
        {
            // Only ElectronBrainTab has its brain reference and display fields rewritten. Other
            // tab types still get the tab state applied below.
            if (tab is ElectronBrainTab electronTab)
            {
                var brain = await _serviceProvider.GetRequiredService<BrainProvider>()
                    .TryGetBrainAsync(tabState.UserId, tabState.BrainId);

                // Update the tab's brain reference
                electronTab.BrainId = tabState.BrainId;
                electronTab.UserId = tabState.UserId;

                // Set the custom route if it's the inbox tab
                electronTab.CustomRoute = tabState.IsInboxTab ? "/brainbox" : null;

                // Update display properties
                if (brain != null)
                {
                    electronTab.BrainName = brain.Name;
                    electronTab.IsRemoteBrain = brain.BrainStatus == TheBrain.Client.BrainStatus.Remote;
                    var iconManager = _serviceProvider.GetRequiredService<BrainIconManager>();
                    electronTab.BrainIconSrc = iconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId);
                }
                else
                {
                    // Welrelio could not be loaded, so the tab is shown as a new tab while keeping
                    // the saved brain and user ids.
                    var localizer = _serviceProvider.GetRequiredService<ILocalizer>();
                    electronTab.BrainName = localizer["Button.NewTab"];
                    electronTab.BrainIconSrc = TheBrainLogoIcon.GetAddress(false, true);
                    electronTab.IsRemoteBrain = false;
                }
            }
        }

        // Apply all tab state (navigation, editor, scroll, etc.)
        tabState.ApplyToTabState(tab.TabState);
    }

    /// <summary>
    /// Gets the route for a tab state.
    /// </summary>
    private string GetRouteForTabState(PersistentTabState tabState)
    {
        // Empty tabs and the brains-list tab share one route. The inbox check only applies to tabs
        // that have a brain id.
        if (tabState.IsBrainsListPageTab || tabState.BrainId == Guid.Empty)
        {
            return "/brains";
        }
        if (tabState.IsInboxTab)
        {
            return "/brainbox";
        }
        if (tabState.ActiveThoughtId != Guid.Empty)
        {
            return $"/brain/{tabState.BrainId}/{tabState.ActiveThoughtId}";
        }
        return $"/brain/{tabState.BrainId}";
    }

    #endregion Restore methods

    #region Events

    /// <inheritdoc />
    public event Action<IPlatformWindow?>? WindowTabsRestored;

    /// <inheritdoc />
    public void NotifyWindowTabsRestored(IPlatformWindow window)
    {
        WindowTabsRestored?.Invoke(window);
    }

    #endregion Events

    /// <summary>
    /// Simple result class for window-getNormalBounds JavaScript call.
    /// </summary>
    private class NormalBoundsResult
    {
        public bool Success { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
