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

/// <summary>Moves tabs between windows; callers only resolve it.</summary>
public interface ICrossWindowTabService
{
}
