using TheBrain.Client;
using TheBrain.Core.Model;

namespace Deku.Services.Platform;

/// <summary>Saves the open windows and their tabs and restores them on the next start.</summary>
public interface IPersistentApplicationState
{
    bool IsRestoring { get; }
    void RegisterWindowTabManager(int windowId, IWindowTabManager windowTabManager);
    void UnregisterWindowTabManager(int windowId);
    void CleanupClosedWindow(int windowId);
    IReadOnlyCollection<int> GetRegisteredWindowIds();
    int GetWindowIdForTab(Guid tabId);
    IWindowTabManager? GetWindowTabManager(int windowId);
    IReadOnlyList<IBrainTab> GetAllTabs();
    [Obsolete("Use RegisterWindowTabManager(int windowId, IWindowTabManager) instead")]
    void SetWindowTabManager(IWindowTabManager windowTabManager);
    void Persist();
    void SetExiting();
    bool IsWindowPendingTabRestore(IPlatformWindow window);
    void RemoveWindowPendingTabRestore(IPlatformWindow window);
    void RemoveWindowPendingTabRestore(int windowId);
    void MarkWindowFullyInitialized(int windowId);
    Task UpdateCachedBoundsAsync(int windowId);
    void SetupWindowForRestore(int windowId, int stateIndex);
    void SetupRestorationCompletionSource(int windowId);
    TaskCompletionSource<string?>? GetRestorationCompletionSource(int windowId);
    Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs);
    void ClearAllPendingRestoreState();
    Task RestoreTabsAsync(IPlatformWindow window);
    event Action<IPlatformWindow?>? WindowTabsRestored;
    void NotifyWindowTabsRestored(IPlatformWindow window);
}

/// <summary>One saved window: bounds, state and its tabs (stored as JSON).</summary>
public class PersistentWindowState
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsMaximized { get; set; }
    public bool IsAlwaysOnTop { get; set; }
    public bool IsActive { get; set; }
    public List<PersistentTabState> TabStates { get; set; } = new();
    public int SelectedTabIndex { get; set; }
}

/// <summary>One saved tab: which brain and thought it showed, with its setting overrides.</summary>
public class PersistentTabState
{
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public Guid ActiveThoughtId { get; set; }
    public bool IsBrainsListPageTab { get; set; }
    public bool IsInboxTab { get; set; }
    public List<BrainSetting>? BrainSettingsOverrides { get; set; }

    /// <summary>Takes the savable part of a live tab state.</summary>
    public void CopyFromTabState(TabState tabState)
    {
        ActiveThoughtId = tabState.ActiveThoughtId;
        BrainSettingsOverrides = tabState.TabBrainSettingsOverrides?.ToList();
    }

    /// <summary>Puts the saved part back into a live tab state.</summary>
    public void ApplyToTabState(TabState tabState)
    {
        tabState.ActiveThoughtId = ActiveThoughtId;
        tabState.TabBrainSettingsOverrides = BrainSettingsOverrides?.ToList();
    }
}
