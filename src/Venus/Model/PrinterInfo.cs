/*
 * Plain data holders. One describes a printer by its name and display name and whether it is the
 * default. The other holds note-printing options, whose defaults are half-inch margins, scale 1,
 * colour with backgrounds, and one copy.
 */
namespace Venus.Model;

public class PrinterInfo
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsDefault { get; set; }
}

/// <summary>Options of printing notes. Margins are in inches.</summary>
public class NotePrintOptions
{
    /// <summary>Null prints to the default printer.</summary>
    public string? PrinterName { get; set; }
    public string? PageSize { get; set; }
    public bool Landscape { get; set; }
    public double MarginTop { get; set; } = 0.5;
    public double MarginRight { get; set; } = 0.5;
    public double MarginBottom { get; set; } = 0.5;
    public double MarginLeft { get; set; } = 0.5;
    public double Scale { get; set; } = 1;
    public bool PrintBackground { get; set; } = true;
    public bool Color { get; set; } = true;
    public int Copies { get; set; } = 1;
}
