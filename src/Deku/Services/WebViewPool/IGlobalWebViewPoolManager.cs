namespace Deku.Services.WebViewPool;

/// <summary>
/// The pool of content views shared by all windows. Members that take the platform's concrete slot
/// or per-window manager types stay on the implementation.
/// </summary>
public interface IGlobalWebViewPoolManager
{
    /// <summary>Raised before a slot's tab is evicted to free the slot for another tab.</summary>
    event EventHandler<WebViewSlotEvictionEventArgs>? SlotEvicting;

    int GetTotalSlotCount();

    int GetAvailableSlotCount();

    int GetMaxSlotsPerWindow();

    IReadOnlyList<IGlobalWebViewSlot> GetSlotsForWindow(int poolManagerId);

    IGlobalWebViewSlot? GetSlotForTab(Guid tabId);

    IGlobalWebViewSlot? GetSlotById(int slotId);

    IGlobalWebViewSlot? FindLRUSlotForEviction(IWebViewPoolManager requestingPoolManager);

    Task DestroySlotForTabAsync(Guid tabId);

    Task DestroyAllSlotsForWindowAsync(IWebViewPoolManager windowPoolManager);
}

/// <summary>One pooled content view.</summary>
public interface IGlobalWebViewSlot
{
}

public class WebViewSlotEvictionEventArgs : EventArgs
{
    public WebViewSlotEvictionEventArgs(Guid tabId, int globalSlotId)
    {
        TabId = tabId;
        GlobalSlotId = globalSlotId;
    }

    /// <summary>The tab losing its slot.</summary>
    public Guid TabId { get; }

    public int GlobalSlotId { get; }
}
