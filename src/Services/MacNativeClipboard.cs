using System.Text;
using System.Xml.Linq;

namespace Dekutron.Services;

/// <summary>
/// Clipboard for macOS, after ElectronNativeClipboard (same host calls); only file lists differ:
/// Finder's copied files are read from "NSFilenamesPboardType" (a property list of paths), else
/// from the single "public.file-url".
/// </summary>
public class MacNativeClipboard : ElectronNativeClipboard, INativeClipboard
{
    public new bool HasFiles() => GetFilePaths() is { Length: > 0 };

    public new string[]? GetFilePaths()
    {
        var plist = GetData("NSFilenamesPboardType");
        if (plist is { Length: > 0 })
        {
            try
            {
                var paths = XDocument.Parse(Encoding.UTF8.GetString(plist))
                    .Descendants("string").Select(s => s.Value).Where(p => p.Length > 0).ToArray();
                if (paths.Length > 0)
                {
                    return paths;
                }
            }
            catch (System.Xml.XmlException)
            {
                // Not a property list: fall back to the file URL.
            }
        }
        var url = GetData("public.file-url");
        if (url is { Length: > 0 } && Uri.TryCreate(Encoding.UTF8.GetString(url).TrimEnd('\0'), UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return [uri.LocalPath];
        }
        return null;
    }
}
