using TheBrain.Client.Sync;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>Runs a sync of the user's brains in the background when a window loses focus.</summary>
public class BackgroundSyncExecutor
{
    private readonly ClientSyncOrchestrator _orchestrator;
    private readonly VulcanClientInfo _clientInfo;

    public BackgroundSyncExecutor(ClientSyncOrchestrator orchestrator, VulcanClientInfo clientInfo)
    {
        _orchestrator = orchestrator;
        _clientInfo = clientInfo;
    }

    public Task PerformSyncInBackgroundAsync() => _orchestrator.SyncAllAsync(_clientInfo.UserId);
}
