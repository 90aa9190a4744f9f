namespace Deku.Services;

/// <summary>Knows the container that was active last.</summary>
public interface IDekuContainerLocator
{
    IDekuContainer? Current { get; }
    bool IsAvailable { get; }
    void SetCurrent(IDekuContainer container);
    void Remove(IDekuContainer container);
}
