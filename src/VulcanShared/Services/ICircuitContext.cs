namespace VulcanShared.Services;

/// <summary>What a circuit knows about where it runs: the Electron window that hosts it.</summary>
public interface ICircuitContext
{
    int WindowId { get; }
}
