/*
 * Renders a static centered panel showing the ComponentName and WindowId parameters, plus Message
 * when it is present. It builds the render tree by hand instead of from Razor markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dekutron.Components;

/// <summary>
/// Minimal test component for a lightweight window.
/// Renders directly and skips all tab and pool infrastructure.
/// </summary>
public class LightweightTestComponent : ComponentBase
{
    [Parameter]
    public string ComponentName { get; set; } = "LightweightTestComponent";

    [Parameter]
    public int WindowId { get; set; }

    [Parameter]
    public string? Message { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hard-coded literals so the renderer's diff can match frames between
        // renders. They must stay unique and in source order, including the ones inside the
        // conditional block.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 20px; text-align: center; font-family: sans-serif;");
        builder.AddMarkupContent(2, "<h2 style=\"margin: 0 0 16px 0; color: #4a9eff;\">Lightweight Window Test</h2>\n    ");

        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "style", "color: #888;");
        builder.AddContent(5, "Component: ");
        builder.AddContent(6, ComponentName);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "style", "color: #888;");
        builder.AddContent(10, "Window ID: ");
        builder.AddContent(11, WindowId);
        builder.CloseElement();

        // A null or empty Message leaves out the whole paragraph, so only frames 12 to 15 come and
        // go between renders. With Message "hi", the line reads "Message: hi".
        if (!string.IsNullOrEmpty(Message))
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "style", "color: #aaa;");
            builder.AddContent(14, "Message: ");
            builder.AddContent(15, Message);
            builder.CloseElement();
        }

        builder.AddMarkupContent(16, "<p style=\"margin-top: 20px; color: #666; font-size: 12px;\">\n        This window skips all tab/pool infrastructure.\n    </p>");
        builder.CloseElement();
    }
}
