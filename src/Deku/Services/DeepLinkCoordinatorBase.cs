using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>Routes deep links to the window and tab that should show them.</summary>
public interface IDeepLinkCoordinator
{
    Task HandleDeepLinkAsync(string url);
    /// <summary>Marks the window's container as ready and hands it the link that waited for it, if any.</summary>
    string? RegisterContainerAndGetPendingDeepLink(int windowId);
    void UnregisterContainer(int windowId);
}

/// <summary>
/// Platform-independent part of deep-link routing: choosing the target window and tab, and keeping links that
/// arrive before a window's container is ready (per window, or globally when no window exists).
/// </summary>
public abstract class DeepLinkCoordinatorBase : IDeepLinkCoordinator
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DeepLinkCoordinatorBase");
    private readonly object _lock = new();
    private readonly HashSet<object> _readyWindows = new();
    private readonly Dictionary<object, string> _pendingByWindow = new();
    private string? _globalPending;

    protected IDeepLinkService DeepLinkService { get; }

    protected DeepLinkCoordinatorBase(IDeepLinkService deepLinkService)
    {
        DeepLinkService = deepLinkService;
    }

    /// <summary>Where a link goes: the window, the tab showing its brain, and whether that tab must be activated.</summary>
    protected readonly record struct DeepLinkTarget(object WindowIdentifier, Guid? TargetTabId, bool NeedsTabActivation);

    protected abstract bool IsValidWindowIdentifier(object windowIdentifier);
    protected abstract IEnumerable<(object WindowIdentifier, IWindowTabManager Manager)> GetAllWindowTabManagers();
    protected abstract Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true);
    protected abstract Task FocusWindowAsync(object windowIdentifier);
    protected abstract Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId);

    /// <summary>Sends the link to the window showing its brain, else to the focused one; keeps it while none is ready.</summary>
    public virtual async Task HandleDeepLinkAsync(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        var brainId = ParseBrainIdFromUri(new Uri(url));
        var target = brainId == Guid.Empty ? null : FindBestTarget(brainId);
        var windowId = target?.WindowIdentifier ?? await GetFocusedWindowIdAsync();
        if (windowId == null || !IsValidWindowIdentifier(windowId))
        {
            StoreAsGlobalPending(url);
            return;
        }
        if (!IsWindowReady(windowId))
        {
            StorePendingDeepLink(windowId, url);
            return;
        }
        await FocusWindowAsync(windowId);
        await DeliverDeepLinkAsync(windowId, url, target?.TargetTabId);
    }

    protected Guid ParseBrainIdFromUri(Uri uri) => Deku.Services.DeepLinkService.Parse(uri).BrainId;

    /// <summary>A window whose active tab shows the brain wins; otherwise the first tab showing it, to be activated.</summary>
    protected DeepLinkTarget? FindBestTarget(Guid brainId)
    {
        DeepLinkTarget? fallback = null;
        foreach (var (windowId, manager) in GetAllWindowTabManagers())
        {
            if (!IsValidWindowIdentifier(windowId)) continue;
            var active = manager.GetActiveTab();
            if (active != null && active.BrainId == brainId)
                return new DeepLinkTarget(windowId, active.Id, false);
            var tab = manager.Tabs.FirstOrDefault(t => t.BrainId == brainId);
            if (tab != null && fallback == null)
                fallback = new DeepLinkTarget(windowId, tab.Id, true);
        }
        return fallback;
    }

    protected bool IsWindowReady(object windowIdentifier)
    {
        lock (_lock) return _readyWindows.Contains(windowIdentifier);
    }

    protected void StorePendingDeepLink(object windowIdentifier, string url)
    {
        logger.Info(LogMessage.Create($"Deep link kept until window {windowIdentifier} is ready"));
        lock (_lock) _pendingByWindow[windowIdentifier] = url;
    }

    protected void StoreAsGlobalPending(string url)
    {
        lock (_lock) _globalPending = url;
    }

    public virtual string? RegisterContainerAndGetPendingDeepLink(int windowId)
    {
        lock (_lock)
        {
            _readyWindows.Add(windowId);
            if (_pendingByWindow.Remove(windowId, out var url)) return url;
            url = _globalPending;
            _globalPending = null;
            return url;
        }
    }

    public virtual void UnregisterContainer(int windowId)
    {
        lock (_lock) _readyWindows.Remove(windowId);
    }
}
