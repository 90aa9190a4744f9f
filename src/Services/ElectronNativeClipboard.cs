/*
 * Exposes clipboard reads and writes by calling named host hooks, blocking the caller until each
 * reply arrives and reducing every reply to a bool, a string, bytes or null. Binary payloads cross
 * the hook boundary as base64. Images cross as file paths: reads get a temp file that is deleted
 * after loading, and writes spill bytes to a temp file first. Presence checks first ask for the
 * list of available formats and fall back to a full read. File-manager copies are recognized
 * through the GNOME, KDE or uri-list formats, and HasImage and GetImage reuse GetFilePaths so that
 * a copied image file counts as an image.
 */
using System.Text;
using TheBrain.Sys.Logging;
using SKBitmap = SkiaSharp.SKBitmap;
using SKImage = SkiaSharp.SKImage;

namespace Dekutron.Services;

public class ElectronNativeClipboard : INativeClipboard
{
    private static readonly ILogger Logger = LogManager.GetLogger("Dekutron.ElectronNativeClipboard");
    /// <summary>
    /// Longer limit used only by the image read and write hooks, which move whole images through
    /// files; every other hook uses HostHookHelper.DefaultTimeout.
    /// </summary>
    private static readonly TimeSpan ImageCallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reply shapes for the hooks. Callers read the payload property only when Success is true, and
    /// they treat a null reply the same as a failed one.
    /// </summary>
    private class SimpleResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    private class TextResult
    {
        public bool Success { get; set; }
        public string? Text { get; set; }
        public string? Error { get; set; }
    }

    private class BytesResult
    {
        public bool Success { get; set; }
        public string? Base64 { get; set; }
        public string? Error { get; set; }
    }

    private class ImageFileResult
    {
        public bool Success { get; set; }
        public string? ImageFilePath { get; set; }
        public string? Error { get; set; }
    }

    private class FormatsResult
    {
        public bool Success { get; set; }
        public string[]? Formats { get; set; }
        public string? Error { get; set; }
    }

    private static T? Call<T>(string hookName, params object?[]? args) where T : class
    {
        return Call<T>(hookName, HostHookHelper.DefaultTimeout, args);
    }

    private static T? Call<T>(string hookName, TimeSpan timeout, params object?[]? args) where T : class
    {
        // Runs the async hook call on the thread pool and blocks on its result, so the awaited
        // work does not depend on the calling thread's synchronization context. Every public
        // method is therefore synchronous.
        return Task.Run(async () => await HostHookHelper.CallAsync<T>(hookName, timeout, Logger, args)).GetAwaiter().GetResult();
    }

    public bool SetText(string text)
    {
        // A null text is sent as an empty string, so SetText(null) writes empty text rather than
        // failing.
        var result = Call<SimpleResult>("dekutron-clipboard-writeText", text ?? string.Empty);
        return result?.Success ?? false;
    }

    public string? GetText()
    {
        var result = Call<TextResult>("dekutron-clipboard-readText");
        // Null means the read failed; a successful read of empty text is returned as the empty
        // string.
        return result?.Success == true ? result.Text : null;
    }

    public bool SetData(string formatId, byte[] data)
    {
        // Null data is sent as an empty string, the same encoding an empty array produces.
        string base64 = data == null ? string.Empty : Convert.ToBase64String(data);
        var result = Call<SimpleResult>("dekutron-clipboard-writeBuffer", formatId, base64);
        return result?.Success ?? false;
    }

    public byte[]? GetData(string formatId)
    {
        var result = Call<BytesResult>("dekutron-clipboard-readBuffer", formatId);
        // An empty Base64 string counts as absent, so a zero-length payload comes back as null
        // rather than as an empty array.
        if (result?.Success != true || string.IsNullOrEmpty(result.Base64))
            return null;
        try
        {
            return Convert.FromBase64String(result.Base64);
        }
        catch (Exception ex)
        {
            Logger.Warn(LogMessage.Create("ElectronNativeClipboard.GetData base64 decode failed: " + ex.Message));
            return null;
        }
    }

    public bool ContainsFormat(string formatId)
    {
        // Fast path: availableFormats lets us avoid cross-process transfer entirely.
        var available = AvailableFormats();
        // Format ids match ignoring case, so "TEXT/PLAIN" finds "text/plain".
        if (available != null && available.Contains(formatId, StringComparer.OrdinalIgnoreCase))
            return true;

        // Fallback: attempt a read. Some formats aren't listed by the
        // presence query but can still be retrieved on demand.
        var data = GetData(formatId);
        // The fallback transfers the whole payload just to test for it, and a payload that is
        // present but empty counts as absent.
        return data != null && data.Length > 0;
    }

