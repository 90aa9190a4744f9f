/*
 * Supplies desktop defaults for core and client utility calls: a permanent recursive delete, free
 * space of the path's drive, and fixed answers for the remote-path, narrow-device and idle-timer
 * queries.
 */
using TheBrain.Core;
using TheBrain.Client;

namespace Dekutron.Services;

public class ElectronNativeCoreUtilities : INativeCoreUtilities, INativeClientUtilities
{
    // File operations
    public bool RecycleDirectory(string path)
    {
        // Simple delete for Electron version
        if (Directory.Exists(path))
        {
            // Deletes recursively and permanently rather than moving the directory anywhere; a
            // missing directory returns false.
            Directory.Delete(path, true);
            return true;
        }
        return false;
    }

    public void LockReadOnlyFolder(string folder, bool locked)
    {
        // Not supported in Electron version
    }

    public long GetFreeSpace(string path)
    {
        try
        {
            // Falls back to the path itself when it has no root; any failure reports 0 bytes free.
            var driveInfo = new DriveInfo(Path.GetPathRoot(path) ?? path);
            return driveInfo.AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    public string GetByteSizeString(long numberOfBytes)
    {
        return CoreUtilities.GetByteSizeString1000(numberOfBytes);
    }

    public bool IsRemotePath(string path)
    {
        return false;
    }

    // Platform-specific
    public bool IsNarrowDevice => false; // Desktop always wide

    public void SetIdleTimerDisabled(bool disableIdleTimer)
    {
        // Not supported in Electron version
    }
}
