namespace Deku.Services.WebViewPool;

/// <summary>One window's view of the shared pool: which slot each of its tabs uses.</summary>
public interface IWebViewPoolManager : IDisposable
{
    /// <summary>The id of the window this manager serves.</summary>
    int Id { get; }

    Task InitializeAsync(string startPath, IBrainTab? initialTab = null);

    void WarmUpNextSlotIfNeeded();

    Task<IGlobalWebViewSlot?> GetOrAssignSlotAsync(IBrainTab brainTab, string initialRoute);

    Task RecreateAllCircuitsAsync(IReadOnlyList<IBrainTab> tabs);

    Task ActivateSlotAsync(Guid tabId);

    Task DestroySlotAsync(Guid tabId);

    IGlobalWebViewSlot? GetSlotForTab(Guid tabId);

    IGlobalWebViewSlot? GetSlotById(int slotId);

    IReadOnlyList<IGlobalWebViewSlot> GetSlotsForWindow();

    int GetAvailableSlotCount();

    IGlobalWebViewSlot? GetActiveSlot();
}
