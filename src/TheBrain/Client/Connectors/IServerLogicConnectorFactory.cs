using Microsoft.Extensions.Configuration;
using SyncServer;
using TheBrain.Core;
using TheBrain.Core.Response;

namespace TheBrain.Client.Connectors
{
    /// <summary>Makes connectors to the account server.</summary>
    public interface IServerLogicConnectorFactory
    {
        IServerLogicConnector Create(Guid userId);
    }

    /// <summary>A connection to the account server for one user.</summary>
    public interface IServerLogicConnector
    {
        Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId);

        /// <summary>The brains the server keeps for the user.</summary>
        Task<IReadOnlyList<ServerBrain>> GetBrainsAsync();

        /// <summary>When the server's copy of the brain last changed, or null when the server has none.</summary>
        Task<DateTime?> GetBrainLastChangedAsync(Guid brainId);

        /// <summary>Copies the server's brain into the folder; false when the server has no such brain.</summary>
        Task<bool> DownloadBrainAsync(Guid brainId, string folder);

        /// <summary>Makes the brain in the folder the server's copy.</summary>
        Task UploadBrainAsync(Guid brainId, string folder);
    }

    /// <summary>
    /// Connects to the sync server, which cannot be had here: the stand-in in stubs/SyncServer keeps the server-side
    /// brains in the folder named by SyncServer:BrainsFolder.
    /// </summary>
    public class ServerLogicConnectorFactory : IServerLogicConnectorFactory
    {
        private readonly ServerBrainStore _store;

        public ServerLogicConnectorFactory(IConfiguration configuration, CoreConfiguration coreConfiguration)
        {
            _store = new ServerBrainStore(configuration["SyncServer:BrainsFolder"]
                ?? Path.Combine(coreConfiguration.ApplicationDataDirectory, "SyncServer"));
        }

        public IServerLogicConnector Create(Guid userId) => new ServerLogicConnector(_store, userId);

        private sealed class ServerLogicConnector(ServerBrainStore store, Guid userId) : IServerLogicConnector
        {
            public Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId)
            {
                var path = store.GetThumbnailPath(userId, brainId);
                return Task.FromResult(new BlobReadResponse { Stream = path == null ? null : File.OpenRead(path), FilePath = path });
            }

            public Task<IReadOnlyList<ServerBrain>> GetBrainsAsync() => Task.FromResult(store.ListBrains(userId));

            public Task<DateTime?> GetBrainLastChangedAsync(Guid brainId) => Task.FromResult(store.GetLastChangedUtc(userId, brainId));

            public Task<bool> DownloadBrainAsync(Guid brainId, string folder) => Task.FromResult(store.Download(userId, brainId, folder));

            public Task UploadBrainAsync(Guid brainId, string folder)
            {
                store.Upload(userId, brainId, folder);
                return Task.CompletedTask;
            }
        }
    }
}
