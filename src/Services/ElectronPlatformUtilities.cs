using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Maui.Storage;
using VulcanShared;

namespace Dekutron.Services
{
    public class ElectronPlatformUtilities : IPlatformUtilities
    {
        public async Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
        {
            // Asking for the focused window also records it as last used; without a window the
            // picker is skipped and an empty array is returned.
            var mainWindow = await ElectronWindowManager.GetFocusedWindowAsync(setLastUsed: true);
            if (mainWindow == null)
            {
                return Array.Empty<string>();
            }

            // Exactly one of openDirectory or openFile is always set, so files and folders are
            // never picked together.
            var properties = new List<OpenDialogProperty>();
            if (isFolderUpload)
            {
                properties.Add(OpenDialogProperty.openDirectory);
            }
            else
            {
                properties.Add(OpenDialogProperty.openFile);
            }

            if (allowMultiple)
            {
                properties.Add(OpenDialogProperty.multiSelections);
            }

            var openOptions = new OpenDialogOptions
            {
                Properties = properties.ToArray()
            };

            var result = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, openOptions);
            // A cancelled dialog can give null, which is turned into an empty array so callers
            // need no null check.
            return result ?? Array.Empty<string>();
        }

        public Task<Tuple<string, bool>> OpenPhotoPickerAsync()
        {
            // Photo picker is disabled for desktop
            return Task.FromResult(Tuple.Create(string.Empty, false));
        }

        public Task<Tuple<string, bool>> TakePhotoAsync()
        {
            // Take photo is disabled for desktop
            return Task.FromResult(Tuple.Create(string.Empty, false));
        }

        /// <summary>
        /// Create a symbolic link using .NET-compatible format.
        /// </summary>
        /// <param name="atPath">The path where the symbolic link file should be created.</param>
        /// <param name="destinationPath">The target path that the symbolic link points to.</param>
        /// <remarks>
        /// This is platform-safe implementation as .NET handles POSIX/Windows differences.
        /// </remarks>
        public bool CreateSymbolicLink(string atPath, string destinationPath)
        {
            // Any failure, such as an existing file at the path or missing permission, is reported
            // as false instead of thrown.
            try
            {
                File.CreateSymbolicLink(atPath, destinationPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a symbolic link to its target path using .NET-compatible format.
        /// </summary>
        /// <param name="path">The symbolic link path to resolve.</param>
        /// <returns>The target path of the symbolic link, or the original path if not a symlink.</returns>
        public string ResolveSymbolicLink(string path)
        {
            try
            {
                var fileInfo = new FileInfo(path);
                // LinkTarget is null for a path that is not a link, and the stored target is
                // returned as is, which may be relative.
                if (fileInfo.LinkTarget != null)
                {
                    return fileInfo.LinkTarget;
                }
                return path;
            }
            catch
            {
                return path;
            }
        }
    }
}
