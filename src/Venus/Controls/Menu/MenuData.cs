namespace Venus.Controls.Menu;

/// <summary>One entry of an in-page menu.</summary>
public class MenuItem
{
    public MenuItem(string label, string id)
    {
        Label = label;
        Id = id;
    }

    public string Label { get; set; }
    public string Id { get; }
    public bool IsEnabled { get; set; } = true;
    public bool IsChecked { get; set; }
    /// <summary>The command the item runs; disposed with its MenuData.</summary>
    public CommandBase? Command { get; set; }
    /// <summary>Run on click after the command, if any.</summary>
    public Func<Task>? OnClickAsync { get; set; }
    /// <summary>Id of a custom fragment rendered in place of the item (see MenuListControl.GetCustomRenderFragmentFunc).</summary>
    public string? CustomRenderFragmentId { get; set; }
    /// <summary>Items of a submenu, shown under this item's label.</summary>
    public List<MenuItem>? Children { get; set; }
}

/// <summary>The items of one menu as built for the current state. Disposing it disposes the items' commands.</summary>
public class MenuData : IDisposable
{
    public MenuData(List<MenuItem> items)
    {
        Items = items;
    }

    public List<MenuItem> Items { get; }

    public void Dispose()
    {
        DisposeCommands(Items);
    }

    private static void DisposeCommands(List<MenuItem> items)
    {
        foreach (var item in items)
        {
            item.Command?.Dispose();
            item.Command = null;
            if (item.Children != null)
                DisposeCommands(item.Children);
        }
    }
}
