/*
 * Renders a heading and a pre block. The block holds Exception.ToString(), which includes the
 * type, message and stack trace, and the inline style wraps long lines. A null Title or Exception
 * leaves its element empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>Shows a title and the full text of an exception.</summary>
public class ShowExceptionWidget : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public Exception? Exception { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "exception-widget p-4");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "pre");
        builder.AddAttribute(5, "style", "white-space:pre-wrap");
        builder.AddContent(6, Exception?.ToString());
        builder.CloseElement();
        builder.CloseElement();
    }
}
