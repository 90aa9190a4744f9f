/*
 * Declares the calls the app makes into its native host. Each platform supplies the implementation
 * through PlatformServices.DekuBridgeType, which is registered as a singleton. Most calls are
 * asynchronous, and several report their outcome as a bool or a nullable result.
 */
using Venus.Model;
using PrinterInfo = Venus.Model.PrinterInfo;

namespace Deku.Services.Platform;

/// <summary>What the app asks of its native host: title bar, drag and drop, clipboard, export, print, dev tools, windows.</summary>
public interface IDekuBridge
{
    void ShowLicenseAgreement();
    void UpdateTitleBar(string title);
    void TitleBarSettingsChanged();
    void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor);
    /// <summary>
    /// Both parameters are optional, so callers may pass neither.
    /// </summary>
    Task SetSystemBarsAsync(Keza.View.Theme? theme = null, int windowId = 0);
    Task<string> GetCurrentTitleBarColorAsync();
    void SetWindowDarkMode(int windowId, bool isDark);
    /// <summary>
    /// Native drags take the pointer in screen coordinates, while GetDropTargetAtPositionAsync
    /// takes client coordinates.
    /// </summary>
    Task StartNativeFileDragAsync(string path, double pointerScreenX, double pointerScreenY);
    Task StartNativeFolderDragAsync(string path, double pointerScreenX, double pointerScreenY);
    Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY);
    Task<string?> GetDropTargetAtPositionAsync(double clientX, double clientY);
    /// <summary>
    /// Drop data and target arrive as JSON strings, and the target may be null.
    /// </summary>
    Task HandleNativeDropAsync(string dropDataJson, string? targetInfoJson);
    Task<bool> HasImageInClipboardAsync();
    Task<byte[]?> GetClipboardImageAsync();
    Task<bool> SetClipboardDataAsync(string formatId, byte[] data);
    /// <summary>
    /// Writes one custom format together with plain text and, optionally, HTML.
    /// </summary>
    Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string? html = null);
    Task<bool> ClipboardContainsFormatAsync(string formatId);
    Task<byte[]?> GetClipboardDataAsync(string formatId);
    Task<bool> HasFilesInClipboardAsync();
    Task<ClipboardFileInfo[]?> GetClipboardFilesAsync();
    /// <summary>
    /// Progress reporting is optional; pass null to skip it.
    /// </summary>
    Task<string?> ExportNotesToPdfAsync(string htmlContent, string fileName, NoteExportOptions options, IProgress<NoteExportProgress>? progress = null);
    Task<string?> SaveTextToFileAsync(string content, string fileName, string fileExtension);
    bool IsDevToolsAccessEnabled { get; }
    string DevToolsTimeRemaining { get; }
    bool TryEnableDevToolsAccess(string userEmail, string password);
    string GenerateDevToolsPassword(string userEmail);
    Task OpenMainWindowDevToolsAsync();
    Task OpenActiveTabDevToolsAsync();
    Task TestLightweightWindowAsync();
    Task FocusWebViewAsync();
    Task<bool> OpenUrlExternallyAsync(string url);
    Task<PrinterInfo[]> GetPrintersAsync();
    Task<bool> PrintNotesAsync(string htmlContent, NotePrintOptions options);
    Task OpenSplashWindowAsync();
    Task ToggleAlwaysOnTopAsync();
}
