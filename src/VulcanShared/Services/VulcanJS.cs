using Microsoft.JSInterop;

namespace VulcanShared.Services;

/// <summary>Calls into the shared library's page scripts.</summary>
public class VulcanJS
{
    private readonly IJSRuntime _js;

    public VulcanJS(IJSRuntime js) => _js = js;

    /// <summary>
    /// Calls <c>window.vulcanGestureRecognizer.&lt;identifier&gt;(args)</c> (swipe gestures). A page without a live
    /// script connection (statically prerendered, or its circuit gone) has no recognizer, so there is nothing to call.
    /// </summary>
    public async ValueTask GestureRecognizerJSInvokeVoidAsync(string identifier, params object[] args)
    {
        try
        {
            await _js.InvokeVoidAsync($"vulcanGestureRecognizer.{identifier}", args);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JSDisconnectedException)
        {
        }
    }
}
