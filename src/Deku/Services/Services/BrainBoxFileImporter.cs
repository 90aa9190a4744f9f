using Deku.Services.Platform;
using TheBrain.Sys.Logging;

namespace Deku.Services.Services;

/// <summary>
/// Adds files and folders the desktop sends ("Send to BrainBox") to the signed-in user's BrainBox. They arrive as
/// an activation request does: they wait in <see cref="INativeHandlersBase.PendingInspectableActivationRequest"/>
/// and the current container attaches them and announces the result; with no container yet, the next one to
/// render or take focus does.
/// </summary>
public class BrainBoxFileImporter
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Services.BrainBoxFileImporter");
    private readonly INativeHandlersBase _nativeHandlers;
    private readonly IDekuContainerLocator _containerLocator;

    public BrainBoxFileImporter(INativeHandlersBase nativeHandlers, IDekuContainerLocator containerLocator)
    {
        _nativeHandlers = nativeHandlers;
        _containerLocator = containerLocator;
    }

    public Task AddFilesToBrainBoxAsync(string[] paths)
    {
        // Files sent again before a container took the earlier ones are added to them.
        _nativeHandlers.PendingInspectableActivationRequest = [.. _nativeHandlers.PendingInspectableActivationRequest ?? [], .. paths];
        if (_containerLocator.Current is { } container)
            container.HandlePendingLaunchAndActivationRequests();
        else
            logger.Info(LogMessage.Create($"{paths.Length} BrainBox file(s) wait for a container"));
        return Task.CompletedTask;
    }
}
