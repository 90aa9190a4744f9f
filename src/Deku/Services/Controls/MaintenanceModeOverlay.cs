/*
 * A full-screen overlay driven entirely by its parameters. When hidden it renders nothing;
 * otherwise it shows the message with either a progress bar or, once IsCompleted is set, an Exit
 * button that invokes OnExitClicked. It keeps no state, so the parent updates it by passing new
 * values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace Deku.Services.Controls;

/// <summary>Covers the page during maintenance (e.g. an update): message and progress, then an exit button once completed.</summary>
public class MaintenanceModeOverlay : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public bool IsCompleted { get; set; }
    [Parameter] public string? Message { get; set; }
    /// <summary>Progress in percent, 0-100.</summary>
    [Parameter] public double ProgressValue { get; set; }
    [Parameter] public EventCallback OnExitClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "maintenance-overlay fixed inset-0 flex flex-col items-center justify-center gap-4");
        builder.OpenElement(2, "p");
        builder.AddContent(3, Message);
        builder.CloseElement();
        // The bar and the Exit button are never shown together; completion replaces the bar.
        if (IsCompleted)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "onclick", OnExitClicked);
            builder.AddContent(6, "Exit");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "progress");
            builder.AddAttribute(8, "max", "100");
            // Values outside the bar's range are pinned to it: 140 shows full and -5 shows empty.
            builder.AddAttribute(9, "value", Math.Clamp(ProgressValue, 0, 100).ToCss());
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
