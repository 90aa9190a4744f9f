using TheBrain.Client.Connectors;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>Brain access and brain files of the signed-in client.</summary>
public interface IClientLogic
{
    Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool promptForPassword);

    Task<IServerLogicConnector> GetServerLogicConnectorAsync(Guid userId);

    Task<string?> GetBrainThumbnailPathAsync(ExtendedBrainInfo brainInfo);
}

public class ClientLogic : IClientLogic
{
    public const string ThumbnailFileName = "thumbnail.png";

    private readonly CoreConfiguration _configuration;
    private readonly IServerLogicConnectorFactory _serverLogicConnectorFactory;

    public ClientLogic(CoreConfiguration configuration, IServerLogicConnectorFactory serverLogicConnectorFactory)
    {
        _configuration = configuration;
        _serverLogicConnectorFactory = serverLogicConnectorFactory;
    }

    /// <summary>Whether <paramref name="directory"/> holds user folders (folders named by a user id).</summary>
    public static bool ContainsUserBrainFolders(string directory) =>
        Directory.Exists(directory) &&
        Directory.EnumerateDirectories(directory).Any(d => Guid.TryParse(Path.GetFileName(d), out _));

    /// <summary>
    /// A brain stored for the user on this device is theirs to read and change; any other gives no
    /// access. Local brains have no password, so <paramref name="promptForPassword"/> changes nothing.
    /// </summary>
    public Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool promptForPassword)
    {
        var exists = File.Exists(Path.Combine(BrainFile.GetFolder(_configuration, userId, brainId), BrainFile.FileName));
        return Task.FromResult(new AccessContext { UserId = userId, AccessType = exists ? AccessType.Write : AccessType.None });
    }

    public Task<IServerLogicConnector> GetServerLogicConnectorAsync(Guid userId) =>
        Task.FromResult(_serverLogicConnectorFactory.Create(userId));

    public Task<string?> GetBrainThumbnailPathAsync(ExtendedBrainInfo brainInfo)
    {
        var path = Path.Combine(brainInfo.FolderPath, ThumbnailFileName);
        return Task.FromResult(File.Exists(path) ? path : null);
    }
}
