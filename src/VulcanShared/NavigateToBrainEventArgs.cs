namespace VulcanShared;

/// <summary>A request to show a route (brain, thought, brains list) in the current or a new tab.</summary>
public class NavigateToBrainEventArgs : EventArgs
{
    public string Route { get; set; } = "/";
    public bool ForceUseCurrentTab { get; set; }
    public bool SkipAutoIndexOnLoad { get; set; }
}
