using System.Text;

namespace Dekutron.Services;

/// <summary>
/// Clipboard for Windows, after ElectronNativeClipboard (same host calls); only file lists differ:
/// Explorer's copied files are read from the "FileNameW" format (UTF-16, NUL-separated paths).
/// </summary>
public class WindowsNativeClipboard : ElectronNativeClipboard, INativeClipboard
{
    private const string FileNameFormat = "FileNameW";

    public new bool HasFiles() => GetFilePaths() is { Length: > 0 };

    public new string[]? GetFilePaths()
    {
        var raw = GetData(FileNameFormat);
        if (raw == null || raw.Length == 0)
        {
            return null;
        }
        var paths = Encoding.Unicode.GetString(raw)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => File.Exists(p) || Directory.Exists(p))
            .ToArray();
        return paths.Length > 0 ? paths : null;
    }
}
