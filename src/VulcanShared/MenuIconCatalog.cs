namespace VulcanShared;

/// <summary>
/// Icon images of the native menu: <c>wwwroot/images/menu-icons/&lt;name&gt;.png</c> under the app folder, by icon
/// name (e.g. "plus", "circle-user") or by the command the item runs.
/// </summary>
public static class MenuIconCatalog
{
    private static readonly string IconDirectory = Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "menu-icons");

    private static readonly Dictionary<string, string> IconNameByCommand = new()
    {
        ["Brain.ImportBrain"] = "file-import",
        ["Brain.ExportBrain"] = "file-export",
        ["MainMenu.Edit.Undo"] = "rotate-left",
        ["MainMenu.Edit.Redo"] = "rotate-right",
        ["View.SetNavigationMode"] = "compass"
    };

    /// <summary>The icon file for a name, or null when there is none.</summary>
    public static string? GetIconPathForIconName(string iconName)
    {
        // Font Awesome style names may carry a family prefix ("fa-brands markdown").
        var name = iconName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (string.IsNullOrEmpty(name))
            return null;
        var path = Path.Combine(IconDirectory, name + ".png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The icon file for a command id, or null when the command has none.</summary>
    public static string? GetIconPathForCommand(string commandId)
        => IconNameByCommand.TryGetValue(commandId, out var iconName) ? GetIconPathForIconName(iconName) : null;
}
