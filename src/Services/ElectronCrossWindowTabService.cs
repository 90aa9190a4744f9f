/*
 * Drives tab drag-and-drop between windows. While the user drags, DragTabOverAsync hit-tests the
 * screen point and keeps the tab bar of at most one other window highlighted. On drop,
 * DropTabAsync clears that highlight and then either moves the tab into the window under the point
 * or, when the point hits no window, pops the tab out into a new window. The only state shared
 * between calls is the highlighted window id: DragTabOverAsync sets it and RemoveHighlightAsync
 * clears it, so a drop must follow the drags or a highlight is left behind.
 */
using Deku.Services;
using TheBrain.Sys.Logging;
using VulcanShared;

namespace Dekutron.Services;

/// <summary>
/// Per-circuit service for moving tabs between windows. A move keeps the tab object (its id and TabState) and
/// re-parents its BrowserView to the target window (ElectronGlobalWebViewPoolManager.TransferSlotToWindowAsync);
/// a pop-out opens a new window whose first tab takes the tab's route and state.
/// </summary>
public class ElectronCrossWindowTabService : ICrossWindowTabService
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(ElectronCrossWindowTabService).FullName!);

    private readonly ElectronWindowManager _windowManager;
    private readonly ElectronGlobalWebViewPoolManager _globalPoolManager;
    /// <summary>
    /// Id of the window whose tab bar is highlighted, or null. Repeated drag events over the same
    /// window use it to skip re-highlighting.
    /// </summary>
    private int? _highlightedWindowId;

    public ElectronCrossWindowTabService(ElectronWindowManager windowManager, ElectronGlobalWebViewPoolManager globalPoolManager)
    {
        _windowManager = windowManager;
        _globalPoolManager = globalPoolManager;
    }

    public async Task<int?> DragTabOverAsync(int sourceWindowId, double screenX, double screenY)
    {
        var targetWindowId = await GetOtherWindowAtAsync(sourceWindowId, screenX, screenY);
        // Highlights change only when the target changes. For example, dragging from window 1 over
        // window 2 and then over the desktop highlights window 2 once and then removes that
        // highlight, leaving none.
        if (targetWindowId != _highlightedWindowId)
        {
            await RemoveHighlightAsync();
            if (targetWindowId is int id)
            {
                await ElectronWindowManager.HighlightTabBarAsync(id);
                _highlightedWindowId = id;
            }
        }
        return targetWindowId;
    }

    public async Task DropTabAsync(Guid tabId, int sourceWindowId, double screenX, double screenY)
    {
        await RemoveHighlightAsync();
        var hit = await ElectronWindowManager.GetWindowAtCoordinatesAsync(screenX, screenY);
        // A failed or missing hit test abandons the drop. Only a successful test that hits no
        // window pops the tab out.
        if (hit?.Success != true)
        {
            return;
        }
        if (hit.WindowId is int targetWindowId)
        {
            // Dropped back on its own window: nothing moves.
            if (targetWindowId != sourceWindowId)
            {
                await MoveTabToWindowAsync(tabId, sourceWindowId, targetWindowId);
            }
            return;
        }
        await PopOutTabAsync(tabId, sourceWindowId, screenX, screenY);
    }

    public async Task<bool> MoveTabToWindowAsync(Guid tabId, int sourceWindowId, int targetWindowId)
    {
        var source = _windowManager.GetWindowTabManager(sourceWindowId);
        var target = _windowManager.GetWindowTabManager(targetWindowId);
        // Refuses unknown windows, a move onto the same window, and a tab that is missing or is
        // not an ElectronBrainTab. In each of these cases it returns false before anything
        // changes.
        if (source == null || target == null || sourceWindowId == targetWindowId
            || source.Tabs.FirstOrDefault(t => t.Id == tabId) is not ElectronBrainTab tab)
        {
            logger.Warn(LogMessage.Create($"Cannot move tab {tabId} from window {sourceWindowId} to window {targetWindowId}"));
            return false;
        }

        // The tab's pooled view slot is fetched first. A null slot sends the move down the copy
        // path below.
        var slot = _globalPoolManager.GetSlotForTab(tabId);
        await source.RemoveTabForTransferAsync(tabId);
        if (slot != null && await _globalPoolManager.TransferSlotToWindowAsync(slot, targetWindowId))
        {
            await target.TransferTabFromAsync(tab, slot);
            // Shows the moved view and hides the one the target window showed before.
            await target.ActivateTabAsync(tab);
        }
        else
        {
            // Without a view to move, the target gets a copy of the tab and a view of its own.
            await target.CreateTabFromTransferAsync(tab);
            // A slot whose transfer failed is destroyed rather than left behind for a tab that now
            // lives in the target window.
            if (slot != null)
            {
                await _globalPoolManager.DestroySlotForTabAsync(tabId);
            }
        }

        logger.Info(LogMessage.Create($"Moved tab {tabId} from window {sourceWindowId} to window {targetWindowId}"));
        // The source window closes once its last tab has moved out.
        if (source.Tabs.Count == 0)
        {
            source.CloseCurrentWindow();
        }
        return true;
    }

    public async Task<int> PopOutTabAsync(Guid tabId, int sourceWindowId, double screenX, double screenY)
    {
        var source = _windowManager.GetWindowTabManager(sourceWindowId);
        var tab = source?.Tabs.FirstOrDefault(t => t.Id == tabId);
        if (source == null || tab == null)
        {
            logger.Warn(LogMessage.Create($"Cannot pop out tab {tabId} of window {sourceWindowId}"));
            return -1;
        }

        // The new window takes the source window's size and opens at the drop point.
        var (width, height) = await source.GetCurrentWindowBoundsAsync();
        var windowId = await _windowManager.CreateNewWindowInternalAsync(screenX, screenY, width, height,
            BrainTabHelper.GetRouteForTab(tab), tab.TabState);
        // The tab leaves the source only when a window was created. A zero or negative id leaves
        // the tab where it was.
        if (windowId > 0)
        {
            await source.RemoveTabAsync(tabId);
        }
        return windowId;
    }

    private static async Task<int?> GetOtherWindowAtAsync(int sourceWindowId, double screenX, double screenY)
    {
        var hit = await ElectronWindowManager.GetWindowAtCoordinatesAsync(screenX, screenY);
        // A hit on the source window itself counts as no target, so dragging within the same
        // window never highlights it.
        return hit?.Success == true && hit.WindowId is int id && id != sourceWindowId ? id : null;
    }

    private async Task RemoveHighlightAsync()
    {
        if (_highlightedWindowId is int id)
        {
            // The field is cleared before the awaited removal, so it reads null while the removal
            // is still in progress.
            _highlightedWindowId = null;
            await ElectronWindowManager.RemoveTabBarHighlightAsync(id);
        }
    }
}
