using TheBrain.Client;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services.Services;

/// <summary>Adds files and folders the desktop sends ("Send to BrainBox") to the signed-in user's BrainBox.</summary>
public class BrainBoxFileImporter
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Services.BrainBoxFileImporter");
    private readonly MetaBrainManager _metaBrainManager;
    private readonly VulcanClientInfo _clientInfo;

    public BrainBoxFileImporter(MetaBrainManager metaBrainManager, VulcanClientInfo clientInfo)
    {
        _metaBrainManager = metaBrainManager;
        _clientInfo = clientInfo;
    }

    public async Task AddFilesToBrainBoxAsync(string[] paths)
    {
        foreach (var path in paths)
        {
            var result = await _metaBrainManager.AttachFileOrFolderToInboxAsync(_clientInfo.UserId, path);
            if (!result.IsSuccess())
                logger.Warn(LogMessage.Create($"Could not add {path} to BrainBox"));
        }
    }
}
