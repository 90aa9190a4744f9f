using System.Collections.Concurrent;
using Dekutron.WebEmbed;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

/// <summary>
/// Keeps the embedded web views (web-embed controls) of each tab, keyed by the tab that hosts them,
/// so that they are shown, hidden and destroyed with their tab, and all hidden while the system
/// sleeps.
/// </summary>
public class ElectronBrowserViewManager
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronBrowserViewManager");

    private readonly ConcurrentDictionary<Guid, List<ElectronWebEmbedControl>> _viewsByTab = new();
    private readonly ConcurrentDictionary<Guid, bool> _hiddenTabs = new();
    private volatile bool _suspended;

    /// <summary>Adds a view to its tab; it starts hidden when its tab is hidden or the system sleeps.</summary>
    public void Register(Guid parentTabId, ElectronWebEmbedControl view)
    {
        var views = _viewsByTab.GetOrAdd(parentTabId, _ => new List<ElectronWebEmbedControl>());
        lock (views)
        {
            views.Add(view);
        }
        view.SetHiddenByHost(_suspended || _hiddenTabs.ContainsKey(parentTabId));
    }

    public void Unregister(Guid parentTabId, ElectronWebEmbedControl view)
    {
        if (_viewsByTab.TryGetValue(parentTabId, out var views))
        {
            lock (views)
            {
                views.Remove(view);
            }
        }
    }

    public void ShowViewsForParentTab(Guid parentTabId)
    {
        _hiddenTabs.TryRemove(parentTabId, out _);
        if (!_suspended)
        {
            SetHidden(parentTabId, false);
        }
    }

    public void HideViewsForParentTab(Guid parentTabId)
    {
        _hiddenTabs[parentTabId] = true;
        SetHidden(parentTabId, true);
    }

    /// <summary>Destroys the views of a closed tab.</summary>
    public Task DestroyViewsForParentTabAsync(Guid parentTabId)
    {
        _hiddenTabs.TryRemove(parentTabId, out _);
        if (_viewsByTab.TryRemove(parentTabId, out var views))
        {
            ElectronWebEmbedControl[] copy;
            lock (views)
            {
                copy = views.ToArray();
            }
            logger.Info(LogMessage.Create($"Destroying {copy.Length} embedded view(s) of tab {parentTabId}"));
            foreach (var view in copy)
            {
                view.Destroy();
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Hides every view while the system sleeps.</summary>
    public void Suspend()
    {
        _suspended = true;
        foreach (var tabId in _viewsByTab.Keys)
        {
            SetHidden(tabId, true);
        }
    }

    /// <summary>Shows again the views whose tab is not hidden.</summary>
    public void Resume()
    {
        _suspended = false;
        foreach (var tabId in _viewsByTab.Keys)
        {
            SetHidden(tabId, _hiddenTabs.ContainsKey(tabId));
        }
    }

    private void SetHidden(Guid parentTabId, bool hidden)
    {
        if (!_viewsByTab.TryGetValue(parentTabId, out var views))
        {
            return;
        }
        ElectronWebEmbedControl[] copy;
        lock (views)
        {
            copy = views.ToArray();
        }
        foreach (var view in copy)
        {
            view.SetHiddenByHost(hidden);
        }
    }
}
