/*
 * Carries out file actions on Linux for the app: opening a path, showing it in the file manager,
 * putting file or folder paths on the clipboard, picking a folder, and moving or copying files and
 * folders. Every public method checks or catches its own errors and reports them through the log,
 * a FileOpenResult, an empty string or false rather than by throwing. The four clipboard methods
 * check that the path exists and then share one helper that builds the desktop-specific payload
 * and hands it to the injected native clipboard.
 */
using System.Diagnostics;

using ElectronNET.API;
using ElectronNET.API.Entities;

using TheBrain.Sys.Logging;

using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// File opener for Linux. Opening uses the Electron shell, showing in a
/// folder uses xdg-open, and move/copy operations are direct System.IO calls.
///
/// Clipboard file ops (CopyFileToClipboardAsync, CopyFolderToClipboardAsync,
/// CutFileToClipboardAsync, CutFolderToClipboardAsync) route through the
/// injected INativeClipboard and write the desktop-appropriate MIME target.
/// </summary>
public class LinuxFileOpener : IFileOpener
{
    private static readonly ILogger Logger = LogManager.GetLogger( "Dekutron.Services.LinuxFileOpener" );

    /// <summary>
    /// The only path to the system clipboard; used solely by SetPathsToClipboardAsync.
    /// </summary>
    private readonly INativeClipboard _nativeClipboard;

