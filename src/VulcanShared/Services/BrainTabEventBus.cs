namespace VulcanShared.Services;

/// <summary>Asks every window's tab manager to refresh its tabs' brain names and icons.</summary>
public class BrainTabEventBus
{
    public event EventHandler? UpdateBrainTabsRequested;
}
