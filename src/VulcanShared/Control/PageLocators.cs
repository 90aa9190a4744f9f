using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Control;

/// <summary>
/// Finds the live page of a kind by the tab that shows it. Pages register themselves under their tab id;
/// the shell marks the tab being shown as current. Singleton: pages of every circuit register here.
/// </summary>
public abstract class PageLocator<TPage> where TPage : class
{
    private readonly Dictionary<Guid, TPage> _pages = new();
    private readonly List<Action<TPage>> _pendingActions = new();
    private Guid _currentTabId;

    protected object Lock { get; } = new();

    /// <summary>The page of the current tab, if one of this kind is registered for it.</summary>
    public TPage? Current
    {
        get
        {
            lock (Lock)
                return _pages.GetValueOrDefault(_currentTabId);
        }
    }

    protected IReadOnlyCollection<TPage> RegisteredPages
    {
        get
        {
            lock (Lock)
                return _pages.Values.ToList();
        }
    }

    protected TPage? GetPage(Guid tabId)
    {
        lock (Lock)
            return _pages.GetValueOrDefault(tabId);
    }

    public void SetCurrentByTabId(Guid tabId)
    {
        lock (Lock)
            _currentTabId = tabId;
    }

    /// <summary>Registers the page of a tab and runs the actions that waited for a page of this kind.</summary>
    public void Register(Guid tabId, TPage page)
    {
        List<Action<TPage>> actions;
        lock (Lock)
        {
            _pages[tabId] = page;
            actions = new List<Action<TPage>>(_pendingActions);
            _pendingActions.Clear();
        }
        foreach (var action in actions)
            action(page);
    }

    public void Unregister(Guid tabId, TPage page)
    {
        lock (Lock)
        {
            if (_pages.TryGetValue(tabId, out var registered) && ReferenceEquals(registered, page))
                _pages.Remove(tabId);
        }
    }

    /// <summary>Runs the action on the current page now, or on the next page that registers.</summary>
    public void PerformActionAfterInitialization(Action<TPage> action)
    {
        var page = Current;
        if (page != null)
        {
            action(page);
            return;
        }
        lock (Lock)
            _pendingActions.Add(action);
    }
}

public class BrainPageLocator : PageLocator<BrainPage>
{
    public Task SaveAllNotesAsync() => Task.WhenAll(RegisteredPages.Select(p => p.SaveNotesAsync()));

    public Task SaveTabNotesAsync(Guid tabId) => GetPage(tabId)?.SaveNotesAsync() ?? Task.CompletedTask;

    /// <summary>Whether the brain is shown in the current tab.</summary>
    public bool IsBrainActiveTab(Guid brainId) => Current?.BrainId == brainId;
}

public class BrainsListPageLocator : PageLocator<BrainsListPage>
{
}

public class PageContainerLocator : PageLocator<PageContainer>
{
}
