namespace TheBrain.Core.Model
{
    public enum AttachmentType
    {
        File,
        Url,
        MetadataImage,
    }

    /// <summary>A file or address attached to a thought; <see cref="Location"/> is its file name or URL.</summary>
    public class Attachment
    {
        /// <summary>What an attachment belongs to on its source entity.</summary>
        public enum EntityType
        {
            File,
            IconAttachment,
        }

        public Guid Id { get; set; }
        public Guid BrainId { get; set; }
        public Guid SourceId { get; set; }
        public EntityType SourceEntityType { get; set; }
        public AttachmentType Type { get; set; }
        public string Name { get; set; } = "";
        public string Location { get; set; } = "";
        public DateTime? FileModificationDateTime { get; set; }
    }
}
