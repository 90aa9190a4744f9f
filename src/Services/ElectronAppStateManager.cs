using Deku.Services;

namespace Dekutron.Services;

/// <summary>Application-wide state shared by all windows: who is told when a container becomes active.</summary>
public class ElectronAppStateManager : IAppStateManager
{
    /// <summary>Invoked with the container and its id when a container is activated.</summary>
    public Action<object, Guid>? ContainerActivated { get; set; }
}
