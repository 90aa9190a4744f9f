namespace Venus.Model;

/// <summary>A heading of an exported note. A class, not a record: it is used as a dictionary key by identity.</summary>
public class HeadingInfo
{
    /// <summary>The id attribute of the heading element in the exported HTML.</summary>
    public string Id { get; set; } = "";
    public string? Text { get; set; }
    /// <summary>1 for h1 ... 6 for h6.</summary>
    public int Level { get; set; } = 1;
    public bool IncludeInBookmarks { get; set; } = true;
}

public enum NoteExportStage
{
    Rendering,
    Writing
}

public record NoteExportProgress(NoteExportStage Stage, int Percent);

public enum PageNumberLocation
{
    None,
    BottomCenter,
    BottomRight,
    /// <summary>Bottom, alternating right (odd pages) and left (even pages).</summary>
    BottomAlt,
    TopCenter,
    /// <summary>Top, alternating right (odd pages) and left (even pages).</summary>
    TopAlt
}

/// <summary>Options of a PDF export of notes. Margins are in inches.</summary>
public class NoteExportOptions
{
    public List<HeadingInfo>? Headings { get; set; }
    public bool GenerateBookmarks { get; set; }
    /// <summary>Page background as #rrggbb, or null for none.</summary>
    public string? BackgroundColor { get; set; }
    /// <summary>Colour of the page numbers as #rrggbb.</summary>
    public string? TextColor { get; set; }
    public string? FontFamily { get; set; }
    public PageNumberLocation PageNumberLocation { get; set; } = PageNumberLocation.None;
    /// <summary>Paper size name as the host knows it (A4, Letter, ...).</summary>
    public string? PageSize { get; set; }
    public bool Landscape { get; set; }
    public double MarginTop { get; set; } = 0.5;
    public double MarginRight { get; set; } = 0.5;
    public double MarginBottom { get; set; } = 0.5;
    public double MarginLeft { get; set; } = 0.5;
    public double Scale { get; set; } = 1;
    public bool PrintBackground { get; set; } = true;
}
