/*
 * Tracks pooled Electron BrowserView slots for each browser window and drives the native views
 * through named host hook calls that carry JSON payloads. Slots sit in per-window lists inside
 * _slotsByWindow, guarded by a reader/writer lock. Each window's ElectronWebViewPoolManager is
 * created lazily, and its Id picks the list that a new slot joins. Initialize must supply the
 * server URL first, or URL building and slot creation throw. A slot is registered and then created
 * natively, rebuilt by navigating to /loading with a pending route, shown or hidden, moved between
 * windows, and finally dropped from tracking, with its native view destroyed after a delay.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using Deku.Services.WebViewPool;
using ElectronNET.API;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

/// <summary>
/// Electron BrowserView-based implementation of the global WebView pool manager.
/// Manages shared BrowserView slots across all browser windows at the native Electron level.
/// </summary>
public class ElectronGlobalWebViewPoolManager : IGlobalWebViewPoolManager
{
    /// <summary>
    /// Toolbar height for BrowserView positioning. Updated when toolbar is measured.
    /// </summary>
    public int ToolbarHeight { get; private set; } = 48;
    /// <summary>
    /// Milliseconds that DestroySlotInternalAsync waits on a background task before asking the host
    /// to destroy a view; by then the slot is already gone from tracking.
    /// </summary>
    private const int DEFER_DESTRUCTION_DELAY = 2000;

    /// <summary>
    /// Keyed by window pool manager Id. The outer dictionary is concurrent but the inner List is
    /// not, so every read or change of an inner list happens under _lock, and callers only ever
    /// receive copies.
    /// </summary>
    private readonly ConcurrentDictionary<int, List<ElectronGlobalWebViewSlot>> _slotsByWindow = new();
    /// <summary>
    /// Read lock for queries and for snapshots taken before slow work; write lock for adding,
    /// removing or moving slots. The default lock allows no recursion, so no method re-enters it
    /// while holding it.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new();
    /// <summary>
    /// Starts at 0; CreateSlotAsync takes Interlocked.Increment minus one, so the first slot gets
    /// id 0, the next 1, and ids are unique across all windows.
    /// </summary>
    private int _nextGlobalSlotId = 0;

    /// <summary>
    /// Supplies TabPoolSize for GetMaxSlotsPerWindow.
    /// </summary>
    private readonly IDeviceSettings _deviceSettings;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    /// <summary>
    /// Passed through unchanged to every window pool manager created here.
    /// </summary>
    private readonly ElectronBrowserViewManager _browserViewManager;

    /// <summary>
    /// Base server URL for building BrowserView URLs.
    /// </summary>
    public string ServerUrl { get; private set; }

    // Window pool manager tracking
    private readonly ConcurrentDictionary<int, ElectronWebViewPoolManager> _windowPoolManagers = new();
    /// <summary>
    /// Guards the double-checked creation in GetOrCreateWindowPoolManager, so two callers for the
    /// same window cannot both construct a manager.
    /// </summary>
    private readonly object _poolManagerLock = new();

    // Pending TabState storage for pop-out windows.
    private readonly ConcurrentDictionary<int, TabState> _pendingTabStateByWindow = new();

    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.ElectronGlobalWebViewPoolManager");

    // Parameter names for pool view URL
    private const string POOL_VIEW_PARAM = "poolView";
    /// <summary>
    /// Query key written by BuildPoolViewUrl and read back by GetWindowIdFromUrl.
    /// </summary>
    private const string WINDOW_ID_PARAM = "windowId";
    /// <summary>
    /// IsLightweightUrl also accepts a URL whose path ends in /lightweight, even without this key.
    /// </summary>
    private const string LIGHTWEIGHT_PARAM = "lightweight";
    /// <summary>
    /// The component and params keys are only read here, as raw decoded strings; nothing in this
    /// class writes them.
    /// </summary>
    private const string LIGHTWEIGHT_COMPONENT_PARAM = "component";
    private const string LIGHTWEIGHT_PARAMS_PARAM = "params";

    /// <inheritdoc />
    public event EventHandler<WebViewSlotEvictionEventArgs>? SlotEvicting;

    /// <summary>
    /// Only stores dependencies; ServerUrl stays unset until Initialize is called.
    /// </summary>
    public ElectronGlobalWebViewPoolManager(
        IDeviceSettings deviceSettings,
        BackendPlatformInfo backendPlatformInfo,
        ElectronBrowserViewManager browserViewManager)
    {
        _deviceSettings = deviceSettings;
        _backendPlatformInfo = backendPlatformInfo;
        _browserViewManager = browserViewManager;
    }

    /// <summary>
    /// Initialize the manager with the server URL for building BrowserView URLs.
    /// </summary>
    public void Initialize(string serverUrl)
    {
        // A later call replaces the URL used for new slots and new navigations; URLs already
        // loaded in existing views are not touched.
        ServerUrl = serverUrl;
        // Toolbar height will be set by the layout when the toolbar is measured
        logger.Info(LogMessage.Create($"ElectronGlobalWebViewPoolManager initialized with server URL: {serverUrl}"));
    }

    /// <summary>
    /// Set pending TabState for a window before navigation.
    /// </summary>
    public void SetPendingTabStateForWindow(int windowId, TabState tabState)
    {
        // Last writer wins for a window, and the value stays until
        // GetAndClearPendingTabStateForWindow takes it.
        _pendingTabStateByWindow[windowId] = tabState;
        logger.Debug(LogMessage.Create($"Stored pending TabState for window {windowId}"));
    }

    /// <summary>
    /// Get and clear pending TabState for a window.
    /// </summary>
    public TabState? GetAndClearPendingTabStateForWindow(int windowId)
    {
        // TryRemove makes retrieval one-shot: a second call for the same window returns null.
        if (_pendingTabStateByWindow.TryRemove(windowId, out var tabState))
        {
            logger.Debug(LogMessage.Create($"Retrieved pending TabState for window {windowId}"));
            return tabState;
        }
        return null;
    }

    /// <summary>
    /// Get or create a window pool manager for the specified window.
    /// </summary>
    public ElectronWebViewPoolManager GetOrCreateWindowPoolManager(int windowId)
    {
        // Lock-free fast path for a window that already has a manager.
        if (_windowPoolManagers.TryGetValue(windowId, out var existing))
        {
            return existing;
        }

        // Checked again under the lock because another caller may have added the manager between
        // the first lookup and taking the lock; a plain GetOrAdd could run the constructor twice.
        lock (_poolManagerLock)
        {
            if (_windowPoolManagers.TryGetValue(windowId, out existing))
            {
                return existing;
            }

            // The new manager gets this instance and its window id, so its Id is later used as the
            // key into _slotsByWindow.
            var newManager = new ElectronWebViewPoolManager(
                this,
                windowId,
                _browserViewManager);

            _windowPoolManagers[windowId] = newManager;
            logger.Info(LogMessage.Create($"Created window pool manager for window {windowId}"));
            return newManager;
        }
    }

    /// <summary>
    /// Get the pool manager for a specific window (if it exists).
    /// </summary>
    public ElectronWebViewPoolManager? GetWindowPoolManager(int windowId)
    {
        _windowPoolManagers.TryGetValue(windowId, out var manager);
        return manager;
    }

    /// <summary>
    /// Clean up when a window is closing.
    /// </summary>
    public async Task RemoveWindowPoolManagerAsync(int windowId)
    {
        logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Cleaning up window {windowId}"));

        // Destroy all BrowserView slots AND WebEmbed views owned by this window
        try
        {
            // One host call destroys both pooled and WebEmbed views for the window. Failures and
            // exceptions are only logged, and local cleanup below still runs.
            var destroyResult = await HostHookHelper.CallAsync<DestroyAllViewsResult>(
                "pool-destroyAllViewsForWindow",
                logger,
                JsonSerializer.Serialize(new { windowId }));

            if (destroyResult?.Success == true)
            {
                logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Destroyed {destroyResult.DestroyedPooledCount} pooled views and {destroyResult.DestroyedWebembedCount} WebEmbed views for window {windowId}"));
            }
            else
            {
                logger.Warn(LogMessage.Create($"RemoveWindowPoolManagerAsync: Failed to destroy views: {destroyResult?.Error ?? "Unknown error"}"));
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"RemoveWindowPoolManagerAsync: Error destroying views: {ex.Message}"));
        }

        // Tracking and disposal happen only when a manager was registered for this window;
        // otherwise any slot list stored under windowId stays in place.
        if (_windowPoolManagers.TryRemove(windowId, out var manager))
        {
            _lock.EnterWriteLock();
            try
            {
                // Removed under the write lock so it cannot interleave with a reader walking the
                // slot lists.
                _slotsByWindow.TryRemove(windowId, out _);
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Disposed after leaving the dictionary, so GetWindowPoolManager can no longer hand it
            // out.
            manager.Dispose();
            logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Disposed pool manager for window {windowId}"));
        }
    }

    /// <summary>
    /// Get all active window pool manager IDs.
    /// </summary>
    public IReadOnlyList<int> GetActiveWindowIds()
    {
        // Snapshot of the keys at call time; managers added or removed later do not change the
        // returned list.
        return _windowPoolManagers.Keys.ToList().AsReadOnly();
    }

    /// <summary>
    /// Check if URL is a pool view URL.
    /// </summary>
    public static bool IsPoolViewUrl(string url)
    {
        // A relative URL such as "/tab?poolView=true" makes the Uri constructor throw, so the
        // catch falls back to a substring check, which returns true for that example.
        if (string.IsNullOrEmpty(url)) return false;

        try
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            return query[POOL_VIEW_PARAM] == "true";
        }
        catch
        {
            // The fallback matches the text "poolView=true" anywhere in the string, not only as a
            // query key.
            return url.Contains($"{POOL_VIEW_PARAM}=true");
        }
    }

    /// <summary>
    /// Check if URL is a lightweight URL.
    /// </summary>
    public static bool IsLightweightUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;

        try
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            return query[LIGHTWEIGHT_PARAM] == "true" || uri.AbsolutePath.EndsWith("/lightweight");
        }
        catch
        {
            // This fallback matches "/lightweight" anywhere in the string, including inside other
            // path segments.
            return url.Contains($"{LIGHTWEIGHT_PARAM}=true") || url.Contains("/lightweight");
        }
    }

    /// <summary>
    /// Get component from lightweight URL.
    /// </summary>
    public static string? GetComponentFromUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;

        try
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            // Null when the key is absent or the URL cannot be parsed as absolute.
            return query[LIGHTWEIGHT_COMPONENT_PARAM];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Get params from lightweight URL.
    /// </summary>
    public static string? GetLightweightParamsFromUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;

        try
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            // Same as GetComponentFromUrl: null for a missing key or a relative URL.
            return query[LIGHTWEIGHT_PARAMS_PARAM];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the window ID from a pool URL.
    /// </summary>
    public static int GetWindowIdFromUrl(string url)
    {
        // 0 stands for "no window id": it is returned for empty input, relative URLs, a missing
        // key or a non-numeric value such as windowId=abc.
        if (string.IsNullOrEmpty(url)) return 0;

        try
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            var windowIdStr = query[WINDOW_ID_PARAM];
            if (int.TryParse(windowIdStr, out var windowId))
            {
                return windowId;
            }
        }
        catch
        {
            // Ignore parsing errors, return 0
        }

        return 0;
    }

    /// <summary>
    /// Build a pool view URL with proper query parameters.
    /// </summary>
    public string BuildPoolViewUrl(string basePath, int windowId, int? slotId = null)
    {
        // Throws until Initialize has been called.
        if (string.IsNullOrEmpty(ServerUrl))
        {
            throw new InvalidOperationException("ServerUrl not set");
        }

        var separator = basePath.Contains("?") ? "&" : "?";
        var url = $"{ServerUrl}{basePath}{separator}{POOL_VIEW_PARAM}=true&{WINDOW_ID_PARAM}={windowId}";

        if (slotId.HasValue)
        {
            // The slotId key is written literally here; no parser in this class reads it back.
            url += $"&slotId={slotId.Value}";
        }

        return url;
    }

    /// <summary>
    /// Sets the toolbar height, which determines where the BrowserViews are positioned.
    /// </summary>
    public async Task SetToolbarHeightAsync(int height)
    {
        // The local height is stored before the host call and is kept even if the host reports
        // failure.
        ToolbarHeight = height;
        var result = await HostHookHelper.CallAsync<BrowserViewResult>(
            "pool-setToolbarHeight",
            logger,
            JsonSerializer.Serialize(new { height }));

        if (result?.Success != true)
        {
            logger.Warn(LogMessage.Create($"Failed to set toolbar height: {result?.Error ?? "Unknown error"}"));
        }
        else
        {
            logger.Info(LogMessage.Create($"Toolbar height set to {height}"));
        }
    }

    /// <inheritdoc />
    public int GetTotalSlotCount()
    {
        _lock.EnterReadLock();
        try
        {
            // Counts every tracked slot in all windows, including slots whose native view is still
            // being created.
            return _slotsByWindow.Values.Sum(slots => slots.Count);
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <inheritdoc />
    public int GetAvailableSlotCount()
    {
        _lock.EnterReadLock();
        try
        {
            // A slot counts as available when no tab is bound to it, whether it is shown or
            // hidden.
            return _slotsByWindow.Values.Sum(slots => slots.Count(s => s.CurrentTabId == null));
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <inheritdoc />
    public int GetMaxSlotsPerWindow()
    {
        // Use the same formula as the standard pool manager
        var poolSize = _deviceSettings.TabPoolSize;
        // Max(1, …) avoids division by zero when no window is valid. Example: TabPoolSize 10 with
        // 3 windows gives 10/3 = 3; with 30 windows 10/30 = 0 is raised to the floor of 2.
        var activeWindowCount = Math.Max(1, ElectronWindowManager.ValidBrowserWindows.Count());
        return Math.Max(2, poolSize / activeWindowCount);
    }

    /// <inheritdoc />
    public List<ElectronGlobalWebViewSlot> GetSlotsForWindow(int poolManagerId)
    {
        _lock.EnterReadLock();
        try
        {
            // Returns a copy so the caller can enumerate it without holding _lock; changes to the
            // copy do not affect tracking.
            return _slotsByWindow.TryGetValue(poolManagerId, out var slots)
                ? slots.ToList()
                : new List<ElectronGlobalWebViewSlot>();
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Adapts the copied list to the interface type.
    /// </summary>
    IReadOnlyList<IGlobalWebViewSlot> IGlobalWebViewPoolManager.GetSlotsForWindow(int poolManagerId)
        => GetSlotsForWindow(poolManagerId).Cast<IGlobalWebViewSlot>().ToList().AsReadOnly();

    /// <inheritdoc />
    public ElectronGlobalWebViewSlot? GetSlotForTab(Guid tabId)
    {
        _lock.EnterReadLock();
        try
        {
            // Linear search over every window's list; the first slot holding the tab wins, and
            // dictionary order is unspecified.
            foreach (var slots in _slotsByWindow.Values)
            {
                var slot = slots.FirstOrDefault(s => s.CurrentTabId == tabId);
                if (slot != null) return slot;
            }
            return null;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    IGlobalWebViewSlot? IGlobalWebViewPoolManager.GetSlotForTab(Guid tabId) => GetSlotForTab(tabId);

    /// <inheritdoc />
    public ElectronGlobalWebViewSlot? GetSlotById(int slotId)
    {
        _lock.EnterReadLock();
        try
        {
            foreach (var slots in _slotsByWindow.Values)
            {
                var slot = slots.FirstOrDefault(s => s.GlobalSlotId == slotId);
                if (slot != null) return slot;
            }
            return null;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    IGlobalWebViewSlot? IGlobalWebViewPoolManager.GetSlotById(int slotId) => GetSlotById(slotId);

    /// <inheritdoc />
    public async Task<ElectronGlobalWebViewSlot> CreateSlotAsync(
            ElectronWebViewPoolManager windowPoolManager,
            string startPath,
            TabState? tabState = null,
            string? pendingRoute = null)
    {
        if (string.IsNullOrEmpty(ServerUrl))
        {
            throw new InvalidOperationException("ElectronGlobalWebViewPoolManager not initialized - ServerUrl is not set");
        }

        // Atomic, so concurrent creations in different windows never share an id.
        var globalSlotId = Interlocked.Increment(ref _nextGlobalSlotId) - 1;
        var windowId = windowPoolManager.Id;

        // Build pool view URL
        var poolViewUrl = BuildPoolViewUrl(startPath, windowId, globalSlotId);

        logger.Info(LogMessage.Create($"Creating BrowserView slot {globalSlotId} for window {windowId} at {poolViewUrl}"));

        // Create the slot record first
        var slot = new ElectronGlobalWebViewSlot
        {
            GlobalSlotId = globalSlotId,
            BrowserViewId = -1, // Will be set after creation
            OwningPoolManager = windowPoolManager,
            CurrentTabId = null,
            LastUsedAt = DateTime.UtcNow,
            IsActive = false,
            IsInitialized = false,
            WasEverUsed = false,
            CurrentRoute = startPath,
            PendingTabState = tabState,
            PendingRoute = pendingRoute
        };

        // Add to tracking
        _lock.EnterWriteLock();
        try
        {
            // The slot is registered before the host call, so during the await queries already see
            // it with BrowserViewId -1 and IsInitialized false; ShowSlotAsync refuses such a slot.
            var slots = _slotsByWindow.GetOrAdd(windowPoolManager.Id, _ => new List<ElectronGlobalWebViewSlot>());
            slots.Add(slot);
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Create the actual BrowserView
        var result = await HostHookHelper.CallAsync<CreateBrowserViewResult>(
            "pool-createBrowserView",
            logger,
            JsonSerializer.Serialize(new { url = poolViewUrl, globalSlotId, windowId }));

        // On failure the slot leaves tracking and the caller gets an exception; the consumed
        // global id is not reused.
        if (result == null || !result.Success)
        {
            // Clean up tracking on failure
            _lock.EnterWriteLock();
            try
            {
                if (_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slots))
                {
                    slots.Remove(slot);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            throw new Exception($"Failed to create BrowserView: {result?.Error ?? "Unknown error"}");
        }

        // Only now does the slot get a real view id.
        slot.BrowserViewId = result.ViewId;
        slot.IsInitialized = true;

        logger.Info(LogMessage.Create($"Created BrowserView slot {globalSlotId} with BrowserView ID {result.ViewId}"));
        return slot;
    }

    /// <inheritdoc />
    public async Task RecreateCircuitAsync(ElectronGlobalWebViewSlot slot, string newRoute, TabState tabState)
    {
        if (string.IsNullOrEmpty(ServerUrl))
        {
            throw new InvalidOperationException("ServerUrl not set");
        }

        // The loading URL carries the owning window's id, so a slot moved by
        // TransferSlotToWindowAsync navigates under its new window.
        var windowId = slot.OwningPoolManager.Id;
        // Snapshot taken before the pending fields change, so a failed navigation can restore
        // them.
        var (previousRoute, previousPendingRoute, previousPendingTabState) = (slot.CurrentRoute, slot.PendingRoute, slot.PendingTabState);

        // Set pending route and TabState. The C# host will store these and clear them
        // when the slot signals IsInitialized (after JS deactivation completes).
        slot.PendingRoute = newRoute;
        // Both pending values are set before navigation starts, because the /loading page's
        // callback may read them as soon as it renders.
        slot.PendingTabState = tabState;

        // Navigate to loading page first. This tears down the old circuit.
        // The pending route has been set on the slot, and when the JS callback fires
        // after /loading is rendered, C# will return this pending route, completing the cycle.
        slot.CurrentRoute = "/loading";
        // The same global slot id is kept, so the rebuilt page stays matched to this slot record.
        var loadingUrl = BuildPoolViewUrl("/loading", windowId, slot.GlobalSlotId);

        logger.Info(LogMessage.Create($"Recreating circuit for slot {slot.GlobalSlotId} at {loadingUrl}"));

        // Navigate the BrowserView
        var result = await HostHookHelper.CallAsync<NavigateResult>(
            "pool-navigateBrowserView",
            logger,
            JsonSerializer.Serialize(new { viewId = slot.BrowserViewId, url = loadingUrl }));

        // On failure the view never left its page, so the slot gets back its route and pending state,
        // and the caller gets an exception instead of a rebuilt circuit.
        if (result == null || !result.Success)
        {
            logger.Error(LogMessage.Create($"Failed to navigate BrowserView: {result?.Error ?? "Unknown error"}"));
            (slot.CurrentRoute, slot.PendingRoute, slot.PendingTabState) = (previousRoute, previousPendingRoute, previousPendingTabState);
            throw new Exception($"Failed to navigate BrowserView: {result?.Error ?? "Unknown error"}");
        }

        logger.Info(LogMessage.Create($"Recreated circuit for slot {slot.GlobalSlotId}"));
    }

    /// <inheritdoc />
    public async Task<bool> TransferSlotToWindowAsync(ElectronGlobalWebViewSlot slot, int targetWindowId)
    {
        // A slot without an owner cannot be moved.
        if (slot.OwningPoolManager == null) return false;

        var sourceWindowId = slot.OwningPoolManager.Id;
        // Moving to the current window is reported as false, not as success.
        if (sourceWindowId == targetWindowId) return false;

        // Get target pool manager
        var targetPoolManager = GetWindowPoolManager(targetWindowId);
        // The target must already have a pool manager; this method never creates one.
        if (targetPoolManager == null)
        {
            logger.Warn(LogMessage.Create($"TransferSlotToWindowAsync: No pool manager for target window {targetWindowId}"));
            return false;
        }

        logger.Info(LogMessage.Create($"TransferSlotToWindowAsync: Transferring slot {slot.GlobalSlotId} from window {sourceWindowId} to window {targetWindowId}"));

        // Transfer the BrowserView on C# side
        var result = await HostHookHelper.CallAsync<BrowserViewResult>(
            "pool-transferBrowserView",
            logger,
            JsonSerializer.Serialize(new
            {
                viewId = slot.BrowserViewId,
                fromWindowId = sourceWindowId,
                toWindowId = targetWindowId
            }));

        // If the host move fails, tracking is untouched and the slot stays listed under the source
        // window.
        if (result?.Success != true)
        {
            logger.Error(LogMessage.Create($"TransferSlotToWindowAsync: Failed to transfer BrowserView: {result?.Error ?? "Unknown error"}"));
            return false;
        }

        // The removal, addition and owner change happen under one write lock, so readers always
        // see the slot in exactly one window's list.
        _lock.EnterWriteLock();
        try
        {
            // Remove from source
            if (_slotsByWindow.TryGetValue(sourceWindowId, out var sourceSlots))
            {
                sourceSlots.Remove(slot);
            }

            // Add to target
            var targetSlots = _slotsByWindow.GetOrAdd(targetWindowId, _ => new List<ElectronGlobalWebViewSlot>());
            targetSlots.Add(slot);

            // Update owner
            slot.OwningPoolManager = targetPoolManager;

            // Update slot state - pending state should already be set by pool manager
            slot.IsActive = false;
            // A moved slot ends up hidden and inactive; it becomes visible again only through
            // ShowSlotAsync.
            slot.IsHidden = true;
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Notify the BrowserView of its new window ID so it can update its URL
        // when it receives PendingTabState/PendingRoute on next activation.
        // This must happen outside the lock to avoid blocking.
        slot.NotifyWindowIdChanged(targetWindowId);

        logger.Info(LogMessage.Create($"TransferSlotToWindowAsync: Successfully transferred slot {slot.GlobalSlotId} to window {targetWindowId}"));
        return true;
    }

    /// <inheritdoc />
    public async Task ShowSlotAsync(ElectronGlobalWebViewSlot slot)
    {
        // A negative id means native creation never completed, so there is no view to show.
        if (slot.BrowserViewId < 0)
        {
            logger.Error(LogMessage.Create($"ShowSlotAsync: Invalid BrowserViewId for slot {slot.GlobalSlotId}"));
            return;
        }

        var result = await HostHookHelper.CallAsync<BrowserViewResult>(
            "pool-showBrowserView",
            logger,
            JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));

        // The flags change only after the host confirms, so a failed show leaves the slot hidden.
        if (result?.Success == true)
        {
            slot.IsHidden = false;
            slot.IsActive = true;
        }
        else
        {
            logger.Error(LogMessage.Create($"ShowSlotAsync: Failed to show slot {slot.GlobalSlotId}: {result?.Error ?? "Unknown error"}"));
        }
    }

    /// <inheritdoc />
    public async Task HideSlotAsync(ElectronGlobalWebViewSlot slot)
    {
        // No id check here; on failure the flags simply stay as they were.
        var result = await HostHookHelper.CallAsync<BrowserViewResult>(
            "pool-hideBrowserView",
            logger,
            JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));

        if (result?.Success == true)
        {
            slot.IsHidden = true;
            slot.IsActive = false;
        }
    }

    /// <inheritdoc />
    public ElectronGlobalWebViewSlot? FindLRUSlotForEviction(ElectronWebViewPoolManager requestingPoolManager)
    {
        ElectronGlobalWebViewSlot? candidate;

        _lock.EnterReadLock();
        try
        {
            if (!_slotsByWindow.TryGetValue(requestingPoolManager.Id, out var slots))
            {
                return null;
            }

            // Only the requesting window's slots are considered. Example: A (tab, inactive, used
            // 10:00), B (tab, active, used 9:00), C (no tab) yields A, since B is active and C
            // holds nothing.
            candidate = slots
                .Where(s => s.CurrentTabId != null && !s.IsActive)
                .OrderBy(s => s.LastUsedAt)
                .FirstOrDefault();
        }
        finally
        {
            _lock.ExitReadLock();
        }

        // Runs after the read lock is released, so handlers can call this manager's lock-taking
        // methods without a recursion exception.
        if (candidate != null)
        {
            logger.Info(LogMessage.Create($"Found LRU slot {candidate.GlobalSlotId} for eviction (last used {DateTime.UtcNow - candidate.LastUsedAt} ago)"));

            // Notify subscribers before returning the slot for eviction
            if (candidate.CurrentTabId != null)
            {
                try
                {
                    // Finding a candidate already raises SlotEvicting, though the eviction itself
                    // is left to the caller; handler exceptions are logged and the slot is still
                    // returned.
                    SlotEvicting?.Invoke(this, new WebViewSlotEvictionEventArgs(candidate.CurrentTabId.Value, candidate.GlobalSlotId));
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error in SlotEvicting event handler: {ex.Message}"));
                }
            }
        }

        return candidate;
    }

    IGlobalWebViewSlot? IGlobalWebViewPoolManager.FindLRUSlotForEviction(IWebViewPoolManager requestingPoolManager)
    {
        if (requestingPoolManager is ElectronWebViewPoolManager electronPoolManager)
        {
            return FindLRUSlotForEviction(electronPoolManager);
        }
        // Only Electron window managers can be mapped to a slot list; any other implementation is
        // rejected.
        throw new ArgumentException("Pool manager must be an ElectronWebViewPoolManager", nameof(requestingPoolManager));
    }

    /// <inheritdoc />
    public async Task DestroySlotForTabAsync(Guid tabId)
    {
        ElectronGlobalWebViewSlot? slotToDestroy = null;
        ElectronWebViewPoolManager? owningPoolManager = null;

        _lock.EnterReadLock();
        try
        {
            // Found under the read lock, then destroyed after releasing it, because
            // DestroySlotInternalAsync needs the write lock and a read lock cannot be upgraded.
            foreach (var (windowId, slots) in _slotsByWindow)
            {
                slotToDestroy = slots.FirstOrDefault(s => s.CurrentTabId == tabId);
                if (slotToDestroy != null)
                {
                    owningPoolManager = slotToDestroy.OwningPoolManager;
                    break;
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        // An unknown tab id is not an error; the call just logs and returns.
        if (slotToDestroy == null || owningPoolManager == null)
        {
            logger.Debug(LogMessage.Create($"No slot to destroy for tab {tabId}"));
            return;
        }

        logger.Info(LogMessage.Create($"Destroying slot {slotToDestroy.GlobalSlotId} for closed tab {tabId}"));
        await DestroySlotInternalAsync(owningPoolManager, slotToDestroy);
    }

    /// <inheritdoc />
    public async Task DestroyAllSlotsForWindowAsync(ElectronWebViewPoolManager windowPoolManager)
    {
        List<ElectronGlobalWebViewSlot> slotsCopy;

        _lock.EnterReadLock();
        try
        {
            if (!_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slots))
            {
                return;
            }
            // The copy is needed because DestroySlotInternalAsync removes each slot from the
            // shared list while this loop runs.
            slotsCopy = slots.ToList();
        }
        finally
        {
            _lock.ExitReadLock();
        }

        logger.Info(LogMessage.Create($"Destroying {slotsCopy.Count} slot(s) for closing window"));

        foreach (var slot in slotsCopy)
        {
            // Each call only untracks the slot and schedules its destruction, so the loop does not
            // wait out the delay for every slot.
            await DestroySlotInternalAsync(windowPoolManager, slot);
        }

        // Drops the window's list entry, now emptied by the loop above.
        _slotsByWindow.TryRemove(windowPoolManager.Id, out _);
    }

    async Task IGlobalWebViewPoolManager.DestroyAllSlotsForWindowAsync(IWebViewPoolManager windowPoolManager)
    {
        if (windowPoolManager is ElectronWebViewPoolManager electronPoolManager)
        {
            await DestroyAllSlotsForWindowAsync(electronPoolManager);
            return;
        }
        // Same type rule as FindLRUSlotForEviction's interface form.
        throw new ArgumentException("Pool manager must be an ElectronWebViewPoolManager", nameof(windowPoolManager));
    }

    /// <summary>
    /// Removes the slot from the list keyed by the given manager's Id; DestroySlotForTabAsync
    /// passes the slot's own owner, so the right list is used.
    /// </summary>
    private async Task DestroySlotInternalAsync(ElectronWebViewPoolManager windowPoolManager, ElectronGlobalWebViewSlot slot)
    {
        _lock.EnterWriteLock();
        try
        {
            if (_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slots))
            {
                slots.Remove(slot);
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Fire-and-forget: the caller's await finishes before the delay and the host call, and the
        // outcome is only logged.
        _ = Task.Run(async () =>
        {
            await Task.Delay(DEFER_DESTRUCTION_DELAY);
            // Destroy the BrowserView on C# side
            var result = await HostHookHelper.CallAsync<BrowserViewResult>(
                "pool-destroyBrowserView",
                logger,
                JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));

            if (result?.Success != true)
            {
                logger.Error(LogMessage.Create($"Failed to destroy BrowserView {slot.BrowserViewId}: {result?.Error ?? "Unknown error"}"));
            }
            else
            {
                logger.Debug(LogMessage.Create($"Destroyed BrowserView {slot.BrowserViewId}"));
            }
        });
    }

    #region BrowserView IPC Result Classes

    /// <summary>
    /// Shapes that host replies are read into; a null reply is treated by callers the same as
    /// Success false.
    /// </summary>
    private class DestroyAllViewsResult
    {
        public bool Success { get; set; }
        public int DestroyedPooledCount { get; set; }
        public int DestroyedWebembedCount { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// ViewId becomes the slot's BrowserViewId once Success is true.
    /// </summary>
    private class CreateBrowserViewResult
    {
        public bool Success { get; set; }
        public int ViewId { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Reply to a navigation; on failure RecreateCircuitAsync restores the slot's previous state.
    /// </summary>
    private class NavigateResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Generic reply shared by the show, hide, transfer, destroy and toolbar-height calls.
    /// </summary>
    private class BrowserViewResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    #endregion
}
