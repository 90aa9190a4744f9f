using TheBrain.Core;
using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>Brings the stored files of a user's attachments onto this device.</summary>
public class LightSyncedBrainAttachmentHelper
{
    private readonly CoreConfiguration _configuration;
    private readonly Guid _userId;
    private readonly IProgress<double>? _progress;

    private LightSyncedBrainAttachmentHelper(CoreConfiguration configuration, Guid userId, IProgress<double>? progress)
    {
        _configuration = configuration;
        _userId = userId;
        _progress = progress;
    }

    /// <summary>
    /// Starts whatever the attachment needs to be read here and tells whether its file is now on
    /// this device. Brains are only stored locally, so that is whether the file is in the brain's
    /// folder, and there is never a transfer to wait for.
    /// </summary>
    public Task<bool> BeginTakeActionOnAttachmentAsync(Attachment attachment, IProgress<double>? progress, bool waitForCompletion)
    {
        var path = Path.Combine(BrainFile.GetFolder(_configuration, _userId, attachment.BrainId), Path.GetFileName(attachment.Location));
        var ready = attachment.Type != AttachmentType.Url && File.Exists(path);
        if (ready)
            (progress ?? _progress)?.Report(100);
        return Task.FromResult(ready);
    }

    public class Factory
    {
        private readonly CoreConfiguration _configuration;

        public Factory(CoreConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<LightSyncedBrainAttachmentHelper> CreateAsync(Guid userId, IProgress<double>? progress) =>
            Task.FromResult(new LightSyncedBrainAttachmentHelper(_configuration, userId, progress));
    }
}
