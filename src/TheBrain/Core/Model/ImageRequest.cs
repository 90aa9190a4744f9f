namespace TheBrain.Core.Model
{
    public enum ImageRequestType
    {
        Empty,
        GraphNodeIcon,
        ThoughtNodeIcon,
        NoteImage,
        NoteIconImage,
        WallpaperImage,
        ThoughtIconResourcePath,
        AttachmentId,
        BrainRepositoryImage,
        BrainLocalMetadataImage,
    }

    /// <summary>
    /// Where an image comes from: a resource path, or an attachment of <see cref="SourceId"/> in
    /// <see cref="BrainId"/> (found by <see cref="Path"/>, its location). The default value is empty.
    /// </summary>
    public struct ImageRequest
    {
        public ImageRequestType RequestType { get; set; }
        public string? Path { get; set; }
        public Guid? SourceId { get; set; }
        public Guid? BrainId { get; set; }

        public readonly bool IsEmpty => RequestType == ImageRequestType.Empty;
    }

    public static class ThoughtImageChooser
    {
        /// <summary>The image a thought is shown with: its icon, placed in the given brain.</summary>
        public static ImageRequest GetImageRequest(Thought thought, Guid brainUuid)
        {
            var request = thought.IconImageRequest;
            if (!request.IsEmpty)
            {
                request.BrainId ??= brainUuid;
                request.SourceId ??= thought.Id;
            }
            return request;
        }
    }
}
