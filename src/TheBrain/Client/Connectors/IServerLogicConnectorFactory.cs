using TheBrain.Core.Response;

namespace TheBrain.Client.Connectors
{
    /// <summary>Makes connectors to the account server.</summary>
    public interface IServerLogicConnectorFactory
    {
    }

    /// <summary>A connection to the account server for one user.</summary>
    public interface IServerLogicConnector
    {
        Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId);
    }
}