    public bool HasImage()
    {
        // Format-based check
        var formats = AvailableFormats();
        if (formats != null)
        {
            if (formats.Any(f => f.StartsWith("image/", StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        // File-reference fallback: GNOME Files / Nautilus "Copy" puts
        // file:/ URIs on the clipboard instead of image bytes. Treat that
        // as having an image when the first path is an image file.
        var filePaths = GetFilePaths();
        // Only the first path is sniffed, so a copy of several files whose first file is not an
        // image gives false even if a later file is an image.
        if (filePaths is { Length: > 0 } && IsImageFile(filePaths[0]))
            return true;

        return false;
    }

    public byte[]? GetImage()
    {
        // First try the structured image path.
        var result = Call<ImageFileResult>("dekutron-clipboard-readImage", ImageCallTimeout);
        // The hook writes the image to a temp file and returns its path; those bytes are returned
        // as read, without conversion.
        if (result?.Success == true && !string.IsNullOrEmpty(result.ImageFilePath))
        {
            try
            {
                return File.ReadAllBytes(result.ImageFilePath);
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create(
                    $"ElectronNativeClipboard.GetImage failed to read temp file '{result.ImageFilePath}': {ex.Message}"));
            }
            finally
            {
                // Runs whether or not the read succeeded, so the temp file is removed on both
                // paths. A failed read then falls through to the file-reference fallback.
                try { File.Delete(result.ImageFilePath); } catch { /* best-effort */ }
            }
        }

        // Fallback: if the clipboard holds a file reference and that file
        // is an image, decode it directly. Avoids hitting whatever
        // editor/viewer app handles image mime types on GNOME.
        var filePaths = GetFilePaths();
        if (filePaths is { Length: > 0 } && IsImageFile(filePaths[0]))
        {
            try
            {
                var raw = File.ReadAllBytes(filePaths[0]);
                // Unlike the hook path, the file's bytes are re-encoded as PNG. If decoding fails,
                // this null is returned directly and no other source is tried.
                return TryConvertToPng(raw, $"file ref {filePaths[0]}");
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create(
                    $"ElectronNativeClipboard: failed to read file as image ({filePaths[0]}): {ex.Message}"));
            }
        }

        return null;
    }

    /// <summary>
    /// Decode raw image bytes with SkiaSharp and re-encode as PNG.
    /// Returns the PNG bytes on success, null on failure.
    /// </summary>
    private static byte[]? TryConvertToPng(byte[] raw, string source)
    {
        try
        {
            // Decode returns null for data SkiaSharp cannot recognize, and that case is handled as
            // a failure without an exception.
            using var bitmap = SKBitmap.Decode(raw);
            if (bitmap == null)
                return null;
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return encoded.ToArray();
        }
        catch (Exception ex)
        {
            Logger.Warn(LogMessage.Create(
                $"ElectronNativeClipboard: image decode failed for {source}: {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Quick image-file sniffing by magic bytes. Avoids relying on
    /// extension or MIME alone since Nautilus's reference text might
    /// be anything. Recognizes PNG/JPEG/GIF/BMP/WebP/TIFF.
    /// </summary>
    private static bool IsImageFile(string path)
    {
        try
        {
            // A missing path, a directory, or any I/O or permission error all give false.
            if (!File.Exists(path)) return false;
            using var fs = File.OpenRead(path);
            var header = new byte[16];
            // A single Read may fill fewer than 16 bytes, so n is the count actually read. Files
            // under 4 bytes are rejected before any signature test, and the WebP test below also
            // requires n of at least 12 because it reads up to index 11.
            int n = fs.Read(header, 0, header.Length);
            if (n < 4) return false;
            // PNG
            if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
                return true;
            // JPEG
            if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
                return true;
            // GIF
            if (header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38)
                return true;
            // BMP
            if (header[0] == 0x42 && header[1] == 0x4D)
                return true;
            // WebP (RIFF....WEBP)
            if (n >= 12 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46
                && header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50)
                return true;
            // TIFF (II or MM)
            if ((header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00)
                || (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A))
                return true;
            return false;
        }
        catch { return false; }
    }

    public bool SetImageFromFile(string filePath)
    {
        try
        {
            // The existence check happens here because the hook receives only the path.
            if (!File.Exists(filePath))
            {
                Logger.Error(LogMessage.Create($"Image file not found: {filePath}"));
                return false;
            }
            // Passes false, whereas SetImageFromBytes passes true for the temp file it wants
            // unlinked.
            var result = Call<SimpleResult>("dekutron-clipboard-writeImage", ImageCallTimeout, filePath, false);
            return result?.Success ?? false;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create("ElectronNativeClipboard.SetImageFromFile error: " + ex.Message));
            return false;
        }
    }

    public bool SetImageFromBytes(byte[] pngData)
    {
        // Null or empty input returns false without any hook call.
        if (pngData == null || pngData.Length == 0) return false;

        // The clipboard hook's writeImage IPC requires a file path
        // (no inline byte variant). Spill the bytes to a temp file
        // first and let the hook unlink it once the clipboard has
        // the image.
        string tempFile = Path.Combine(Path.GetTempPath(), $"thebrain-clipboard-write-{Guid.NewGuid():N}.png");
        try
        {
            // Each call builds a new GUID into the file name, so concurrent writes do not share a
            // temp file.
            File.WriteAllBytes(tempFile, pngData);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create("ElectronNativeClipboard.SetImageFromBytes failed to write temp file: " + ex.Message));
            return false;
        }

        var result = Call<SimpleResult>("dekutron-clipboard-writeImage", ImageCallTimeout, tempFile, true);
        return result?.Success ?? false;
    }

    public bool Clear()
    {
        var result = Call<SimpleResult>("dekutron-clipboard-clear");
        return result?.Success ?? false;
    }

    public bool SetTextAndHtml(string text, string html)
    {
        // Uses the same hook as SetAllFormats, with empty strings in the custom-format and data
        // slots meaning there is no custom payload.
        var result = Call<SimpleResult>(
            "dekutron-clipboard-writeAllFormats",
            text ?? string.Empty,
            html ?? string.Empty,
            string.Empty,
            string.Empty);
        return result?.Success ?? false;
    }

    public bool SetAllFormats(string text, string html, string customFormat, byte[] customData)
    {
        // Null and empty arrays both become an empty string, matching what SetTextAndHtml sends.
        // The argument order (text, html, format, data) is the same in both callers.
        string base64 = customData == null || customData.Length == 0 ? string.Empty : Convert.ToBase64String(customData);
        var result = Call<SimpleResult>(
            "dekutron-clipboard-writeAllFormats",
            text ?? string.Empty,
            html ?? string.Empty,
            customFormat ?? string.Empty,
            base64);
        return result?.Success ?? false;
    }

    public bool HasFiles()
    {
        // Nautilus / GNOME Files
        if (ContainsFormat("x-special/gnome-copied-files"))
            return true;

        // KDE Dolphin / KIO
        if (ContainsFormat("x-special/KDE-cut-files"))
            return true;

        // Generic URI list
        var data = GetData("text/uri-list");
        // The GNOME and KDE checks go through ContainsFormat, which may itself read the payload.
        // The uri-list check reads the data directly because it must inspect each line.
        if (data == null || data.Length == 0)
            return false;

        // Splitting on both '\r' and '\n' handles CRLF lines. The empty pieces between them are
        // skipped below, as are lines starting with '#', which the uri-list format uses for
        // comments.
        var lines = Encoding.UTF8.GetString(data).Split(new[] { '\n', '\r' });
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                continue;
            if (trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public string[]? GetFilePaths()
    {
        // Try GNOME / KDE format first
        var raw = GetData("x-special/gnome-copied-files")
                  ?? GetData("x-special/KDE-cut-files");

        // The KDE payload is read only when the GNOME read returned null. GetData also returns
        // null for empty payloads.
        if (raw != null && raw.Length > 0)
        {
            var text = Encoding.UTF8.GetString(raw);
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var paths = new List<string>();
            foreach (var line in lines.Skip(1))
            {
                // Skip the first line which is "copy" or "cut"
                if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    paths.Add(uri.LocalPath);
                }
            }
            // If the GNOME or KDE payload gives no file path, uri-list is still tried instead of
            // returning an empty result.
            if (paths.Count > 0)
                return paths.ToArray();
        }

        // Fallback: text/uri-list
        raw = GetData("text/uri-list");
        if (raw != null && raw.Length > 0)
        {
            var text = Encoding.UTF8.GetString(raw);
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var paths = new List<string>();
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    paths.Add(uri.LocalPath);
                }
            }
            if (paths.Count > 0)
                return paths.ToArray();
        }

        // Returns null, never an empty array, when no source yields a path.
        return null;
    }

    private string[]? AvailableFormats()
    {
        var result = Call<FormatsResult>("dekutron-clipboard-availableFormats");
        // Null on failure, which ContainsFormat and HasImage treat as having no list and so move
        // on to their fallbacks.
        return result?.Success == true ? result.Formats : null;
    }
}