    public LinuxFileOpener( INativeClipboard nativeClipboard )
    {
        _nativeClipboard = nativeClipboard;
    }

    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        // Both files and directories are accepted; any other path returns InvalidPath without
        // touching the shell.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return FileOpenResult.InvalidPath;
        }

        try
        {
            // This pause runs before every open, so a call that succeeds always takes at least 50
            // ms.
            await Task.Delay(50);
            // The host answers an error text when nothing opened the path, an empty one otherwise.
            var error = await Electron.Shell.OpenPathAsync(path);
            if (string.IsNullOrEmpty(error))
                return FileOpenResult.Success;
            Logger.Error( LogMessage.Create( $"Failed to open {path}: {error}" ) );
            return FileOpenResult.Error;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to open {path}: {ex.Message}" ) );
            return FileOpenResult.Error;
        }
    }

    public async Task<FileOpenResult> ShowFileInFolderAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return FileOpenResult.InvalidPath;
        }

        try
        {
            await Task.Delay(50);
            // For a file such as /home/u/doc.txt this gives /home/u; a directory opens itself;
            // GetDirectoryName yields null for a root such as /, and the path itself is used then.
            var folderPath = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
            // With shell execution off and the folder passed through ArgumentList, the path
            // reaches xdg-open as a single argument, so spaces need no quoting.
            var psi = new ProcessStartInfo { FileName = "xdg-open", UseShellExecute = false };
            psi.ArgumentList.Add(folderPath);
            // The process is not waited on, so Success means only that xdg-open started, not that
            // a file manager opened.
            Process.Start(psi)?.Dispose();
            return FileOpenResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to show {path} in file manager: {ex.Message}" ) );
            return FileOpenResult.Error;
        }
    }

    /// <summary>
    /// Properties are not shown on this platform; the call gives the same result as showing the
    /// path in its folder, and that result is discarded.
    /// </summary>
    public async Task ShowFilePropertiesAsync(string path)
    {
        await ShowFileInFolderAsync(path);
    }

    // ---- Clipboard file-URI ops ----
    public async Task CopyFileToClipboardAsync(string path)
    {
        // File.Exists is false for a directory, so a folder path is rejected here and must go
        // through CopyFolderToClipboardAsync.
        if (!File.Exists(path))
        {
            Logger.Error( LogMessage.Create( $"Cannot copy non-existent file to clipboard: {path}" ) );
            return;
        }
        await SetPathsToClipboardAsync([path], cut: false);
    }

    public async Task CopyFolderToClipboardAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            Logger.Error( LogMessage.Create( $"Cannot copy non-existent folder to clipboard: {path}" ) );
            return;
        }
        await SetPathsToClipboardAsync([path], cut: false);
    }

    public async Task CutFileToClipboardAsync(string path)
    {
        if (!File.Exists(path))
        {
            Logger.Error( LogMessage.Create( $"Cannot cut non-existent file to clipboard: {path}" ) );
            return;
        }
        await SetPathsToClipboardAsync([path], cut: true);
    }

    public async Task CutFolderToClipboardAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            Logger.Error( LogMessage.Create( $"Cannot cut non-existent folder to clipboard: {path}" ) );
            return;
        }
        await SetPathsToClipboardAsync([path], cut: true);
    }

    /// <summary>
    /// Writes one or more filesystem paths to the clipboard under the MIME
    /// target for file lists used by the running desktop environment:
    ///   GNOME / Cinnamon / MATE / Unity / XFCE -> x-special/gnome-copied-files
    ///     body: "copy" or "cut" on first line, then one file URI per line.
    ///   others -> text/uri-list
    ///     body: one file URI per line, terminated with CRLF.
    /// File URIs are produced via Uri.AbsoluteUri on the absolute path.
    /// The payload is written as UTF-8 via INativeClipboard.SetData.
    /// </summary>
    private async Task SetPathsToClipboardAsync(string[] paths, bool cut)
    {
        // When the variable is unset the string is empty, no desktop matches, and the
        // text/uri-list format is used.
        var xdgDesktop = (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").ToUpperInvariant();
        // Matching is by substring on the upper-cased value, so a list such as ubuntu:GNOME
        // becomes UBUNTU:GNOME and counts as GNOME.
        var isGnomeFlavour = xdgDesktop.Contains("GNOME") || xdgDesktop.Contains("CINNAMON") || xdgDesktop.Contains("MATE") || xdgDesktop.Contains("UNITY") || xdgDesktop.Contains("XFCE");

        var uris = paths.Select(p => new Uri(Path.GetFullPath(p)).AbsoluteUri).ToArray();

        string mimeType;
        string payload;
        if (isGnomeFlavour)
        {
            mimeType = "x-special/gnome-copied-files";
            payload = (cut ? "cut" : "copy") + "\n" + string.Join("\n", uris);
        }
        else
        {
            mimeType = "text/uri-list";
            payload = string.Join("\r\n", uris) + "\r\n";
        }

        try
        {
            // Encoding and SetData run on a worker thread; a false return is only logged as a
            // warning and an exception only as an error, so callers never learn the clipboard was
            // not set.
            await Task.Run(() =>
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
                if (!_nativeClipboard.SetData(mimeType, bytes))
                    Logger.Warn( LogMessage.Create( $"INativeClipboard.SetData returned false for MIME {mimeType}" ) );
            });
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to set paths to clipboard ({mimeType}): {ex.Message}" ) );
        }
    }

    public async Task<string> PickFolderAsync(string? initialPath = null)
    {
        // Electron.Dialog requires a parent window; use the first valid one.
        var parentWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
        // With no window open the method returns an empty string, the same value a cancelled
        // dialog gives.
        if (parentWindow == null)
        {
            return string.Empty;
        }

        var options = new OpenDialogOptions
        {
            Properties =
            [
                OpenDialogProperty.openDirectory
            ],
            DefaultPath = initialPath
        };

        // Only directories can be chosen; a null initialPath leaves the starting folder to the
        // dialog.
        var result = await Electron.Dialog.ShowOpenDialogAsync(parentWindow, options);
        // The first chosen path is returned; a null or empty result becomes an empty string.
        return result?.FirstOrDefault() ?? string.Empty;
    }

    public async Task<bool> MoveFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            // This overload does not overwrite, so an existing destination file makes the move
            // throw and the method return false.
            await Task.Run(() => File.Move(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to move file: {ex.Message}" ) );
            return false;
        }
    }

    public async Task<bool> MoveFolderAsync(string sourcePath, string destinationPath)
    {
        try
        {
            await Task.Run(() => Directory.Move(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to move folder: {ex.Message}" ) );
            return false;
        }
    }

    public async Task<bool> CopyFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            // The final true overwrites an existing destination file.
            await Task.Run(() => File.Copy(sourcePath, destinationPath, true));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to copy file: {ex.Message}" ) );
            return false;
        }
    }

    public async Task<bool> CopyFolderAsync(string sourcePath, string destinationPath)
    {
        try
        {
            await Task.Run(() => CopyDirectory(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error( LogMessage.Create( $"Failed to copy folder: {ex.Message}" ) );
            return false;
        }
    }

    /// <summary>
    /// Copies files first and then recurses into each subfolder, merging into destDir if it already
    /// exists and overwriting same-named files. For example, copying src with a.txt and sub/b.txt
    /// into dst creates dst/a.txt and then dst/sub/b.txt. An error partway through stops the copy
    /// and leaves what was already copied in place; CopyFolderAsync then returns false.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            CopyDirectory(dir, destSubDir);
        }
    }
}
