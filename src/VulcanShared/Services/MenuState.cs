namespace VulcanShared.Services;

// JSON payloads of the circuit messages between the content views and the native menu
// (menu-command-ids, menu-state-update).

/// <summary>The command ids and dynamic lists the native menu shows, sent to the content views.</summary>
public class MenuRegistration
{
    public List<string> CommandIds { get; set; } = [];
    public List<string> DynamicListIds { get; set; } = [];
    public List<string> VisibilityGatedCommandIds { get; set; } = [];
    public List<string> CheckableCommandIds { get; set; } = [];
    public List<string> EditorFocusGatedCommandIds { get; set; } = [];
}

public class MenuItemState
{
    public string Id { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public bool Checked { get; set; }
    public string? Title { get; set; }
}

/// <summary>One entry of a dynamic submenu (windows, pinned thoughts, types, tags ...).</summary>
public class DynamicMenuItem
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? IconPath { get; set; }
    public bool Checked { get; set; }
    public string? Signature { get; set; }
    public string? Action { get; set; }
}

public class MenuStateSnapshot
{
    public List<MenuItemState> Items { get; set; } = [];
    public Dictionary<string, List<DynamicMenuItem>>? Lists { get; set; }
    public string FocusKind { get; set; } = "";
    public bool? HasSelection { get; set; }
}
