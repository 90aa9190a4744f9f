namespace Keza.View;

/// <summary>An sRGB colour with 0-255 channels.</summary>
public readonly record struct ThemeColor(int Red, int Green, int Blue);

/// <summary>The colours of a visual theme that the window chrome follows.</summary>
public class Theme
{
    public ThemeColor BackgroundColor { get; set; }
    public ThemeColor TextColor { get; set; }
}
