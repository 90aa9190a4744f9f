using TheBrain.Client;
using TheBrain.Core.Model;

namespace Deku.Services;

/// <summary>The tabs of one window.</summary>
public interface IWindowTabManager
{
    IReadOnlyList<IBrainTab> Tabs { get; }
    event EventHandler? OnTabsChanged;
    IBrainTab? GetActiveTab();
    IBrainTab? FindTabWithBrain(Guid brainId);
    Task NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab, bool showWaitCursor, bool skipAutoIndexOnLoad = false);
    Task<IBrainTab?> CreateBrainsTabAsync(bool showWaitCursor);
    Task<IBrainTab?> CreateTabAsync(ExtendedBrainInfo? brain, Guid activeThoughtId, bool activateTab,
        bool restoring = false, List<BrainSetting>? tabBrainSettingsOverrides = null);
    Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true);
    void ReorderTab(int fromIndex, int toIndex);
}

/// <summary>A tab of a window: the brain (or page) it shows and its navigation state.</summary>
public interface IBrainTab
{
    Guid Id { get; set; }
    Guid UserId { get; set; }
    Guid BrainId { get; set; }
    bool IsRemoteBrain { get; set; }
    bool IsBrainBox { get; }
    bool IsBrainsListPageTab { get; }
    string CustomRoute { get; set; }
    string BrainIconSrc { get; set; }
    string BrainName { get; set; }
    TabState TabState { get; }
}

/// <summary>Gives a circuit the tab manager of its window.</summary>
public interface IWindowTabManagerAccessor
{
    IWindowTabManager WindowTabManager { get; }
    void SetWindowTabManager(IWindowTabManager windowTabManager);
}

/// <summary>
/// Moves a tab between windows: dragged out of its window's tab bar, it goes into the window under the pointer
/// (whose tab bar is highlighted while the tab is over it) or, over no window, pops out into a new one.
/// </summary>
public interface ICrossWindowTabService
{
    /// <summary>While a tab is dragged: highlights the tab bar of the other window under the point; returns its id.</summary>
    Task<int?> DragTabOverAsync(int sourceWindowId, double screenX, double screenY);

    /// <summary>The tab is dropped at the point: moved into the window there, or popped out when there is none.</summary>
    Task DropTabAsync(Guid tabId, int sourceWindowId, double screenX, double screenY);

    /// <summary>Moves the tab, with its state and its view, into the target window and activates it there.</summary>
    Task<bool> MoveTabToWindowAsync(Guid tabId, int sourceWindowId, int targetWindowId);

    /// <summary>Opens a new window at the point with the tab's route and state, and closes the tab here; returns the window id.</summary>
    Task<int> PopOutTabAsync(Guid tabId, int sourceWindowId, double screenX, double screenY);
}
