namespace TheBrain.Core.FileSystem
{
    public static class FileManager
    {
        /// <summary>When (UTC) the last image download began; image requests wait a little for a recent one.</summary>
        public static DateTime LastImageDownloadStartTime { get; set; } = DateTime.MinValue;
    }
}
