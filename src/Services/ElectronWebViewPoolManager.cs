using System.Diagnostics;
using Deku.Services;
using Deku.Services.WebViewPool;
using TheBrain.Client;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

/// <summary>
/// Per-window view of the shared slot pool. Slots live in the global pool manager; this class only
/// filters them by window id and decides assignment, reuse and eviction for this window's tabs.
/// </summary>
public class ElectronWebViewPoolManager : IWebViewPoolManager
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.ElectronWebViewPoolManager");
    private readonly ElectronGlobalWebViewPoolManager _globalPoolManager;
    private readonly ElectronBrowserViewManager _browserViewManager;
    private readonly int _id;
    public int Id => _id;

    public ElectronGlobalWebViewPoolManager GlobalPoolManager => _globalPoolManager;
    public ElectronWebViewPoolManager(ElectronGlobalWebViewPoolManager globalPoolManager, int windowId,
        ElectronBrowserViewManager browserViewManager)
    {
        _globalPoolManager = globalPoolManager;
        _id = windowId;
        _browserViewManager = browserViewManager;
    }

    /// <summary>
    /// Creates and shows the first slot for the window. With no initial tab the slot stays
    /// unassigned and is not marked as used, so the next tab can take it without a circuit
    /// recreate.
    /// </summary>
    public async Task InitializeAsync(string startPath, IBrainTab? initialTab = null)
    {
        logger.Info(LogMessage.Create($"Initializing ElectronWebViewPoolManager with startPath: {startPath}"));

        // Create the initial BrowserView.
        // If a tab is provided, initialize the slot with its tab state.
        var slot = await this.CreateSlotAsync(startPath, initialTab?.TabState);
        slot.CurrentTabId = initialTab?.Id;
        if (initialTab != null) slot.WasEverUsed = true;


        // Make it visible
        await _globalPoolManager.ShowSlotAsync(slot);

        logger.Info(LogMessage.Create($"Created initial BrowserView slot {slot.GlobalSlotId} for tab {initialTab?.Id}"));
    }

    /// <summary>
    /// Proactively creates a warm-up BrowserView slot in the background so that the next
    /// new-tab / new-split operation doesn't have to wait for BrowserView creation + load.
    /// No-ops when the window is already at its slot capacity or when an unused slot with no
    /// tab assignment already exists (warm up is redundant).
    /// </summary>
    public void WarmUpNextSlotIfNeeded()
    {
        // A snapshot list; the creation below registers its slot before it first waits, so a later
        // call or slot assignment sees the warm slot and does not pass the checks for another one.
        var slots = GetSlotsForWindow();

        // At or above max capacity — no point creating yet another BrowserView.
        if (slots.Count >= _globalPoolManager.GetMaxSlotsPerWindow()) return;

        // Already has at least one unused slot (warm-up or just-closed tab) — no need to warm up.
        if (slots.Any(s => !s.CurrentTabId.HasValue)) return;

        logger.Debug(LogMessage.Create("Warming up next BrowserView slot"));

        // Fire-and-forget: the caller never waits for creation, and failures are only logged. The
        // warm slot is created on /loading and hidden so it is not shown over the active tab.
        _ = ((Func<Task>)(async () =>
        {
            try
            {
                var warmSlot = await CreateSlotAsync("/loading");
                await _globalPoolManager.HideSlotAsync(warmSlot);
                logger.Debug(LogMessage.Create($"Warm slot {warmSlot.GlobalSlotId} ready"));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to warm up BrowserView slot: {ex.Message}"));
            }
        }))();
    }
    /// <summary>
    /// Gets or assigns a BrowserView slot for the given brain tab.
    /// </summary>
    /// <param name="brainTab">The brain tab to assign a slot to.</param>
    /// <param name="initialRoute">The route to navigate to once the circuit is ready. Pass this when
    /// assigning a slot to a tab that hasn't navigated yet, so the slot can navigate directly
    /// instead of going through /loading.</param>
    /// <returns>The assigned BrowserView slot.</returns>
    public async Task<ElectronGlobalWebViewSlot> GetOrAssignSlotAsync(IBrainTab brainTab, string initialRoute)
    {
        // Order of lookup: the tab's existing slot, then any unassigned slot, then a newly created
        // slot while under the per-window cap, then an evicted LRU slot. Returns null only when
        // eviction finds nothing.
        try
        {
            var slots = GetSlotsForWindow();
            // Check if this tab already has a slot
            var existingSlot = slots.FirstOrDefault(s => s.CurrentTabId == brainTab.Id);
            if (existingSlot != null)
            {
                existingSlot.LastUsedAt = DateTime.UtcNow;

                // If the slot is on /loading and has no pre-existing pending navigation,
                // Store the route so the router can navigate when the circuit connects.
                if (existingSlot.CurrentRoute == "/loading" && string.IsNullOrEmpty(existingSlot.PendingRoute))
                {
                    existingSlot.PendingRoute = initialRoute;
                    existingSlot.PendingTabState = brainTab.TabState;
                }

                return existingSlot;
            }

            // Look for a free (unassigned) slot
            var skipSetPendingRoute = false;
            // An unassigned slot may be a warm-up slot or one freed by eviction; WasEverUsed below
            // tells the two apart.
            var freeSlot = slots.FirstOrDefault(s => s.CurrentTabId == null);

            if (freeSlot == null)
            {
                // Try to create a new slot if under the per-window cap
                if (slots.Count < _globalPoolManager.GetMaxSlotsPerWindow())
                {
                    freeSlot = await CreateSlotAsync("/loading", brainTab.TabState, initialRoute);
                    // The new slot already got the route and tab state at creation, so the
                    // pending-route step below must not run again for it.
                    skipSetPendingRoute = true;
                }
            }

            if (freeSlot == null)
            {
                // No free slot and at capacity - evict LRU
                freeSlot = EvictLRUSlot();
                if (freeSlot == null)
                {
                    logger.Error(LogMessage.Create($"Failed to evict a slot for tab {brainTab.Id}"));
                    // The declared return type is non-nullable, but callers through the interface
                    // receive this null as "no slot".
                    return null;
                }
            }

            // Assign the slot to this tab
            freeSlot.CurrentTabId = brainTab.Id;
            freeSlot.LastUsedAt = DateTime.UtcNow;

            // If this slot previously had a different tab, recreate the circuit
            if (freeSlot.WasEverUsed)
            {
                // A slot that served another tab still holds that tab's circuit, so it is rebuilt
                // with the new route and tab state rather than given a pending route.
                await _globalPoolManager.RecreateCircuitAsync(freeSlot, initialRoute, brainTab.TabState);
            }
            else if (!skipSetPendingRoute)
            {
                // Brand new slot being assigned for the first time: the circuit won't connect
                // until the BrowserView finishes loading /loading.
                // Store the route now so it is navigated immediately when the circuit connects.
                freeSlot.PendingRoute = initialRoute;
                freeSlot.PendingTabState = brainTab.TabState;
            }

            // Set after the branches so the checks above see the value from before this
            // assignment.
            freeSlot.WasEverUsed = true;

            return freeSlot;
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Error in GetOrAssignSlotAsync: {e.Message}"));
            throw;
        }
    }

    /// <inheritdoc />
    async Task<IGlobalWebViewSlot?> IWebViewPoolManager.GetOrAssignSlotAsync(IBrainTab brainTab, string initialRoute)
    {
        return await this.GetOrAssignSlotAsync(brainTab, initialRoute);
    }
    /// <summary>
    /// Recreates circuits for all slots in this window (called when Brain changes).
    /// Navigates each slot back to the route that matches its current tab's state,
    /// rather than destroying and recreating the slot entirely.
    /// </summary>
    public async Task RecreateAllCircuitsAsync(IReadOnlyList<IBrainTab> tabs)
    {
        var slots = GetSlotsForWindow();

        foreach (var slot in slots)
        {
            if (!slot.CurrentTabId.HasValue) continue;

            // Slots whose tab is not in the given list are left untouched rather than freed.
            var tab = tabs.FirstOrDefault(t => t.Id == slot.CurrentTabId.Value);
            if (tab == null) continue;

            var routeToUse = GetCurrentRouteForTab(tab, slot.CurrentRoute);

            logger.Info(
                LogMessage.Create($"Recreating circuit for slot {slot.GlobalSlotId} (tab {tab.Id}, route={routeToUse})"));

            // Navigate back to the tab's current route instead of destroying the slot.
            await _globalPoolManager.RecreateCircuitAsync(slot, routeToUse, tab.TabState);
        }
    }

    /// <summary>
    /// Determines the current route for a tab based on its state.
    /// Falls back to the slot's current route or /brains if unknown.
    /// </summary>
    private static string GetCurrentRouteForTab(IBrainTab tab, string? slotRoute)
    {
        // If the tab is a Brains list page, keep it on that page after any context change.
        if (tab.IsBrainsListPageTab)
            return "/brains";

        // If the tab has brain context, construct the appropriate route
        if (tab.BrainId != Guid.Empty)
        {
            // Only the active thought carries over; the decision, attachment and annotation ids
            // are reset to default.
            return Utils.GetBrainRoute(
                brainId: tab.BrainId,
                thoughtId: tab.TabState.ActiveThoughtId,
                decisionId: default,
                attachmentId: default,
                annotationId: default,
                userId: tab.UserId,
                isRemote: tab.IsRemoteBrain,
                isBb: tab.IsBrainBox);
        }

        // Tab with no brain context keeps the slot's route, or falls back to the Brains list.
        return slotRoute ?? "/brains";
    }

    /// <summary>
    /// Makes a slot active (shows it), others for the tab are hidden.
    /// </summary>
    public async Task ActivateSlotAsync(Guid tabId)
    {
        // Every slot of the window is visited: the matching slot is shown and any other slot that
        // is not already hidden is hidden, together with the child views of its tab.
        var slots = GetSlotsForWindow();
        foreach (var slot in slots)
        {
            var isCurrentlyActive = slot.CurrentTabId == tabId;
            slot.IsActive = isCurrentlyActive;
            if (isCurrentlyActive)
            {
                slot.LastUsedAt = DateTime.UtcNow;
                await _globalPoolManager.ShowSlotAsync(slot);
                _browserViewManager.ShowViewsForParentTab(tabId);
            }
            else if (!slot.IsHidden)
            {
                await _globalPoolManager.HideSlotAsync(slot);
                if (slot.CurrentTabId != null)
                    _browserViewManager.HideViewsForParentTab(slot.CurrentTabId.Value);
            }
        }
    }

    /// <summary>
    /// Destroys all slots associated with a specific tab
    /// </summary>
    public async Task DestroySlotAsync(Guid tabId)
    {
        // Goes straight to the global pool by tab id, not limited to this window's slots.
        await _globalPoolManager.DestroySlotForTabAsync(tabId);
        logger.Info(LogMessage.Create($"Destroyed slot for tab {tabId}"));
    }

    /// <summary>
    /// Gets the slot assigned to a specific tab in this window
    /// </summary>
    public ElectronGlobalWebViewSlot? GetSlotForTab(Guid tabId)
    {
        return _globalPoolManager.GetSlotForTab(tabId);
    }

    /// <inheritdoc />
    IGlobalWebViewSlot? IWebViewPoolManager.GetSlotForTab(Guid tabId)
    {
        return this.GetSlotForTab(tabId);
    }

    /// <summary>
    /// Gets a slot by its global slot ID (used for pointer tracking)
    /// </summary>
    public ElectronGlobalWebViewSlot? GetSlotById(int slotId)
    {
        return _globalPoolManager.GetSlotById(slotId);
    }

    /// <inheritdoc />
    IGlobalWebViewSlot? IWebViewPoolManager.GetSlotById(int slotId)
    {
        return this.GetSlotById(slotId);
    }


    public List<ElectronGlobalWebViewSlot> GetSlotsForWindow()
    {
        return _globalPoolManager.GetSlotsForWindow(this.Id);
    }

    IReadOnlyList<IGlobalWebViewSlot> IWebViewPoolManager.GetSlotsForWindow() =>
        GetSlotsForWindow().Cast<IGlobalWebViewSlot>().ToList().AsReadOnly();

    public int GetAvailableSlotCount()
    {
        var slots = GetSlotsForWindow();
        // Counts only assigned slots, so unassigned warm-up slots count as available. Example: cap
        // 4, 3 slots of which 1 is unassigned gives 4 - 2 = 2.
        return _globalPoolManager.GetMaxSlotsPerWindow() - slots.Count(s => s.CurrentTabId != null);
    }

    /// <summary>
    /// Gets the currently active slot in this window
    /// </summary>
    public ElectronGlobalWebViewSlot? GetActiveSlot()
    {
        var slots = GetSlotsForWindow();
        // Falls back to the first slot when none is flagged active; null only when the window has
        // no slots.
        return slots.FirstOrDefault(s => s.IsActive) ?? slots.FirstOrDefault();
    }

    /// <inheritdoc />
    IGlobalWebViewSlot? IWebViewPoolManager.GetActiveSlot()
    {
        return this.GetActiveSlot();
    }

    private async Task<ElectronGlobalWebViewSlot> CreateSlotAsync(string startPath, TabState? tabState = null, string? pendingRoute = null)
    {
        return await _globalPoolManager.CreateSlotAsync(this, startPath, tabState, pendingRoute);
    }

    /// <summary>
    /// Frees the least recently used slot without destroying its BrowserView; WasEverUsed stays
    /// true, so the next assignment recreates its circuit.
    /// </summary>
    private ElectronGlobalWebViewSlot? EvictLRUSlot()
    {
        // Delegate to GlobalPoolManager which has window-independent slot tracking
        var slot = _globalPoolManager.FindLRUSlotForEviction(this);
        if (slot == null)
        {
            logger.Error(LogMessage.Create("Cannot evict any slot (all are either free or active)"));
            return null;
        }

        // Don't destroy the BrowserView - just mark it as free for reuse
        // This makes slot reuse much faster since we don't need to recreate the BrowserView
        slot.CurrentTabId = null;
        slot.IsActive = false;

        return slot;
    }
    public void Dispose()
    {
        // Not awaited: Dispose returns before the slots are destroyed, and errors are only logged
        // from the continuation.
        _globalPoolManager.DestroyAllSlotsForWindowAsync(this).ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                logger.Error(LogMessage.Create($"Error disposing ElectronWebViewPoolManager: {t.Exception.Message}"));
            }
        });
    }
}
