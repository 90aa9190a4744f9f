namespace Venus.Services;

/// <summary>The system clipboard: images, custom formats, text/HTML and file lists.</summary>
public interface IClipboardService
{
    Task<bool> HasImageAsync();
    /// <summary>The clipboard image as PNG bytes, or null when there is none.</summary>
    Task<byte[]?> GetImageAsync();
    Task<bool> SetDataAsync(string formatId, byte[] data);
    /// <summary>Puts plain text, HTML (optional) and one custom format on the clipboard at once.</summary>
    Task<bool> SetAllFormatsAsync(string text, string? html, string formatId, byte[] data);
    Task<bool> ContainsFormatAsync(string formatId);
    Task<byte[]?> GetDataAsync(string formatId);
    Task<bool> HasFilesAsync();
    Task<string[]?> GetFilePathsAsync();
}
