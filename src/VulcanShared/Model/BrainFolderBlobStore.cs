using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Data;
using TheBrain.Core.Model;
using TheBrain.Core.Response;

namespace VulcanShared.Model;

/// <summary>
/// Reads attachment files from their brain's folder (see <see cref="BrainFile"/>), where they lie under the file name
/// of their location. Address attachments, missing files and brains the reader has no access to give an empty
/// response (not found).
/// </summary>
public class BrainFolderBlobStore : ICoreBlobStore
{
    private readonly CoreConfiguration _configuration;

    public BrainFolderBlobStore(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment)
    {
        if (accessContext.AccessType == AccessType.None || attachment.Type == AttachmentType.Url)
            return Task.FromResult(new BlobReadResponse());

        var folder = BrainFile.GetFolder(_configuration, accessContext.UserId, attachment.BrainId);
        var path = Path.Combine(folder, Path.GetFileName(attachment.Location));
        if (!File.Exists(path))
            return Task.FromResult(new BlobReadResponse());

        // The file stays readable, replaceable and deletable while it is served.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Task.FromResult(new BlobReadResponse { FilePath = path, Stream = stream });
    }
}
