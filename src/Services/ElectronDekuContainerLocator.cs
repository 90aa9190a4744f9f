using Deku.Services;
using Dekutron.Pages;

namespace Dekutron.Services;

/// <summary>
/// Desktop-specific DekutronContainer tracking. Maintains a list of all DekutronContainer
/// instances and tracks which one is currently active. There is one DekutronContainer
/// per Electron window.
/// </summary>
public class ElectronDekuContainerLocator : IDekuContainerLocator
{
    private DekutronContainer? _current;
    private IDekuContainer? _overrideContainer;
    private readonly List<DekutronContainer> _allContainers = new();

    public DekutronContainer? Current => _current;

    /// <summary>
    /// A desktop container takes priority; the override is used only when none is current.
    /// </summary>
    IDekuContainer? IDekuContainerLocator.Current => _current ?? _overrideContainer;

    public bool IsAvailable => _current != null;

    /// <summary>
    /// Gets all known DekutronContainer instances (one per Electron window).
    /// </summary>
    public IReadOnlyList<DekutronContainer> AllContainers => _allContainers;

    public void SetCurrent(DekutronContainer container)
    {
        // Switching the current container keeps the old one in the list.
        _current = container;

        // Ensure it's in the list
        if (!_allContainers.Contains(container))
        {
            _allContainers.Add(container);
        }
    }

    /// <summary>
    /// Containers of other types are held separately and never enter the list.
    /// </summary>
    void IDekuContainerLocator.SetCurrent(IDekuContainer container)
    {
        if (container is DekutronContainer dekuContainer)
        {
            SetCurrent(dekuContainer);
        }
        else
        {
            _overrideContainer = container;
        }
    }

    public void Remove(DekutronContainer container)
    {
        _allContainers.Remove(container);
        // Removing a non-current container leaves the current one unchanged, and Current can
        // become null.
        if (ReferenceEquals(_current, container))
        {
            _current = null;
        }
    }

    void IDekuContainerLocator.Remove(IDekuContainer container)
    {
        if (container is DekutronContainer dekuContainer)
        {
            Remove(dekuContainer);
        }
        else if (ReferenceEquals(_overrideContainer, container))
        {
            // A non-desktop container that is not the stored override is ignored.
            _overrideContainer = null;
        }
    }
}
