namespace TheBrain.Core.Model
{
    public enum AccessType
    {
        None,
        Read,
        Write,
    }

    /// <summary>Who reaches a brain, and how far.</summary>
    public class AccessContext
    {
        public Guid UserId { get; init; }
        public AccessType AccessType { get; init; }
    }
}
