using Deku.Services.WebViewPool;
using TheBrain.Client;

namespace Dekutron.Services;

/// <summary>
/// One BrowserView of the global pool: which window's pool owns it, which tab it shows, and the
/// state a freshly loaded page picks up from it.
/// </summary>
public class ElectronGlobalWebViewSlot : IGlobalWebViewSlot
{
    public int GlobalSlotId { get; set; }

    /// <summary>Id of the native view, -1 until it is created.</summary>
    public int BrowserViewId { get; set; } = -1;

    public ElectronWebViewPoolManager? OwningPoolManager { get; set; }

    public Guid? CurrentTabId { get; set; }

    public DateTime LastUsedAt { get; set; }

    public bool IsActive { get; set; }

    public bool IsInitialized { get; set; }

    public bool WasEverUsed { get; set; }

    public bool IsHidden { get; set; }

    public string? CurrentRoute { get; set; }

    /// <summary>Tab state the next page loaded in this slot takes over (then clears).</summary>
    public TabState? PendingTabState { get; set; }

    public string? PendingRoute { get; set; }

    /// <summary>Set by the circuit hosted in this slot to follow the slot into another window.</summary>
    public Action<int>? OnWindowIdChanged { get; set; }

    public void NotifyWindowIdChanged(int newWindowId) => OnWindowIdChanged?.Invoke(newWindowId);
}
