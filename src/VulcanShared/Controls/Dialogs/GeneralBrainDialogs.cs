using System.IO.Compression;
using TheBrain.Client;
using TheBrain.Core;

namespace VulcanShared.Controls.Dialogs;

/// <summary>The dialogs a brain page or the brains list offers for whole brains, such as importing brain files.</summary>
public class GeneralBrainDialogs
{
    private readonly CoreConfiguration _configuration;
    private readonly Func<Guid> _getUserId;
    private readonly Func<Guid, Task> _onImportedAsync;

    /// <param name="onImportedAsync">Called with the id of each brain imported.</param>
    public GeneralBrainDialogs(CoreConfiguration configuration, Func<Guid> getUserId, Func<Guid, Task> onImportedAsync)
    {
        _configuration = configuration;
        _getUserId = getUserId;
        _onImportedAsync = onImportedAsync;
    }

    /// <summary>
    /// Imports brain archive files (.brz) the user opened with the app: a .brz is a zip of a brain folder
    /// (brain.json and the attachment files beside it), unpacked as a brain of the user. A brain the user
    /// already has is left as it is.
    /// </summary>
    public async Task BrzFileUploadedAsync(string[] filePaths)
    {
        var userId = _getUserId();
        foreach (var filePath in filePaths)
        {
            // Unpacked beside the user's brains, so the folder can be moved into place.
            var temp = Path.Combine(BrainFile.GetUserFolder(_configuration, userId), "import-" + Guid.NewGuid());
            try
            {
                ZipFile.ExtractToDirectory(filePath, temp);
                var brain = BrainFile.Load(temp) ?? throw new InvalidDataException($"{filePath} holds no {BrainFile.FileName}.");
                var folder = BrainFile.GetFolder(_configuration, userId, brain.Id);
                if (Directory.Exists(folder))
                    continue;
                Directory.Move(temp, folder);
                await _onImportedAsync(brain.Id);
            }
            finally
            {
                if (Directory.Exists(temp))
                    Directory.Delete(temp, true);
            }
        }
    }
}
