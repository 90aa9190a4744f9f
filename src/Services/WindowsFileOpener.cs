/*
 * Carries out Windows file actions for the app: opening a path through the Electron host shell,
 * selecting it in Explorer, showing its properties dialog, picking a folder, moving and copying,
 * and placing a path on the clipboard. Most public methods check that the path exists first, then
 * either return NotFound or log and return. Other failures are logged and turned into a result
 * value, except the clipboard task, which also rethrows to the caller. Copy and cut requests go to
 * SetPathToClipboardAsync, which runs SetFileToClipboard on a new STA thread. That method builds
 * an HDROP block and then calls SetPreferredDropEffect while the clipboard is still open. The only
 * shared state is the static Logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using TheBrain.Sys.Logging;
using VulcanShared.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;

namespace Dekutron.Services
{
    /// <summary>
    /// Opens files and folders on Windows using native mechanisms.
    /// </summary>
    public class WindowsFileOpener : IFileOpener
    {
        /// <summary>
        /// A single logger shared by every instance; the failure paths in this class write their
        /// reason here.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.Services.WindowsFileOpener");

        /// <summary>
        /// Returns NotFound before asking the host to do anything. An error text from the host and
        /// a thrown exception both become Failed, so only the log tells them apart.
        /// </summary>
        public async Task<FileOpenResult> OpenFileAsync(string path)
        {
            // File.Exists and Directory.Exists return false for a null or empty path, so such
            // input ends here as NotFound.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return FileOpenResult.NotFound;
            }

            try
            {
                // The host answers an error text when nothing opened the path, an empty one otherwise.
                var error = await Electron.Shell.OpenPathAsync(path);
                // IsNullOrEmpty also counts a null reply as success.
                if (string.IsNullOrEmpty(error))
                    return FileOpenResult.Success;
                Logger.Error( LogMessage.Create($"Failed to open {path}: {error}") );
                return FileOpenResult.Failed;
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to open {path}: {ex.Message}") );
                return FileOpenResult.Failed;
            }
        }

        /// <summary>
        /// The work is synchronous and is wrapped in completed tasks. Success means Explorer was
        /// launched, not that it selected the item.
        /// </summary>
        public Task<FileOpenResult> ShowFileInFolderAsync(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return Task.FromResult(FileOpenResult.NotFound);
            }

            try
            {
                // Select the item in Explorer
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{Path.GetFullPath(path)}\"",
                    UseShellExecute = true
                };
                // GetFullPath turns a relative path into an absolute one using the current
                // directory, and the quotes keep spaces intact. Process.Start can return null when
                // the shell hands the request to an existing process, hence the ?. before Dispose.
                System.Diagnostics.Process.Start(startInfo)?.Dispose();
                return Task.FromResult(FileOpenResult.Success);
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to show {path} in folder: {ex.Message}") );
                return Task.FromResult(FileOpenResult.Failed);
            }
        }

        /// <summary>
        /// This method returns no result, so a missing path or a failure shows up only in the log.
        /// </summary>
        public Task ShowFilePropertiesAsync(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                Logger.Error( LogMessage.Create($"Cannot show properties for non-existent path: {path}") );
                return Task.CompletedTask;
            }

            // The "properties" verb needs SEE_MASK_INVOKEIDLIST, and cbSize must equal the
            // unmanaged size of this layout.
            try
            {
                // Show native Windows properties dialog
                var info = new SHELLEXECUTEINFO
                {
                    cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO)),
                    lpVerb = "properties",
                    lpFile = path,
                    nShow = 1, // SW_SHOWNORMAL
                    fMask = SEE_MASK_INVOKEIDLIST
                };
                // The boolean result is not checked, so a refusal by the shell writes no log
                // entry. The catch sees only exceptions raised in managed code.
                ShellExecuteEx(ref info);
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to show properties for {path}: {ex.Message}") );
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copy a file to the Windows clipboard (as a file, pasteable in Explorer).
        /// </summary>
        public async Task CopyFileToClipboardAsync(string path)
        {
            // File.Exists is false for a directory, so folders have to go through
            // CopyFolderToClipboardAsync. The four clipboard methods differ only in their
            // existence check and the isCut flag.
            if (!File.Exists(path))
            {
                Logger.Error( LogMessage.Create($"Cannot copy non-existent file to clipboard: {path}") );
                return;
            }

            // Awaiting the STA task means an exception from the clipboard thread reaches the
            // caller after it has been logged.
            await SetPathToClipboardAsync(path, isCut: false);
        }

        /// <summary>
        /// Copy a folder to the Windows clipboard (as a folder, pasteable in Explorer).
        /// </summary>
        public async Task CopyFolderToClipboardAsync(string path)
        {
            // Directory.Exists is false for a plain file, so files are rejected here.
            if (!Directory.Exists(path))
            {
                Logger.Error( LogMessage.Create($"Cannot copy non-existent folder to clipboard: {path}") );
                return;
            }

            await SetPathToClipboardAsync(path, isCut: false);
        }

        /// <summary>
        /// Cut a file to the Windows clipboard (as a file, pasteable in Explorer with Ctrl+V as move).
        /// </summary>
        public async Task CutFileToClipboardAsync(string path)
        {
            // Cut and copy produce the same HDROP data and differ only in the drop effect written
            // afterwards.
            if (!File.Exists(path))
            {
                Logger.Error( LogMessage.Create($"Cannot cut non-existent file to clipboard: {path}") );
                return;
            }

            await SetPathToClipboardAsync(path, isCut: true);
        }

        /// <summary>
        /// Cut a folder to the Windows clipboard (as a folder, pasteable in Explorer with Ctrl+V as move).
        /// </summary>
        public async Task CutFolderToClipboardAsync(string path)
        {
            // Passes the folder path as a single entry, just as the file variants do.
            if (!Directory.Exists(path))
            {
                Logger.Error( LogMessage.Create($"Cannot cut non-existent folder to clipboard: {path}") );
                return;
            }

            await SetPathToClipboardAsync(path, isCut: true);
        }

        /// <summary>
        /// The clipboard calls run on a dedicated thread set to STA, and the TaskCompletionSource
        /// carries the result or the exception back to the awaiting caller.
        /// </summary>
        private Task SetPathToClipboardAsync(string path, bool isCut)
        {
            var tcs = new TaskCompletionSource<bool>();

            // SetClipboardData requires STA thread
            var thread = new Thread(() =>
            {
                try
                {
                    SetFileToClipboard(path, isCut);
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Error( LogMessage.Create($"Failed to set clipboard: {ex.Message}") );
                    // SetException makes the awaiting caller rethrow, so a failure is both logged
                    // here and raised.
                    tcs.SetException(ex);
                }
            });
            // This must be set before Start, because the apartment state cannot be changed once
            // the thread is running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Builds a DROPFILES header followed by a UTF-16 path list in movable global memory, then
        /// hands it to the clipboard as CF_HDROP. The memory is freed here only if the clipboard
        /// did not take it.
        /// </summary>
        private static void SetFileToClipboard(string path, bool isCut)
        {
            // Prepare the file path (must be double null-terminated)
            string fullPath = Path.GetFullPath(path);
            // One null ends the path and the second ends the list. Encoding.Unicode gives
            // UTF-16LE, which matches fWide = true.
            byte[] pathBytes = System.Text.Encoding.Unicode.GetBytes(fullPath + "\0\0");

            // Calculate DROPFILES structure size
            int dropFilesSize = Marshal.SizeOf(typeof(DROPFILES));
            // For example, C:\a.txt is 8 chars plus 2 nulls, which gives 20 bytes; with a 20-byte
            // DROPFILES header the total is 40.
            int totalSize = dropFilesSize + pathBytes.Length;

            // Allocate global memory
            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)totalSize);
            // A zero handle means the allocation failed. Since this throw happens before the try,
            // there is nothing to free.
            if (hGlobal == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to allocate global memory for clipboard");
            }

            try
            {
                // Locking turns the movable handle into a writable pointer.
                IntPtr pGlobal = GlobalLock(hGlobal);
                if (pGlobal == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Failed to lock global memory");
                }

                try
                {
                    // Write DROPFILES structure
                    var dropFiles = new DROPFILES
                    {
                        pFiles = (uint)dropFilesSize,
                        fWide = true  // Unicode paths
                    };
                    // false because the fresh memory holds no earlier structure whose fields would
                    // need freeing.
                    Marshal.StructureToPtr(dropFiles, pGlobal, false);

                    // Write path after structure
                    Marshal.Copy(pathBytes, 0, pGlobal + dropFilesSize, pathBytes.Length);
                }
                finally
                {
                    // The block is unlocked in every case, even if the copy threw, before the
                    // handle goes to the clipboard.
                    GlobalUnlock(hGlobal);
                }

                // Open and set clipboard
                if (!OpenClipboard(IntPtr.Zero))
                {
                    // OpenClipboard fails while another window holds the clipboard open. Passing
                    // IntPtr.Zero ties it to the current task rather than to a window.
                    throw new InvalidOperationException("Failed to open clipboard");
                }

                try
                {
                    // Clearing the previous contents means only the formats set below stay on the
                    // clipboard.
                    if (!EmptyClipboard())
                    {
                        throw new InvalidOperationException("Failed to empty clipboard");
                    }

                    // If this fails, hGlobal stays nonzero, so the outer finally frees it.
                    IntPtr result = SetClipboardData(CF_HDROP, hGlobal);
                    if (result == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to set clipboard data");
                    }

                    // Clipboard now owns the memory - don't free it
                    hGlobal = IntPtr.Zero;

                    // Set Preferred Drop Effect for cut/copy semantics (2 = move, 1 = copy)
                    SetPreferredDropEffect(isCut ? 2u : 1u);
                }
                finally
                {
                    // The drop effect is set before this close because SetClipboardData needs the
                    // clipboard open.
                    CloseClipboard();
                }
            }
            finally
            {
                // Only free if clipboard didn't take ownership
                if (hGlobal != IntPtr.Zero)
                {
                    GlobalFree(hGlobal);
                }
            }
        }

        /// <summary>
        /// Adds a registered format holding a 4-byte drop effect next to the HDROP. The caller must
        /// already have the clipboard open. Each failure returns quietly, which leaves the file
        /// list in place for paste with no drop effect attached.
        /// </summary>
        private static void SetPreferredDropEffect(uint dropEffect)
        {
            uint formatId = RegisterClipboardFormatW("Preferred DropEffect");
            // RegisterClipboardFormatW returns the same id for the same name across processes, and
            // zero on failure.
            if (formatId == 0) return;

            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, 4);
            if (hGlobal == IntPtr.Zero) return;

            IntPtr pGlobal = GlobalLock(hGlobal);
            if (pGlobal != IntPtr.Zero)
            {
                // The uint is written as its bit pattern, and the values 1 and 2 pass through
                // unchanged.
                Marshal.WriteInt32(pGlobal, (int)dropEffect);
                GlobalUnlock(hGlobal);

                // Clipboard takes ownership if SetClipboardData succeeds
                if (SetClipboardData(formatId, hGlobal) != IntPtr.Zero)
                {
                    hGlobal = IntPtr.Zero;
                }
            }

            // Reached when the lock or SetClipboardData failed, so the block still belongs to this
            // process.
            if (hGlobal != IntPtr.Zero)
            {
                GlobalFree(hGlobal);
            }
        }

        /// <summary>
        /// Opens a folder picker dialog.
        /// </summary>
        /// <param name="initialPath">Optional initial path/folder to open the dialog in</param>
        /// <returns>Selected folder path, or empty string if cancelled</returns>
        public async Task<string> PickFolderAsync(string? initialPath = null)
        {
            // The first valid window becomes the dialog's parent. With no window open, the result
            // is an empty string, the same as a cancel.
            var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
            if (window == null)
                return string.Empty;
            
            var options = new OpenDialogOptions
            {
                Properties = [OpenDialogProperty.openDirectory],
                DefaultPath = initialPath,
            };
            
            var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);

            // A null or empty result becomes an empty string, and only the first selected path is
            // returned.
            return result?.FirstOrDefault() ?? string.Empty;
        }
        
        /// <summary>
        /// Blocking IO runs through Task.Run, and any exception becomes false. This File.Move
        /// overload throws if the destination exists, whereas CopyFileAsync overwrites.
        /// </summary>
        public async Task<bool> MoveFileAsync(string sourcePath, string destinationPath)
        {
            try
            {
                await Task.Run(() => File.Move(sourcePath, destinationPath));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to move file: {ex.Message}") );
                return false;
            }
        }

        /// <summary>
        /// Directory.Move throws when source and destination are on different volumes, and that
        /// case returns false here.
        /// </summary>
        public async Task<bool> MoveFolderAsync(string sourcePath, string destinationPath)
        {
            try
            {
                await Task.Run(() => Directory.Move(sourcePath, destinationPath));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to move folder: {ex.Message}") );
                return false;
            }
        }

        public async Task<bool> CopyFileAsync(string sourcePath, string destinationPath)
        {
            try
            {
                await Task.Run(() => File.Copy(sourcePath, destinationPath, overwrite: true));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to copy file: {ex.Message}") );
                return false;
            }
        }

        /// <summary>
        /// If an exception stops the copy partway, the files copied so far stay at the destination.
        /// </summary>
        public async Task<bool> CopyFolderAsync(string sourcePath, string destinationPath)
        {
            try
            {
                await Task.Run(() => CopyDirectory(sourcePath, destinationPath));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error( LogMessage.Create($"Failed to copy folder: {ex.Message}") );
                return false;
            }
        }

        /// <summary>
        /// Creates destDir (doing nothing if it exists), copies the files at this level with
        /// overwrite, then recurses into subfolders. For example, src\a.txt and src\sub\b.txt
        /// become dest\a.txt and dest\sub\b.txt. Files already in dest that are absent from src are
        /// kept.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                CopyDirectory(subDir, destSubDir);
            }
        }

        #region P/Invoke

        /// <summary>
        /// SetLastError keeps each call's Win32 error code for Marshal.GetLastWin32Error, though
        /// nothing here reads it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint RegisterClipboardFormatW([MarshalAs(UnmanagedType.LPWStr)] string lpszFormat);

        /// <summary>
        /// Standard Win32 values for the names they carry.
        /// </summary>
        const uint CF_HDROP = 15;
        const uint GMEM_MOVEABLE = 0x0002;
        const uint GMEM_ZEROINIT = 0x0040;
        const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;

        /// <summary>
        /// CharSet.Auto marshals the LPTStr strings as UTF-16 on Windows, which matches the wide
        /// entry point that ShellExecuteEx binds to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        /// <summary>
        /// Each bool marshals as a 4-byte BOOL, so the struct is 20 bytes, the offset written into
        /// pFiles. fNC and the point fields are left at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DROPFILES
        {
            public uint pFiles;      // Offset to double-null-terminated file list
            public int pt_x;
            public int pt_y;
            public bool fNC;
            public bool fWide;       // True for Unicode
        }

        /// <summary>
        /// CharSet.Auto resolves to ShellExecuteExW, so the function and the struct agree on string
        /// width.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        #endregion
    }
}
