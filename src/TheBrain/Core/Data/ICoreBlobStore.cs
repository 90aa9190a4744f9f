using TheBrain.Core.Model;
using TheBrain.Core.Response;

namespace TheBrain.Core.Data
{
    /// <summary>Reads the stored files of brain attachments.</summary>
    public interface ICoreBlobStore
    {
        Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment);
    }
}
