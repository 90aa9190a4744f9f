using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// Per-circuit (scoped) record of which native window a Blazor circuit belongs to and what kind of
/// view hosts it. Initialized once from the page URL; a later window change (slot transfer,
/// recovered id) is announced through WindowIdChanged.
/// </summary>
public class ElectronCircuitContext : ICircuitContext
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronCircuitContext");

    public bool IsInitialized { get; private set; }

    public int WindowId { get; private set; }

    public ElectronCircuitType CircuitType { get; private set; }

    /// <summary>Raised with the new id when the window id changes; not raised when it stays the same.</summary>
    public event EventHandler<int>? WindowIdChanged;

    public void Initialize(bool isPoolView, int windowId) =>
        Initialize(isPoolView ? ElectronCircuitType.PoolView : ElectronCircuitType.MainWindow, windowId);

    /// <summary>Only the first call counts; a circuit that is already initialized keeps its context.</summary>
    public void Initialize(ElectronCircuitType circuitType, int windowId)
    {
        if (IsInitialized)
        {
            return;
        }
        CircuitType = circuitType;
        WindowId = windowId;
        IsInitialized = true;
        logger.Info(LogMessage.Create($"Circuit context initialized: {circuitType}, window {windowId}"));
    }

    /// <summary>Sets type and window id again, as for a circuit that recovered its real window id.</summary>
    public void Reinitialize(ElectronCircuitType circuitType, int windowId)
    {
        CircuitType = circuitType;
        IsInitialized = true;
        UpdateWindowId(windowId);
    }

    public void UpdateWindowId(int windowId)
    {
        if (WindowId == windowId)
        {
            return;
        }
        logger.Info(LogMessage.Create($"Circuit window id {WindowId} -> {windowId}"));
        WindowId = windowId;
        WindowIdChanged?.Invoke(this, windowId);
    }
}
