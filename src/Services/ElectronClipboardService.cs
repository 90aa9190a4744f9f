/*
 * Wraps each blocking native clipboard call in Task.Run so UI code can await clipboard queries and
 * writes without stalling its own thread. Every method is a single pass-through, and results,
 * nulls and false returns come back unchanged.
 */
using Venus.Services;

namespace Dekutron.Services;

/// <summary>
/// The UI's asynchronous clipboard over the platform's native clipboard (INativeClipboard), whose
/// calls block and so run on the thread pool.
/// </summary>
public class ElectronClipboardService : IClipboardService
{
    private readonly INativeClipboard _clipboard;

    public ElectronClipboardService(INativeClipboard clipboard)
    {
        _clipboard = clipboard;
    }

    public Task<bool> HasImageAsync() => Task.Run(_clipboard.HasImage);

    public Task<byte[]?> GetImageAsync() => Task.Run<byte[]?>(_clipboard.GetImage);

    public Task<bool> SetDataAsync(string formatId, byte[] data) => Task.Run(() => _clipboard.SetData(formatId, data));

    /// <summary>
    /// A null html reaches the native clipboard as an empty string.
    /// </summary>
    public Task<bool> SetAllFormatsAsync(string text, string? html, string formatId, byte[] data) =>
        Task.Run(() => _clipboard.SetAllFormats(text, html ?? "", formatId, data));

    public Task<bool> ContainsFormatAsync(string formatId) => Task.Run(() => _clipboard.ContainsFormat(formatId));

    public Task<byte[]?> GetDataAsync(string formatId) => Task.Run<byte[]?>(() => _clipboard.GetData(formatId));

    public Task<bool> HasFilesAsync() => Task.Run(_clipboard.HasFiles);

    public Task<string[]?> GetFilePathsAsync() => Task.Run<string[]?>(_clipboard.GetFilePaths);
}
