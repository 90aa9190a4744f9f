using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Venus.Controls;

/// <summary>Reads the page's colour mode (the <c>dark</c> class on the root element) into the session.</summary>
public class VenusProbe : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private VenusSession VenusSession { get; set; } = null!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await GetIsDarkAsync();
    }

    public async Task GetIsDarkAsync()
    {
        var isDark = await JSRuntime.InvokeAsync<bool>("eval", "document.documentElement.classList.contains('dark')");
        await VenusSession.SetIsDarkAsync(isDark);
    }
}
