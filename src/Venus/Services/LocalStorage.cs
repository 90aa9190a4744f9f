using Microsoft.JSInterop;

namespace Venus.Services;

/// <summary>The browser's localStorage of the page the circuit runs in.</summary>
public class LocalStorage
{
    private readonly IJSRuntime _jsRuntime;

    public LocalStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public ValueTask SetAsync(string key, string value) => _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, value);

    public ValueTask RemoveAsync(string key) => _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
}
