/*
 * Keeps a list of visited paths and an index into it, fed by the navigation manager's
 * LocationChanged from construction until Dispose. GoBack and GoForward navigate to a stored path
 * under a flag that stops the handler from recording it. Every change to the list or index raises
 * NavigationStateChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace VulcanShared.Services;

/// <summary>Back/forward history of one circuit's page locations.</summary>
public class PageHistory : IDisposable
{
    private readonly NavigationManager _navigationManager;
    private readonly List<string> _locations = [];
    private int _index = -1;
    private bool _navigatingInHistory;

    public PageHistory(NavigationManager navigationManager)
    {
        _navigationManager = navigationManager;
        _navigationManager.LocationChanged += OnLocationChanged;
    }

    public event Action? NavigationStateChanged;

    public void SetInitialLocation(string location)
    {
        _locations.Clear();
        _locations.Add(location);
        _index = 0;
        NavigationStateChanged?.Invoke();
    }

    public bool CanGoBack() => _index > 0;

    /// <summary>
    /// With no entries (_index of -1), neither direction is possible.
    /// </summary>
    public bool CanGoForward() => _index >= 0 && _index < _locations.Count - 1;

    public void GoBack()
    {
        if (CanGoBack())
            MoveTo(_index - 1);
    }

    public void GoForward()
    {
        if (CanGoForward())
            MoveTo(_index + 1);
    }

    private void MoveTo(int index)
    {
        _index = index;
        // The index moves before navigating. While NavigateTo runs, the flag makes
        // OnLocationChanged ignore any location change raised, and the finally clears the flag
        // even if navigation throws.
        _navigatingInHistory = true;
        try
        {
            _navigationManager.NavigateTo(_locations[index]);
        }
        finally
        {
            _navigatingInHistory = false;
        }
        NavigationStateChanged?.Invoke();
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Only the path is stored. For example, "/a?x=1" followed by "/a?y=2" adds no entry, and a
        // repeat of the current path is ignored.
        var path = new Uri(e.Location).AbsolutePath;
        if (_navigatingInHistory || (_index >= 0 && _locations[_index] == path))
            return;

        // A new location drops the forward entries.
        if (_index < _locations.Count - 1)
            _locations.RemoveRange(_index + 1, _locations.Count - _index - 1);
        _locations.Add(path);
        _index = _locations.Count - 1;
        NavigationStateChanged?.Invoke();
    }

    public void Dispose() => _navigationManager.LocationChanged -= OnLocationChanged;
}
