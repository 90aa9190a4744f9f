/*
 * Implements file actions for macOS with three mechanisms: the Electron shell and dialog for
 * opening paths and picking folders, the system open command for revealing items, and System.IO on
 * the thread pool for moving and copying. Copies and cuts to the clipboard both write the same
 * file URL to the native clipboard, so the two behave alike. Failures are not thrown to callers;
 * they are logged and reported as FileOpenResult.Error, false, or an empty string.
 */
using System.Diagnostics;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>
/// File opener for macOS, after LinuxFileOpener: opening uses the Electron shell, revealing uses
/// "open -R" (Finder selects the item), clipboard file ops write the file URL under
/// "public.file-url" (Finder has no cut; a cut is a copy), move/copy are System.IO calls.
/// </summary>
public class MacFileOpener : IFileOpener
{
    private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.Services.MacFileOpener");

    private readonly INativeClipboard _nativeClipboard;

    public MacFileOpener(INativeClipboard nativeClipboard)
    {
        _nativeClipboard = nativeClipboard;
    }

    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        // A missing path is rejected before the shell is called, so callers can tell InvalidPath
        // apart from a failed open.
        if (!Exists(path))
        {
            return FileOpenResult.InvalidPath;
        }
        try
        {
            // The host answers an error text when nothing opened the path, an empty one otherwise.
            var error = await Electron.Shell.OpenPathAsync(path);
            if (string.IsNullOrEmpty(error))
                return FileOpenResult.Success;
            Logger.Error(LogMessage.Create($"Failed to open {path}: {error}"));
            return FileOpenResult.Error;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to open {path}: {ex.Message}"));
            return FileOpenResult.Error;
        }
    }

    public Task<FileOpenResult> ShowFileInFolderAsync(string path) => Task.FromResult(RunOpen(path, "-R"));

    /// <summary>Finder has no properties view to open from outside; the item is revealed instead.</summary>
    public async Task ShowFilePropertiesAsync(string path) => await ShowFileInFolderAsync(path);

    /// <summary>
    /// The exists flag checks for a file in the file calls and for a directory in the folder calls.
    /// A folder passed to a file call is therefore refused and logged.
    /// </summary>
    public Task CopyFileToClipboardAsync(string path) => SetPathToClipboardAsync(path, File.Exists(path));

    public Task CopyFolderToClipboardAsync(string path) => SetPathToClipboardAsync(path, Directory.Exists(path));

    public Task CutFileToClipboardAsync(string path) => SetPathToClipboardAsync(path, File.Exists(path));

    public Task CutFolderToClipboardAsync(string path) => SetPathToClipboardAsync(path, Directory.Exists(path));

    public async Task<string> PickFolderAsync(string? initialPath = null)
    {
        // The dialog needs a parent window. With no valid window open, an empty string is
        // returned; a null or empty dialog result also returns an empty string.
        var parentWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
        if (parentWindow == null)
        {
            return string.Empty;
        }
        var options = new OpenDialogOptions
        {
            Properties = [OpenDialogProperty.openDirectory],
            DefaultPath = initialPath
        };
        var result = await Electron.Dialog.ShowOpenDialogAsync(parentWindow, options);
        return result?.FirstOrDefault() ?? string.Empty;
    }

    public Task<bool> MoveFileAsync(string sourcePath, string destinationPath) =>
        RunIo("move file", () => File.Move(sourcePath, destinationPath));

    public Task<bool> MoveFolderAsync(string sourcePath, string destinationPath) =>
        RunIo("move folder", () => Directory.Move(sourcePath, destinationPath));

    /// <summary>
    /// An existing destination file is overwritten.
    /// </summary>
    public Task<bool> CopyFileAsync(string sourcePath, string destinationPath) =>
        RunIo("copy file", () => File.Copy(sourcePath, destinationPath, true));

    public Task<bool> CopyFolderAsync(string sourcePath, string destinationPath) =>
        RunIo("copy folder", () => CopyDirectory(sourcePath, destinationPath));

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static FileOpenResult RunOpen(string path, string option)
    {
        if (!Exists(path))
        {
            return FileOpenResult.InvalidPath;
        }
        try
        {
            // UseShellExecute is false, so open runs directly and each argument is passed
            // separately, which keeps paths containing spaces intact.
            var psi = new ProcessStartInfo { FileName = "open", UseShellExecute = false };
            psi.ArgumentList.Add(option);
            psi.ArgumentList.Add(path);
            // The process is not awaited. Success means only that open was started, not that
            // Finder revealed the item.
            Process.Start(psi)?.Dispose();
            return FileOpenResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to reveal {path} in Finder: {ex.Message}"));
            return FileOpenResult.Error;
        }
    }

    private async Task SetPathToClipboardAsync(string path, bool exists)
    {
        if (!exists)
        {
            Logger.Error(LogMessage.Create($"Cannot put non-existent path on the clipboard: {path}"));
            return;
        }
        var uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
        await Task.Run(() =>
        {
            if (!_nativeClipboard.SetData("public.file-url", System.Text.Encoding.UTF8.GetBytes(uri)))
            {
                Logger.Warn(LogMessage.Create("INativeClipboard.SetData returned false for public.file-url"));
            }
        });
    }

    private static async Task<bool> RunIo(string what, Action action)
    {
        try
        {
            // Any exception from the action is caught and reported as false. This includes a
            // missing source, or a destination that already exists for a move.
            await Task.Run(action);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to {what}: {ex.Message}"));
            return false;
        }
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        // Copies recursively: it creates the destination, copies each file with overwrite, then
        // recurses into each subfolder. Copying into an existing folder therefore merges the
        // contents and replaces files with the same name.
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
        }
        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
        }
    }
}
