using Dekutron.Services;

namespace VulcanShared;

/// <summary>
/// Icon images of the native menu, by icon name (e.g. "plus", "circle-user") or by the command the item runs: the
/// icon's symbol (the same kind of stand-in symbols the page styles give the icon classes) drawn once to a PNG in
/// the menu-icon folder under the temp folder by <see cref="MenuThoughtImageRenderer"/>.
/// </summary>
public static class MenuIconCatalog
{
    private const int IconSize = 16;
    private static readonly string IconDirectory = Path.Combine(Path.GetTempPath(), "thebrain-menu-icons");
    private static readonly object Gate = new();

    private static readonly Dictionary<string, string> IconNameByCommand = new()
    {
        ["Brain.ImportBrain"] = "file-import",
        ["Brain.ExportBrain"] = "file-export",
        ["MainMenu.Edit.Undo"] = "rotate-left",
        ["MainMenu.Edit.Redo"] = "rotate-right",
        ["View.SetNavigationMode"] = "compass"
    };

    private static readonly Dictionary<string, string> SymbolByIconName = new()
    {
        ["plus"] = "+", ["circle-user"] = "\u263A", ["file-import"] = "\u2193", ["file-export"] = "\u2191",
        ["rotate-left"] = "\u21BA", ["rotate-right"] = "\u21BB", ["paragraph"] = "\u00B6", ["table"] = "\u25A6",
        ["list-tree"] = "\u2261", ["copy"] = "\u2750", ["compass"] = "\u25CE", ["diagram-project"] = "\u25C8",
        ["table-columns"] = "\u25A5", ["text-height"] = "\u2195", ["arrow-down-short-wide"] = "\u21E3",
        ["toolbox"] = "\u25A4", ["link"] = "\u221E", ["image"] = "\u25A3", ["share-nodes"] = "\u22C8",
        ["paperclip"] = "\u2282", ["tag"] = "\u25C7"
    };

    /// <summary>The icon file for a name, or null when the name has no symbol.</summary>
    public static string? GetIconPathForIconName(string iconName)
    {
        // Font Awesome style names may carry a family prefix ("fa-brands markdown").
        var name = iconName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Replace("fa-", "");
        if (name == null || !SymbolByIconName.TryGetValue(name, out var symbol))
            return null;
        var path = Path.Combine(IconDirectory, "symbol-" + name + ".png");
        lock (Gate)
        {
            // The symbol in black on a transparent box, drawn the way the menu's thought initials are.
            if (!File.Exists(path))
                MenuThoughtImageRenderer.Render(path, symbol, (0, 0, 0, 0), (0, 0, 0, 255), kindCode: 0, active: false,
                    sourceBytes: null, indentLevel: 0, IconSize);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>The icon file for a command id, or null when the command has none.</summary>
    public static string? GetIconPathForCommand(string commandId)
        => IconNameByCommand.TryGetValue(commandId, out var iconName) ? GetIconPathForIconName(iconName) : null;
}
