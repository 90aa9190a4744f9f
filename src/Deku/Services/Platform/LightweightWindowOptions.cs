namespace Deku.Services.Platform;

/// <summary>
/// Options of a small popup window that shows a single component. X and Y null mean centred.
/// </summary>
public class LightweightWindowOptions
{
    public int Width { get; set; } = 400;
    public int Height { get; set; } = 300;
    public int? X { get; set; }
    public int? Y { get; set; }
    public bool Frameless { get; set; }
    public bool Transparent { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Movable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Closable { get; set; } = true;
    public bool SkipTaskbar { get; set; }
    public bool Focusable { get; set; } = true;
}
