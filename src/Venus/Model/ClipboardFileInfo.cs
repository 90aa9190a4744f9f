namespace Venus.Model;

/// <summary>A file or folder path found on the clipboard.</summary>
public record ClipboardFileInfo(string Path, bool IsDirectory);

/// <summary>Position and size of one title-bar widget, in CSS pixels of the toolbar page.</summary>
public class WidgetRectsData
{
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
