using Microsoft.AspNetCore.Components;
using Venus.Services;

namespace Venus.Controls;

/// <summary>Renders nothing; after each render of its page it runs the JS work queued on <see cref="VenusJS"/>.</summary>
public class JSModuleHelperWidget : ComponentBase
{
    [Inject] private VenusJS VenusJS { get; set; } = null!;

    protected override Task OnAfterRenderAsync(bool firstRender) => VenusJS.OnAfterRenderAsync();
}
