namespace VulcanShared.Services;

/// <summary>Outcome of opening or revealing a file with the desktop's own handler.</summary>
public enum FileOpenResult
{
    Success,
    NotFound,
    InvalidPath,
    Failed,
    Error
}

/// <summary>File and folder operations done through the operating system.</summary>
public interface IFileOpener
{
    Task<FileOpenResult> OpenFileAsync(string path);
    Task<FileOpenResult> ShowFileInFolderAsync(string path);
    Task ShowFilePropertiesAsync(string path);
    Task CopyFileToClipboardAsync(string path);
    Task CopyFolderToClipboardAsync(string path);
    Task CutFileToClipboardAsync(string path);
    Task CutFolderToClipboardAsync(string path);
    Task<string> PickFolderAsync(string? initialPath = null);
    Task<bool> MoveFileAsync(string sourcePath, string destinationPath);
    Task<bool> MoveFolderAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFileAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFolderAsync(string sourcePath, string destinationPath);
}
