/*
 * Keeps its own URL history for an iframe, apart from navigation inside the iframe, and renders
 * only the entry at the current index. Every navigation first awaits all OnNavigatingEvent
 * handlers, then changes the history, re-renders and raises OnNavigatedEvent. Public methods post
 * their work through InvokeAsync and do not wait for it. The view manager sets its own hidden flag
 * and the destroyed state, independently of the caller's SetHidden.
 */
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using VulcanShared.Services;

namespace Dekutron.WebEmbed;

/// <summary>
/// Shows web content inside a tab's page (an iframe here) with its own back/forward history. The
/// view registers with ElectronBrowserViewManager under its tab, which hides it with the tab and
/// destroys it when the tab closes.
/// </summary>
public class ElectronWebEmbedControl : ComponentBase, IDisposable
{
    [Inject] private ElectronBrowserViewManager BrowserViewManager { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;

    [Parameter] public string? Source { get; set; }
    [Parameter] public string? Classes { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public bool IgnoreOverlay { get; set; }

    public event EventHandler<WebNavigatedEventArgs>? OnNavigatedEvent;
    public event Func<object?, WebNavigatingEventArgs, Task>? OnNavigatingEvent;

    private readonly List<string> _history = new();
    private int _index = -1;
    private string? _lastSource;
    private bool _hidden;
    private bool _hiddenByHost;
    private bool _destroyed;
    private int _reloadCount;
    private Guid _parentTabId;

    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index >= 0 && _index < _history.Count - 1;

    private string? CurrentUrl => _index >= 0 ? _history[_index] : null;

    protected override void OnInitialized()
    {
        _parentTabId = TabState.TabId;
        BrowserViewManager.Register(_parentTabId, this);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Only a change to a non-empty Source navigates. Back, forward and Navigate leave
        // _lastSource as it was, so setting Source again to the same value does nothing.
        if (!string.IsNullOrEmpty(Source) && Source != _lastSource)
        {
            _lastSource = Source;
            await NavigateToAsync(Source);
        }
    }

    public void GoBack()
    {
        if (CanGoBack)
        {
            _ = InvokeAsync(() => MoveAsync(-1));
        }
    }

    public void GoForward()
    {
        if (CanGoForward)
        {
            _ = InvokeAsync(() => MoveAsync(1));
        }
    }

    public void Reload()
    {
        _ = InvokeAsync(() =>
        {
            // Bumping the count changes the iframe's key, so the renderer discards the element and
            // creates a new one, which loads the URL afresh.
            _reloadCount++;
            StateHasChanged();
        });
    }

    public void Navigate(string url) => _ = InvokeAsync(() => NavigateToAsync(url));

    public void SetHidden(bool hidden)
    {
        _hidden = hidden;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>Hidden by the view manager (tab hidden, system asleep), apart from the caller's SetHidden.</summary>
    internal void SetHiddenByHost(bool hidden)
    {
        _hiddenByHost = hidden;
        _ = InvokeAsync(StateHasChanged);
    }

    internal void Destroy()
    {
        _destroyed = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task MoveAsync(int step)
    {
        await RaiseNavigatingAsync();
        _index += step;
        StateHasChanged();
        OnNavigatedEvent?.Invoke(this, new WebNavigatedEventArgs());
    }

    private async Task NavigateToAsync(string url)
    {
        if (_destroyed)
        {
            return;
        }
        await RaiseNavigatingAsync();
        // Forward entries are dropped before the new URL is appended. With an empty history,
        // _index is -1, so RemoveRange(0, 0) removes nothing.
        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(url);
        _index = _history.Count - 1;
        StateHasChanged();
        OnNavigatedEvent?.Invoke(this, new WebNavigatedEventArgs());
    }

    /// <summary>Awaits every navigating handler before the navigation happens.</summary>
    private async Task RaiseNavigatingAsync()
    {
        if (OnNavigatingEvent != null)
        {
            var args = new WebNavigatingEventArgs();
            // Handlers run one at a time, each awaited before the next, and share one args object.
            // An exception stops the navigation before the history changes.
            foreach (Func<object?, WebNavigatingEventArgs, Task> handler in OnNavigatingEvent.GetInvocationList())
            {
                await handler(this, args);
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_destroyed || CurrentUrl == null)
        {
            return;
        }
        // Hiding appends display:none to the caller's style instead of removing the iframe, so the
        // page inside stays loaded. Either flag is enough to hide it.
        var style = _hidden || _hiddenByHost ? $"{Style};display:none" : Style;
        builder.OpenElement(0, "iframe");
        builder.SetKey(_reloadCount);
        builder.AddAttribute(1, "src", CurrentUrl);
        builder.AddAttribute(2, "class", Classes);
        builder.AddAttribute(3, "style", style);
        builder.AddAttribute(4, "data-ignore-overlay", IgnoreOverlay);
        builder.CloseElement();
    }

    public void Dispose() => BrowserViewManager.Unregister(_parentTabId, this);
}
