using Microsoft.JSInterop;
using TheBrain.Sys;

namespace Venus.Services;

/// <summary>
/// Calls into the page's JS helper objects <c>window.venusUtils</c> and <c>window.keyboardJS</c>, and runs
/// work that needs JS interop once the circuit has rendered. Scoped: one per circuit.
/// </summary>
public class VenusJS
{
    private readonly IJSRuntime _jsRuntime;
    private readonly List<Func<Task>> _queuedActions = new();
    private bool _hasRendered;

    public VenusJS(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Runs the action after the next render. Before the circuit's first render JS interop is not available,
    /// so the action waits for it; afterwards it runs at once.
    /// </summary>
    public void QueueActionOnNextRender(Func<Task> action)
    {
        lock (_queuedActions)
        {
            if (!_hasRendered)
            {
                _queuedActions.Add(action);
                return;
            }
        }
        _ = action().EnableExceptionLogging("VenusJS.QueuedAction");
    }

    /// <summary>Called by JSModuleHelperWidget after each render: runs the queued actions.</summary>
    public async Task OnAfterRenderAsync()
    {
        List<Func<Task>> actions;
        lock (_queuedActions)
        {
            _hasRendered = true;
            actions = new List<Func<Task>>(_queuedActions);
            _queuedActions.Clear();
        }
        foreach (var action in actions)
        {
            await action();
        }
    }

    public ValueTask VenusUtilsInvokeVoidAsync(string identifier, params object?[] args) =>
        _jsRuntime.InvokeVoidAsync("venusUtils." + identifier, args);

    public ValueTask KeyboardJSInvokeVoidAsync(string identifier, params object?[] args) =>
        _jsRuntime.InvokeVoidAsync("keyboardJS." + identifier, args);

    public ValueTask<T> KeyboardJSInvokeAsync<T>(string identifier, params object?[] args) =>
        _jsRuntime.InvokeAsync<T>("keyboardJS." + identifier, args);
}
