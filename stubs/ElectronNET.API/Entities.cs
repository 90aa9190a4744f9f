// Stand-in for the Electron host (Electron.NET API): the entity types the project sets and reads.
// Only the members the project uses are here; defaults follow Electron's where the project relies on them.

namespace ElectronNET.API.Entities;

public class BrowserWindowOptions
{
    /// <summary>Left edge; null (with Y null) centres the window on the primary work area.</summary>
    public int? X { get; set; }
    public int? Y { get; set; }
    public int Width { get; set; } = 800;
    public int Height { get; set; } = 600;
    public int MinWidth { get; set; }
    public bool Center { get; set; }
    public string? Title { get; set; }
    public bool Show { get; set; } = true;
    public bool Frame { get; set; } = true;
    public bool Transparent { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Movable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Closable { get; set; } = true;
    public bool Focusable { get; set; } = true;
    public bool AlwaysOnTop { get; set; }
    public bool SkipTaskbar { get; set; }
    public bool HasShadow { get; set; } = true;
    public string? Icon { get; set; }
    public bool IsRunningBlazor { get; set; }
    public TitleBarStyle? TitleBarStyle { get; set; }
    public TitleBarOverlay? TitleBarOverlay { get; set; }
    public Point? TrafficLightPosition { get; set; }
    public WebPreferences? WebPreferences { get; set; }
}

public class WebPreferences
{
    public bool NodeIntegration { get; set; }
    public bool ContextIsolation { get; set; } = true;
    public bool BackgroundThrottling { get; set; } = true;
}

public enum TitleBarStyle
{
    hidden,
    hiddenInset
}

public class TitleBarOverlay
{
    public string? Color { get; set; }
    public string? SymbolColor { get; set; }
    public int Height { get; set; }
}

public class Point
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class Size
{
    public int Width { get; set; }
    public int Height { get; set; }
}

public class Rectangle
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    internal Rectangle Copy() => new() { X = X, Y = Y, Width = Width, Height = Height };

    internal bool Contains(double x, double y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
}

public class Display
{
    public Rectangle WorkArea { get; set; } = new();
    public Size WorkAreaSize { get; set; } = new();
}

public enum MenuType
{
    normal,
    separator,
    submenu,
    checkbox,
    radio
}

public enum MenuRole
{
    services,
    hide,
    hideOthers,
    unhide,
    cut,
    copy,
    paste,
    selectAll,
    minimize,
    zoom,
    front
}

public class MenuItem
{
    public string? Label { get; set; }
    public MenuType Type { get; set; }
    public MenuRole? Role { get; set; }
    public MenuItem[]? Submenu { get; set; }
    public string? Icon { get; set; }
    public Action? Click { get; set; }
    public bool Checked { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public string? Accelerator { get; set; }
    /// <summary>False shows the accelerator in the menu without making it a key binding.</summary>
    public bool? RegisterAccelerator { get; set; }
}

public class NotificationOptions
{
    public NotificationOptions(string title, string body)
    {
        Title = title;
        Body = body;
    }

    public string Title { get; set; }
    public string Body { get; set; }
    public bool Silent { get; set; }
    public Action? OnClick { get; set; }
}

public class PrinterInfo
{
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public bool IsDefault { get; set; }
}

public class UpdateInfo
{
    public string Version { get; set; } = "";
}

public class UpdateCheckResult
{
    /// <summary>The newer version the feed offers, or null when there is none.</summary>
    public UpdateInfo? UpdateInfo { get; set; }
}

public class ProgressInfo
{
    public double Percent { get; set; }
}

public enum OpenDialogProperty
{
    openFile,
    openDirectory,
    multiSelections
}

public class OpenDialogOptions
{
    public string? DefaultPath { get; set; }
    public OpenDialogProperty[]? Properties { get; set; }
}

public class SaveDialogOptions
{
    public string? Title { get; set; }
    public string? DefaultPath { get; set; }
    public FileFilter[]? Filters { get; set; }
}

public class FileFilter
{
    public string? Name { get; set; }
    public string[]? Extensions { get; set; }
}

/// <summary>The argument of App.WillQuit.</summary>
public class QuitEventArgs
{
}
