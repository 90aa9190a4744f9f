namespace TheBrain.Core
{
    /// <summary>File operations the core leaves to the platform.</summary>
    public interface INativeCoreUtilities
    {
        bool RecycleDirectory(string path);
        void LockReadOnlyFolder(string folder, bool locked);
        long GetFreeSpace(string path);
        string GetByteSizeString(long numberOfBytes);
        bool IsRemotePath(string path);
    }
}
