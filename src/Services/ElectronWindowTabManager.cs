using Deku.Services;
using VulcanShared.Model;
using Deku.Services.Platform;
using TheBrain.Core;
using TheBrain.Core.Model;
using VulcanShared.Services;
using TheBrain.Client;
using VulcanShared.Control;
using VulcanShared;
using VulcanShared.Controls;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using System.Text.RegularExpressions;
using ElectronNET.API;

namespace Dekutron.Services;

public class ElectronWindowTabManager : IWindowTabManager, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronWindowTabManager");
    /// <summary>
    /// Matches "/brain/{guid}" with an optional "/{guid}" thought segment. The match is unanchored,
    /// so the pattern may sit anywhere in the route. A route such as "/brain/{b}/{t}" yields both
    /// groups, and "/brain/{b}" leaves thoughtId empty.
    /// </summary>
    private static readonly Regex BRAIN_THOUGHT_ID_REGEX = new(@"/brain/(?<brainId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})(?:/(?<thoughtId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}))?");

    private readonly BrainProvider _brainProvider;
    private readonly VulcanClientInfo _clientInfo;
    private readonly BrainIconManager _brainIconManager;
    private readonly ILocalizer _localizer;
    private readonly EventBus _eventBus;
    private readonly DekuStateManager _dekuStateManager;
    private readonly IPersistentApplicationState _persistentApplicationState;
    private readonly ElectronBrowserViewManager _browserViewManager;
    private readonly BrainTabEventBus _brainTabEventBus;
    private readonly BrainPageLocator _brainPageLocator;

    private ElectronBrainTab? _currentTab;
    private bool _disposed;

    // Multi-window support
    public int WindowId { get; set; }
    public ElectronWebViewPoolManager? WebViewPoolManager { get; set; }

    /// <summary>
    /// Set to true to prevent the next CreateTabFromInfoAsync from persisting state.
    /// Used when loading shortcuts to avoid overwriting the source file.
    /// </summary>
    public bool DoNotPersistApplicationStateOnNextTabCreation { get; set; }

    // Event for tab activation (multi-window sync)
    public event EventHandler<Guid>? OnTabActivated;
    public void FireTabActivated(Guid tabId)
    {
        OnTabActivated?.Invoke(this, tabId);
    }
    public event EventHandler<Guid>? OnTabEvicting;

    public ElectronWindowTabManager(BrainProvider brainProvider, VulcanClientInfo clientInfo, BrainIconManager brainIconManager,
        ILocalizer localizer, EventBus eventBus, DekuStateManager dekuStateManager,
        IPersistentApplicationState persistentApplicationState, ElectronBrowserViewManager browserViewManager,
        BrainTabEventBus brainTabEventBus, BrainPageLocator brainPageLocator)
    {
        _brainProvider = brainProvider;
        _clientInfo = clientInfo;
        _brainIconManager = brainIconManager;
        _localizer = localizer;
        _eventBus = eventBus;
        _dekuStateManager = dekuStateManager;
        _persistentApplicationState = persistentApplicationState;
        _browserViewManager = browserViewManager;
        _brainTabEventBus = brainTabEventBus;
        _brainPageLocator = brainPageLocator;

        _brainTabEventBus.UpdateBrainTabsRequested += OnUpdateBrainTabsRequested;

        if (_clientInfo.UserId != Guid.Empty)
            _eventBus.SubscribeToUpdatedBrainsList(_clientInfo.UserId, UpdatedBrainsListHandlerAsync);

        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }

    // Tab collection
    private readonly List<IBrainTab> _tabs = new();
    public IReadOnlyList<IBrainTab> Tabs => _tabs.AsReadOnly();
    public event EventHandler? OnTabsChanged;

    private void NotifyTabsChanged()
    {
        OnTabsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnUpdateBrainTabsRequested(object? sender, EventArgs e)
    {
        NotifyTabsChanged();
    }

    /// <summary>
    /// Refresh the tabs UI without changing active tab (used for pin/unpin).
    /// </summary>
    public void RefreshTabsUI()
    {
        NotifyTabsChanged();

    }

    private Guid _activeTabId = Guid.Empty;
    public Guid ActiveTabId
    {
        get => _activeTabId;
        private set
        {
            if (_activeTabId == value)
                return;
            _lastTabId = _activeTabId;
            _activeTabId = value;
        }
    }


    /// <summary>
    /// Set the active tab to the specified tab ID.
    /// </summary>
    public void SetActiveTab(Guid tabId)
    {
        ActiveTabId = tabId;
        NotifyTabsChanged();
    }



    private Guid _lastTabId = Guid.Empty;

    // Flag to indicate if we're using the WebViewPool (vs eager loading)
    public bool IsUsingWebViewPool => WebViewPoolManager != null;


    /// <summary>
    /// Main method called by TheBrainWindowTab after each content navigation.
    /// In the pool architecture, this handles both tab creation AND reuse.
    ///
    /// Logic:
    /// 1. If forceUseCurrentTab is true OR current tab is BrainsListPageTab: reuse current tab
    /// 2. Otherwise: create a new tab
    /// </summary>
    public async Task NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab, bool activateTab, bool skipAutoIndexOnLoad = false)
    {
        // Normalizes the incoming route before matching, so every branch below compares the
        // extracted target route rather than the raw navigation string.
        route = BrainTabHelper.ExtractTargetRoute(route);

        var brainIdMatch = BRAIN_THOUGHT_ID_REGEX.Match(route);

        var brainIdString = brainIdMatch.Success ? brainIdMatch.Groups["brainId"].Value : "";
        var thoughtIdString = brainIdMatch.Success ? brainIdMatch.Groups["thoughtId"].Value : "";

        // An empty group (no match, or no thought segment) maps to Guid.Empty, which every later
        // check treats as "no id".
        var brainId = !string.IsNullOrEmpty(brainIdString) ? new Guid(brainIdString) : Guid.Empty;
        var thoughtId = !string.IsNullOrEmpty(thoughtIdString) ? new Guid(thoughtIdString) : Guid.Empty;

        // Handle special routes that aren't brain/thought routes
        if (brainId == Guid.Empty && route == "/brainbox")
        {
            brainId = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
        }

        // Replacing is the default when there is no current tab or the current tab is the brains
        // list page, so navigating away from the brains list reuses its place instead of leaving
        // an extra tab behind.
        var shouldReplaceCurrentTab = forceUseCurrentTab || (_currentTab == null || _currentTab.IsBrainsListPageTab);

        // Handle /brains or /
        if (string.IsNullOrEmpty(route) || route == "/" || route == "/brains")
        {
            // The current tab is removed without activating a neighbour, because the tab created
            // next takes over activation; activating here would navigate a slot only to replace it
            // at once.
            if (shouldReplaceCurrentTab && _currentTab != null)
                await RemoveTabAsync(_currentTab.Id, activateNewTabOnRemoval: false);

            await CreateBrainsTabAsync(activateTab);
            return;
        }

        // Handle brain topics with a valid brain ID
        if (brainId != Guid.Empty)
        {
            // The lookup may return null, for example for a brain that is not available locally.
            // The private CreateTabAsync then restores the brain id on the tab info, so the tab
            // still routes to that brain.
            var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainId);

            if (shouldReplaceCurrentTab && _currentTab != null)
                await RemoveTabAsync(_currentTab.Id, activateNewTabOnRemoval: false);

            await CreateTabAsync(brain, brainId, thoughtId, activateTab, skipAutoIndexOnLoad, route);
            return;
        }

        // Handle special routes (legacy routes without brain ID)
        logger.Info(LogMessage.Create($"NavigateAndUpdateTabsAsync: Creating special tab with customRoute={route}"));

        if (shouldReplaceCurrentTab && _currentTab != null)
            await RemoveTabAsync(_currentTab.Id, activateNewTabOnRemoval: false);

        // Routes that name neither a brain nor the brains list still get a tab, keeping the route
        // as its custom route.
        await CreateTabAsync(brain: null, brainId: Guid.Empty, activeThoughtId: Guid.Empty,
            activateTab, skipAutoIndexOnLoad, route);
    }



    /// <summary>
    /// Check if the specified tab is the active tab.
    /// </summary>
    public bool IsActiveTab(Guid tabId)
    {
        return _currentTab?.Id == tabId ||
               (_currentTab == null && tabId == Guid.Empty);
    }

    /// <summary>
    /// Get the currently active tab.
    /// </summary>
    public IBrainTab? GetActiveTab()
    {
        return _currentTab;
    }

    /// <summary>
    /// Check if the active tab has the specified brain open.
    /// </summary>
    public bool IsBrainOpenInActiveTab(Guid brainId)
    {
        return _currentTab?.BrainId == brainId;
    }

    /// <summary>
    /// Find a tab that has the specified brain open.
    /// </summary>
    public ElectronBrainTab? FindTabWithBrain(Guid brainId)
    {
        return _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.BrainId == brainId);
    }

    IBrainTab? IWindowTabManager.FindTabWithBrain(Guid brainId) => FindTabWithBrain(brainId);

    /// <summary>
    /// Create a new tab for the brains list view.
    /// </summary>
    public async Task<IBrainTab?> CreateBrainsTabAsync(bool activateTab)
    {
        var info = BrainTabHelper.CreateBrainsListTabInfo(_clientInfo.UserId, _localizer);
        return await CreateTabFromInfoAsync(info, activateTab);
    }

    /// <summary>
    /// Create a tab from an internal URI route (e.g., "/brain/{id}", "/brains", "/").
    /// Used for window.open() calls and transient browser views.
    /// </summary>
    public async Task<IBrainTab?> CreateTabFromRouteAsync(string route, bool activateTab)
    {
        route = BrainTabHelper.ExtractTargetRoute(route);

        // Pending state is read and cleared before any early return, so a brains list or id-less
        // route also consumes it and leaves nothing behind for a later tab in this window.
        var pendingTabState = WebViewPoolManager?.GlobalPoolManager.GetAndClearPendingTabStateForWindow(WindowId);

        if (string.IsNullOrEmpty(route) || route == "/brains" || route == "/")
            return await CreateBrainsTabAsync(activateTab);

        var brainIdMatch = BRAIN_THOUGHT_ID_REGEX.Match(route);
        var brainIdString = brainIdMatch.Success ? brainIdMatch.Groups["brainId"].Value : "";
        var thoughtIdString = brainIdMatch.Success ? brainIdMatch.Groups["thoughtId"].Value : "";

        var brainId = !string.IsNullOrEmpty(brainIdString) ? new Guid(brainIdString) : Guid.Empty;
        var thoughtId = !string.IsNullOrEmpty(thoughtIdString) ? new Guid(thoughtIdString) : Guid.Empty;

        string? customRoute = null;
        // "/brainbox" keeps its custom route here so the created tab navigates back to "/brainbox"
        // rather than a "/brain/{id}" route.
        if (brainId == Guid.Empty && route == "/brainbox")
        {
            brainId = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
            customRoute = "/brainbox";
        }

        // Any route without a recognizable brain id falls back to the brains list. This differs
        // from NavigateAndUpdateTabsAsync, which builds a special tab for such routes.
        if (brainId == Guid.Empty)
        {
            return await CreateBrainsTabAsync(activateTab);
        }

        var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainId);
        // With a pending window transfer the tab is activated only after its state is copied, so
        // its slot opens at the transferred thought.
        var activateOnCreation = activateTab && pendingTabState == null;
        IBrainTab? tab;
        if (brain != null)
        {
            tab = await CreateTabAsync(brain, brainId, thoughtId, activateOnCreation, skipAutoIndexOnLoad: false, customRoute);
        }
        else
        {
            var info = BrainTabHelper.CreateBrainTabInfoWithBrainIdOnly(brainId, thoughtId, _clientInfo.UserId, _localizer, customRoute: customRoute);
            tab = await CreateTabFromInfoAsync(info, activateOnCreation);
        }

        // Transferable state from the pending window transfer is applied after creation, so it
        // overrides the defaults set from the route.
        if (pendingTabState != null)
        {
            tab.TabState.CopyTransferableStateFrom(pendingTabState);
            if (activateTab)
                await ActivateTabAsync(tab);
        }

        return tab;
    }

    /// <summary>
    /// Create a new tab for a specific brain.
    /// </summary>
    public async Task<IBrainTab?> CreateTabAsync(ExtendedBrainInfo? brain, Guid activeThoughtId, bool activateTab,
        bool skipAutoIndexOnLoad = false, List<BrainSetting>? tabBrainSettingsOverrides = null)
    {
        var info = await BrainTabHelper.CreateBrainTabInfoAsync(brain, activeThoughtId, _clientInfo.UserId,
            _brainIconManager, _brainProvider, _clientInfo.ClientId, _localizer,
            skipAutoIndexOnLoad, tabBrainSettingsOverrides);
        return await CreateTabFromInfoAsync(info, activateTab);
    }

    /// <summary>
    /// Create a tab with internal route support (private).
    /// Internal routes: /brain/{id}, /brain/{id}/{thoughtId}, /brainbox, etc.
    /// </summary>
    private async Task<ElectronBrainTab> CreateTabAsync(ExtendedBrainInfo? brain, Guid brainId, Guid activeThoughtId, bool activateTab,
        bool skipAutoIndexOnLoad, string? customRoute)
    {
        var info = await BrainTabHelper.CreateBrainTabInfoAsync(brain, activeThoughtId, _clientInfo.UserId,
            _brainIconManager, _brainProvider, _clientInfo.ClientId, _localizer,
            skipAutoIndexOnLoad: skipAutoIndexOnLoad, customRoute: customRoute);

        // When the brain could not be loaded, the info built from a null brain has no brain id, so
        // the id parsed from the route is put back.
        if (brain == null && brainId != Guid.Empty)
            info.BrainId = brainId;

        return await CreateTabFromInfoAsync(info, activateTab);
    }

    /// <summary>
    /// Core tab creation logic that all other CreateTabAsync methods delegate to.
    /// Creates the tab and activates the browser view via the manager.
    /// </summary>
    private async Task<ElectronBrainTab> CreateTabFromInfoAsync(BrainTabCreateInfo info, bool activateTab)
    {
        // Create TabState
        var tabState = new TabState(info.TabId, info.ActiveThoughtId, info.TabBrainSettingsOverrides);
        tabState.SkipBrainAutoIndexingOnLoad = info.SkipAutoIndexOnLoad;
        // The active-tab check is evaluated lazily against this manager's ActiveTabId, so it stays
        // correct as activation changes later.
        tabState.SetIsActiveTabFunc(() => ActiveTabId == info.TabId);

        // Set thought name if provided
        if (info.ThoughtName != null)
        {
            tabState.ThoughtName = info.ThoughtName;
        }

        // Create the tab
        var tab = new ElectronBrainTab
        {
            Id = info.TabId,
            UserId = info.UserId,
            BrainId = info.BrainId,
            BrainIconSrc = info.BrainIconSrc,
            BrainName = info.BrainName,
            IsRemoteBrain = info.IsRemoteBrain,
            CustomRoute = info.CustomRoute,
            TabState = tabState
        };

        // The tab is added before activation because ActivateTabAsync and the change notification
        // expect it to already be in the list.
        _tabs.Add(tab);

        //Perform the common final steps
        if (activateTab)
            await ActivateTabAsync(tab);
        else
            NotifyTabsChanged();

        // Persistence is skipped during startup so restoring saved tabs does not overwrite the
        // state being loaded.
        if (_dekuStateManager.IsAppFullyInitializedAndReady && !DoNotPersistApplicationStateOnNextTabCreation)
            _persistentApplicationState.Persist();

        // The suppression flag always resets after one creation, whether or not persistence ran,
        // so it affects exactly one tab.
        DoNotPersistApplicationStateOnNextTabCreation = false;

        return tab;
    }

    /// <summary>
    /// Transfer a tab from another window (copies tab settings).
    /// </summary>
    public async Task CreateTabFromTransferAsync(IBrainTab sourceTab)
    {
        IBrainTab? newTab;

        var brain = await _brainProvider.TryGetBrainAsync(sourceTab.UserId, sourceTab.BrainId);
        if (brain != null)
        {
            // Brain is available locally - create normally, copy transferable state after
            newTab = await CreateTabAsync(brain, sourceTab.TabState.ActiveThoughtId, activateTab: false,
                skipAutoIndexOnLoad: false, tabBrainSettingsOverrides: sourceTab.TabState.TabBrainSettingsOverrides);
        }
        else if (sourceTab.BrainId != Guid.Empty)
        {
            // Brain not available locally - create tab directly with route
            var remoteRoute = BrainTabHelper.GetRouteForTab(sourceTab);
            newTab = await CreateTabAsync(brain: null, sourceTab.BrainId, sourceTab.TabState.ActiveThoughtId,
                activateTab: false, skipAutoIndexOnLoad: false, customRoute: remoteRoute);
        }
        else
        {
            // No brain - fall back to brains tab
            newTab = await CreateBrainsTabAsync(activateTab: false);
        }

        // Copy focused/selected thought and other transferable state (expanded thoughts, lists, etc.)
        newTab!.TabState.CopyTransferableStateFrom(sourceTab.TabState);

        // Tabs are created inactive and activated only after the state copy, so the slot is
        // assigned using the copied focused thought.
        await ActivateTabAsync(newTab);
        OnTabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Transfer a tab to this window using the given slot (cross-window drag, two-phase protocol).
    /// The slot holds the source tab's WebView (navigated via NavigateToTabAsync before received).
    /// This must:
    /// 1. Add the source tab to this window's tab list (preserving all state)
    /// 2. Set the slot's tab ID to the new tab so subsequent Retarget calls use correct routing
    /// 3. Make the slot active
    /// 4. Fire OnTabActivated so the ElectronBrowserArea shows the slot
    /// </summary>
    public async Task TransferTabFromAsync(IBrainTab sourceTab, ElectronGlobalWebViewSlot slot)
    {
        // In the two-phase protocol, sourceTab is an ElectronBrainTab (the actual tab object from source window)
        // and slot is the pool slot that TransferSlot has re-parented to this window.
        var electronTab = sourceTab as ElectronBrainTab
            ?? throw new ArgumentException("Source tab must be ElectronBrainTab", nameof(sourceTab));

        logger.Info(LogMessage.Create($"TransferTabFromAsync: Accepting tab {electronTab.Id} into window {WindowId}"));

        // Wire up IsActiveTabFunc - captures this window's tab manager reference
        // so the tab checks against this window's active tab, not the source window's
        electronTab.TabState.SetIsActiveTabFunc(() => ActiveTabId == electronTab.Id);

        // Add the source tab directly to this window's tab list (preserving all state)
        _tabs.Add(electronTab);

        // Make it the current tab
        _currentTab = electronTab;
        ActiveTabId = electronTab.Id;

        // Update the slot so it belongs to this tab
        slot.CurrentTabId = electronTab.Id;
        slot.LastUsedAt = DateTime.UtcNow;

        // Show the slot and notify the UI
        if (WebViewPoolManager != null)
            await WebViewPoolManager.GlobalPoolManager.ShowSlotAsync(slot);

        OnTabActivated?.Invoke(this, electronTab.Id);
        NotifyTabsChanged();
        _persistentApplicationState.Persist();
    }

    /// <summary>
    /// Remove a tab from this window without destroying its state (used for tab transfer).
    /// Differs from RemoveTabAsync: does NOT call CleanupClosedTabAsync (which would dispose
    /// the BrainViewContainer), and does NOT persist application state.
    /// </summary>
    public async Task RemoveTabForTransferAsync(Guid tabId)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab == null)
        {
            logger.Warn(LogMessage.Create($"RemoveTabForTransferAsync: Tab {tabId} not found"));
            return;
        }

        logger.Info(LogMessage.Create($"RemoveTabForTransferAsync: Removing tab {tabId} from window {WindowId}"));

        // The index is captured before removal so the neighbour can be chosen from the position
        // the tab occupied.
        var removedTabIndex = _tabs.IndexOf(tab);
        var removingActiveTab = _currentTab?.Id == tabId;

        _tabs.Remove(tab);

        if (removingActiveTab)
        {
            _currentTab = null;
            await ActivateNextTabAsync(removedTabIndex);
        }

        NotifyTabsChanged();
    }

    /// <summary>
    /// After a tab has been removed for transfer/detach, ensure at least one tab remains for the "logged out" state.
    /// Resets the first tab (index 0) to show the login page.
    /// </summary>
    public void ResetRemainingTabForLogout()
    {
        // Only the first tab is relabelled. Its brain id is cleared so it no longer refers to the
        // previous account's brain.
        if (_tabs.Count > 0 && _tabs[0] is ElectronBrainTab electronTab)
        {
            electronTab.BrainName = _localizer["Commands.Account.Login"];
            electronTab.BrainId = Guid.Empty;
            electronTab.BrainIconSrc = TheBrainLogoIcon.GetAddress(hasStrike: false, forElectron: true);
        }
    }

    /// <summary>
    /// Activate a specific tab and navigate to it.
    /// Uses WebViewPool for fast navigation.
    /// </summary>
    public async Task ActivateTabAsync(IBrainTab brainTab)
    {
        if (brainTab is not ElectronBrainTab tab)
            return;

        // Current tab and active id are set before the null pool check, so the tab counts as
        // active even when no web view can be shown.
        _currentTab = tab;
        ActiveTabId = tab.Id;

        //Navigate the tab to its route
        if (WebViewPoolManager == null)
        {
            logger.Warn(LogMessage.Create($"ActivateTabAsync: WebViewPoolManager is null"));
            return;
        }
        
        // The route includes the focused thought, so a reassigned slot reopens at the same place.
        var route = GetRouteForTab(tab);
        var slot = await WebViewPoolManager.GetOrAssignSlotAsync(tab, route);
        if (slot != null)
        {
            //Inactive all other slots so that the current tab's slot is the only visible one
            await WebViewPoolManager.ActivateSlotAsync(tab.Id);
        }
        else
        {
            logger.Error(LogMessage.Create($"ActivateTabAsync: GetOrAssignSlotAsync returned null for tab {tab.Id}"));
        }

        OnTabActivated?.Invoke(this, tab.Id);
        NotifyTabsChanged();
    }

    /// <summary>
    /// Generate Electron-native route format: /brain/{brainId}/{thoughtId}
    /// or /remote/{brainId}/{thoughtId} for remote brains.
    /// Delegates to BrainTabHelper with tab instance state.
    /// </summary>
    private static string GetRouteForTab(ElectronBrainTab tab)
    {
        var focused = tab.TabState.FocusedId;
        return BrainTabHelper.GetRouteForTab(tab.BrainId, tab.TabState.ActiveThoughtId, tab.UserId,
            tab.IsRemoteBrain, tab.IsBrainBox, tab.CustomRoute, focusedId: focused);
    }

    /// <summary>
    /// Activate the next tab after a tab is removed.
    /// </summary>
    private async Task ActivateNextTabAsync(int removedTabIndex)
    {
        if (_tabs.Count == 0)
        {
            // ActiveTabId records the previous id as the last tab id, so clearing it still
            // preserves that history.
            ActiveTabId = Guid.Empty;
            return;
        }

        // Find the next tab to activate: previous tab or first tab at the removed position
        ElectronBrainTab? nextTab = null;
        // The tab to the left is preferred. When index 0 was removed, the new first tab takes its
        // place; for example, removing index 0 of [A,B,C] activates B.
        if (removedTabIndex > 0)
            nextTab = _tabs[removedTabIndex - 1] as ElectronBrainTab;
        else if (_tabs.Count > 0)
            nextTab = _tabs[Math.Min(removedTabIndex, _tabs.Count - 1)] as ElectronBrainTab;

        if (nextTab != null)
            await ActivateTabAsync(nextTab);
    }

    /// <summary>
    /// Remove a tab from this window.
    /// </summary>
    public async Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == brainTabId);
        if (tab == null) return;

        // Closing the only brains list tab with activation requested closes the whole window
        // instead of recreating the same empty brains tab.
        if (tab.IsBrainsListPageTab && _tabs.Count == 1 && activateNewTabOnRemoval)
        {
            CloseCurrentWindow();
            return;
        }

        var removedTabIndex = _tabs.IndexOf(tab);
        var removingActiveTab = _currentTab?.Id == brainTabId;

        _tabs.Remove(tab);

        if (removingActiveTab)
        {
            _currentTab = null;

            if (activateNewTabOnRemoval && _tabs.Count > 0)
            {
                // Activate the next tab
                await ActivateNextTabAsync(removedTabIndex);
            }
            else
            {
                // The list is empty here, so a fresh brains tab is created only when activation
                // was requested. Otherwise the window stays with no active tab, as when the
                // current tab is replaced during navigation.
                if (_tabs.Count == 0)
                {
                    // readd a brains list page
                    ActiveTabId = Guid.Empty;
                    if (activateNewTabOnRemoval)
                        await CreateBrainsTabAsync(activateTab: true);
                }
                else
                ActiveTabId = Guid.Empty;

            }
        }

        NotifyTabsChanged();

        // Fire and forget - don't block UI on cleanup
        _ = CleanupClosedTabAsync(brainTabId);

        // Persist the updated tab state
        if (_dekuStateManager.IsAppFullyInitializedAndReady)
            _persistentApplicationState.Persist();   
    }

    /// <summary>
    /// Clean up resources when a tab is closed.
    /// </summary>
    private async Task CleanupClosedTabAsync(Guid brainTabId)
    {
        // Save notes before removing the tab
        await _brainPageLocator.SaveTabNotesAsync(brainTabId);

        // Destroy the slot from the pool
        if (WebViewPoolManager != null)
        {
            await WebViewPoolManager.DestroySlotAsync(brainTabId);
        }

        // Clean up per-tab BrowserView instances (mobile apps, embedded browser content)
        // Must happen AFTER destroying the tab's slot.
        await _browserViewManager.DestroyViewsForParentTabAsync(brainTabId);
    }

    /// <summary>
    /// Reorder a tab from one position to another.
    /// </summary>
    public void ReorderTab(int fromIndex, int toIndex)
    {
        // Out-of-range indices are ignored silently. toIndex refers to a position after the
        // removal; for example, moving index 0 to 2 in [A,B,C] gives [B,C,A].
        if (fromIndex < 0 || fromIndex >= _tabs.Count ||
            toIndex < 0 || toIndex >= _tabs.Count)
            return;

        var tab = _tabs[fromIndex];
        _tabs.RemoveAt(fromIndex);
        _tabs.Insert(toIndex, tab);
        NotifyTabsChanged();
    }

    /// <summary>
    /// Close the current Electron window.
    /// </summary>
    public void CloseCurrentWindow()
    {
        // A non-positive WindowId means no window is attached, so there is nothing to close.
        if (WindowId <= 0) return;

        var window = ElectronWindowManager.ValidBrowserWindows
            .FirstOrDefault(w => w.Id == WindowId);

        window?.Close();
    }

    /// <summary>
    /// Get the current window's bounds.
    /// </summary>
    public async Task<(int Width, int Height)> GetCurrentWindowBoundsAsync()
    {
        // Without a window, or if reading bounds fails, a default size of 1200 by 800 is returned.
        if (WindowId <= 0) return (1200, 800);

        var window = ElectronWindowManager.ValidBrowserWindows
            .FirstOrDefault(w => w.Id == WindowId);

        if (window == null) return (1200, 800);

        try
        {
            var bounds = await window.GetBoundsAsync();
            return (bounds.Width, bounds.Height);
        }
        catch
        {
            return (1200, 800);
        }
    }

    /// <summary>
    /// Get the current window's full bounds including position.
    /// </summary>
    public async Task<(int X, int Y, int Width, int Height)> GetCurrentWindowFullBoundsAsync()
    {
        // Defaults place the window at 100,100 with a size of 1200 by 800 whenever the real bounds
        // are unavailable.
        if (WindowId <= 0) return (100, 100, 1200, 800);

        var window = ElectronWindowManager.ValidBrowserWindows
            .FirstOrDefault(w => w.Id == WindowId);

        if (window == null) return (100, 100, 1200, 800);

        try
        {
            var bounds = await window.GetBoundsAsync();
            return (bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
        catch
        {
            return (100, 100, 1200, 800);
        }
    }

    private async Task UpdatedBrainsListHandlerAsync(object? sender, UpdatedBrainsListEventArgs e)
    {
        // Handle both old Deleted and new Deleting flags for compatibility, and the new BrainChangeType enum
        if (e.IsDeleted || e.IsDeleting || e.ChangeType == BrainChangeType.Removed || e.ChangeType == BrainChangeType.Unshared)
        {
            // Iterates over a copy because RemoveTabAsync changes _tabs during the loop.
            foreach (var tab in _tabs.ToList())
            {
                if (e.BrainId == tab.BrainId)
                {
                    // Only deletion closes tabs. Removed or unshared brains keep their tab with a
                    // refreshed name and icon when the brain can still be loaded.
                    if (e.IsDeleted || e.IsDeleting)
                    {
                        await RemoveTabAsync(tab.Id, activateNewTabOnRemoval: true);
                    }
                    else
                    {
                        var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, e.BrainId);
                        if (brain != null)
                        {
                            tab.BrainName = brain.Name;
                            tab.BrainIconSrc = _brainIconManager.GetBrainThumbnailPath(e.BrainId, e.UserId);
                            NotifyTabsChanged();
                        }
                        else
                        {
                            logger.Warn(LogMessage.Create($"Brain with ID {e.BrainId} not found."));
                        }
                    }
                }
            }
        }
    }

    private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        // The handler moves from the old user's subscription to the new one so brain list updates
        // follow the signed-in account.
        _eventBus.UnsubscribeFromUpdatedBrainsList(e.OldUserId, UpdatedBrainsListHandlerAsync);

        if (e.NewUserId != Guid.Empty)
        {
            _eventBus.SubscribeToUpdatedBrainsList(e.NewUserId, UpdatedBrainsListHandlerAsync);
        }

        // Tabs are closed only when switching between two real accounts, not on sign-in or
        // sign-out.
        if (e.OldUserId != Guid.Empty && e.NewUserId != Guid.Empty)
        {
            // Close all tabs when switching accounts
            foreach (var tab in _tabs.ToList())
            {
                await RemoveTabAsync(tab.Id, activateNewTabOnRemoval: false);
            }

            // Clear runs after each tab is removed individually, so tab cleanup and note saving
            // have already been triggered before the list is emptied.
            _tabs.Clear();
            NotifyTabsChanged();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _brainTabEventBus.UpdateBrainTabsRequested -= OnUpdateBrainTabsRequested;
        // Unsubscribes using the constructor-time user id. After an account change the
        // subscription is registered under the new user id.
        _eventBus.UnsubscribeFromUpdatedBrainsList(_clientInfo.UserId, UpdatedBrainsListHandlerAsync);
        _eventBus.UnsubscribeFromAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }
}
