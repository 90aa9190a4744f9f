using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>
/// State of one brain tab. Registered per circuit; a circuit that shows an existing tab points its
/// own instance at the tab's state with <see cref="SetProxyTabState"/>, after which every member
/// reads and writes the tab's state.
/// </summary>
public class TabState
{
    private TabState? _proxy;
    private Guid _tabId;
    private Guid _activeThoughtId;
    private Guid? _focusedId;
    private string? _thoughtName;
    private bool _skipBrainAutoIndexingOnLoad;
    private List<BrainSetting>? _tabBrainSettingsOverrides;
    private Func<bool>? _isActiveTabFunc;

    public TabState()
    {
    }

    public TabState(Guid tabId, Guid activeThoughtId, List<BrainSetting>? tabBrainSettingsOverrides)
    {
        _tabId = tabId;
        _activeThoughtId = activeThoughtId;
        _tabBrainSettingsOverrides = tabBrainSettingsOverrides;
    }

    public Guid TabId => _proxy?.TabId ?? _tabId;

    /// <summary>True while the owning window shows this tab; a state without a tab counts as active.</summary>
    public bool IsActiveTab => _proxy?.IsActiveTab ?? _isActiveTabFunc?.Invoke() ?? true;

    public Guid ActiveThoughtId
    {
        get => _proxy?.ActiveThoughtId ?? _activeThoughtId;
        set { if (_proxy != null) _proxy.ActiveThoughtId = value; else _activeThoughtId = value; }
    }

    public Guid? FocusedId
    {
        get => _proxy != null ? _proxy.FocusedId : _focusedId;
        set { if (_proxy != null) _proxy.FocusedId = value; else _focusedId = value; }
    }

    public string? ThoughtName
    {
        get => _proxy != null ? _proxy.ThoughtName : _thoughtName;
        set { if (_proxy != null) _proxy.ThoughtName = value; else _thoughtName = value; }
    }

    public bool SkipBrainAutoIndexingOnLoad
    {
        get => _proxy?.SkipBrainAutoIndexingOnLoad ?? _skipBrainAutoIndexingOnLoad;
        set { if (_proxy != null) _proxy.SkipBrainAutoIndexingOnLoad = value; else _skipBrainAutoIndexingOnLoad = value; }
    }

    public List<BrainSetting>? TabBrainSettingsOverrides
    {
        get => _proxy != null ? _proxy.TabBrainSettingsOverrides : _tabBrainSettingsOverrides;
        set { if (_proxy != null) _proxy.TabBrainSettingsOverrides = value; else _tabBrainSettingsOverrides = value; }
    }

    public void SetIsActiveTabFunc(Func<bool> isActiveTab)
    {
        if (_proxy != null) _proxy.SetIsActiveTabFunc(isActiveTab); else _isActiveTabFunc = isActiveTab;
    }

    /// <summary>Takes over what a tab carries to another window: thought, focus, name and brain setting overrides.</summary>
    public void CopyTransferableStateFrom(TabState other)
    {
        ActiveThoughtId = other.ActiveThoughtId;
        FocusedId = other.FocusedId;
        ThoughtName = other.ThoughtName;
        TabBrainSettingsOverrides = other.TabBrainSettingsOverrides == null ? null : new List<BrainSetting>(other.TabBrainSettingsOverrides);
    }

    public void SetProxyTabState(TabState tabState)
    {
        // Never proxy onto itself (directly or through a chain).
        _proxy = ReferenceEquals(tabState.Resolve(), this) ? null : tabState;
    }

    private TabState Resolve() => _proxy?.Resolve() ?? this;
}
