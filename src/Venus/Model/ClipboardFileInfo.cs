namespace Venus.Model;

/// <summary>A file or folder path found on the clipboard.</summary>
public record ClipboardFileInfo(string Path, bool IsDirectory);

/// <summary>Position and size of one title-bar widget, in CSS pixels of the toolbar page.</summary>
public class WidgetRectsData
{
}
