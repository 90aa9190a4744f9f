namespace Venus.Controls.AdvancedTabs;

/// <summary>What a dragged tab carries.</summary>
public class TabInfo
{
    /// <summary>Icon URL, relative ("/static/media/...") or absolute.</summary>
    public string? IconSource { get; set; }
}
