using Deku.Services.Platform;

namespace Dekutron.Services;

/// <summary>
/// The circuit's UI dispatcher: the container captures the renderer's synchronization context on
/// its first render.
/// </summary>
public class ElectronMainThreadDispatcher : IMainThreadDispatcher
{
    public SynchronizationContext? Context { get; private set; }

    /// <summary>Records the current synchronization context; the first capture is kept.</summary>
    public void CaptureContext() => Context ??= SynchronizationContext.Current;
}
