namespace TheBrain.Core.Response
{
    /// <summary>The content of a blob: a file on disk (<see cref="FilePath"/>), a stream, or both; neither means not found.</summary>
    public class BlobReadResponse
    {
        public Stream? Stream { get; init; }
        public string? FilePath { get; init; }

        public bool IsSuccess() => Stream != null || FilePath != null;
    }
}
