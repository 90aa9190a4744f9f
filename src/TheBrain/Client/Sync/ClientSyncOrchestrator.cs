using TheBrain.Core;

namespace TheBrain.Client.Sync
{
    /// <summary>
    /// Runs brain synchronisation with the server through <see cref="IClientLogic.GetServerLogicConnectorAsync"/>:
    /// fetches a brain kept only on the server, and keeps a synced (Cloud) brain's two copies alike, the copy
    /// changed last winning.
    /// </summary>
    public class ClientSyncOrchestrator
    {
        private readonly IClientLogic _clientLogic;
        private readonly CoreConfiguration _configuration;
        private readonly SemaphoreSlim _gate = new(1, 1);

        public ClientSyncOrchestrator(IClientLogic clientLogic, CoreConfiguration configuration)
        {
            _clientLogic = clientLogic;
            _configuration = configuration;
        }

        /// <summary>Fetches the server's brain into the user's brain folder, where it is kept as synced; false when the server has none.</summary>
        public async Task<bool> DownloadBrainAsync(Guid userId, Guid brainId)
        {
            await _gate.WaitAsync();
            try
            {
                var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
                var folder = BrainFile.GetFolder(_configuration, userId, brainId);
                if (!await connector.DownloadBrainAsync(brainId, folder))
                    return false;
                MarkSynced(folder);
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Syncs each of the user's synced brains on this device: the newer copy replaces the older.</summary>
        public async Task SyncAllAsync(Guid userId)
        {
            var userFolder = BrainFile.GetUserFolder(_configuration, userId);
            if (!Directory.Exists(userFolder))
                return;

            await _gate.WaitAsync();
            try
            {
                var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
                foreach (var folder in Directory.EnumerateDirectories(userFolder))
                {
                    if (!Guid.TryParse(Path.GetFileName(folder), out var brainId) || BrainFile.Load(folder) is not { Status: BrainStatus.Cloud })
                        continue;

                    var localChanged = File.GetLastWriteTimeUtc(Path.Combine(folder, BrainFile.FileName));
                    var serverChanged = await connector.GetBrainLastChangedAsync(brainId);
                    if (serverChanged == null || localChanged > serverChanged)
                    {
                        await connector.UploadBrainAsync(brainId, folder);
                    }
                    else if (serverChanged > localChanged && await connector.DownloadBrainAsync(brainId, folder))
                    {
                        MarkSynced(folder);
                    }
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>A brain fetched from the server is kept on this device and synced from now on.</summary>
        private static void MarkSynced(string folder)
        {
            var brain = BrainFile.Load(folder);
            if (brain != null && brain.Status != BrainStatus.Cloud)
            {
                brain.Status = BrainStatus.Cloud;
                brain.Save(folder);
            }
        }
    }

    /// <summary>Keeps the recent synchronisations for notifications; registered, not yet called.</summary>
    public class SyncNotificationTracker
    {
    }
}
