namespace Dekutron.Services;

/// <summary>
/// Numeric values start at 0 for MainWindow and follow in declaration order; reordering changes the
/// values of the later members.
/// </summary>
public enum ElectronCircuitType
{
    MainWindow = 0,
    PoolView,
    Lightweight
}

/// <summary>
/// Clipboard contract for the platform layer. Format names follow the Windows clipboard names, such
/// as CF_HTML, CF_UNICODETEXT, CF_DIB and CF_HDROP. Getters report absence as null or an empty
/// array, as stated per member, and setters report failure by returning false.
/// </summary>
public interface INativeClipboard
{
    /// <summary>
    /// Sets the plain-text representation of the clipboard (CF_UNICODETEXT).
    /// </summary>
    bool SetText(string text);

    /// <summary>
    /// Retrieves the plain-text representation of the clipboard.
    /// </summary>
    string GetText();

    /// <summary>
    /// Sets raw bytes under an arbitrary format string.
    /// Predefined names (e.g. "CF_HTML", "CF_UNICODETEXT") are resolved; unknown ones are registered.
    /// Returns true on success.
    /// </summary>
    bool SetData(string formatId, byte[] data);

    /// <summary>
    /// Retrieves the raw bytes for a given format string.
    /// Returns null if the format is absent or unreadable.
    /// </summary>
    byte[] GetData(string formatId);

    /// <summary>
    /// Returns true if a given format is present in the clipboard.
    /// </summary>
    bool ContainsFormat(string formatId);

    /// <summary>
    /// Returns true if the clipboard contains a bitmap image (CF_DIB).
    /// </summary>
    bool HasImage();

    /// <summary>
    /// Returns the clipboard image as PNG-encoded bytes, or null if there is no image.
    /// </summary>
    byte[] GetImage();

    /// <summary>
    /// Sets the clipboard image (CF_DIB / CF_BITMAP) from a PNG or BMP file path.
    /// Returns true on success.
    /// </summary>
    bool SetImageFromFile(string filePath);

    /// <summary>
    /// Sets the clipboard image (CF_DIB / CF_BITMAP) from raw PNG bytes.
    /// Returns true on success.
    /// </summary>
    bool SetImageFromBytes(byte[] pngData);

    /// <summary>
    /// Clears the clipboard. Returns true on success.
    /// </summary>
    bool Clear();

    /// <summary>
    /// Atomic plain-text + rich-HTML write (equivalent to SetText + SetData("CF_HTML",...) in one round-trip).
    /// </summary>
    bool SetTextAndHtml(string text, string html);

    /// <summary>
    /// Atomic plain-text + rich-HTML + custom-format write (sets all three in one round-trip).
    /// </summary>
    bool SetAllFormats(string text, string html, string customFormat, byte[] customData);

    /// <summary>
    /// Returns true if the clipboard contains one or more files (CF_HDROP).
    /// </summary>
    bool HasFiles();

    /// <summary>
    /// Returns the list of file paths in the clipboard, or an empty array.
    /// </summary>
    string[] GetFilePaths();
}
