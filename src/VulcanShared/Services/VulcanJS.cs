using Microsoft.JSInterop;

namespace VulcanShared.Services;

/// <summary>Calls into the shared library's page scripts.</summary>
public class VulcanJS
{
    private readonly IJSRuntime _js;

    public VulcanJS(IJSRuntime js) => _js = js;

    /// <summary>Calls <c>window.vulcanGestureRecognizer.&lt;identifier&gt;(args)</c> (swipe gestures).</summary>
    public ValueTask GestureRecognizerJSInvokeVoidAsync(string identifier, params object[] args)
        => _js.InvokeVoidAsync($"vulcanGestureRecognizer.{identifier}", args);
}
