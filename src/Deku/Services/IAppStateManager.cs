namespace Deku.Services;

/// <summary>App-wide state shared by the containers.</summary>
public interface IAppStateManager
{
    /// <summary>Called with the container and its id when a container becomes the active one.</summary>
    Action<object, Guid>? ContainerActivated { get; set; }
}
