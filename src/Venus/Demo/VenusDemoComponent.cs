/*
 * A demo page with a button that opens a Popover at the point of the click. Inside the popover is
 * a MenuListControl bound to a fixed three-item MenuData. Clicking an item records its id, hides
 * the popover and re-renders this page, so the paragraph shows the id. The popover reference is
 * captured during rendering, so it is null until the first render has finished.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;
using Venus.Controls.Menu;

namespace Venus.Demo;

/// <summary>Sample page of the UI controls: a button that opens a popover with a small menu.</summary>
public class VenusDemoComponent : ComponentBase
{
    /// <summary>
    /// Filled in by AddComponentReferenceCapture. Every use goes through a null-conditional call,
    /// so a click that arrives before the capture does nothing.
    /// </summary>
    private Popover? _popover;
    private string _lastClicked = "";
    /// <summary>
    /// The third item is disabled, so MenuListControl ignores clicks on it and the text never shows
    /// its id.
    /// </summary>
    private readonly MenuData _menuData = new([new MenuItem("First item", "demo-1"), new MenuItem("Second item", "demo-2"),
        new MenuItem("Disabled item", "demo-3") { IsEnabled = false }]);

    private Task OnMenuItemClickedAsync(string id)
    {
        _lastClicked = id;
        _popover?.Hide();
        // This callback is a plain Func, not an EventCallback bound to this component, so the page
        // does not re-render by itself. Without this call the clicked id would not appear.
        StateHasChanged();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "venus-demo p-4");
        builder.AddMarkupContent(2, "<h1>Controls</h1>");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
            e => _popover?.Show(e.ClientX, e.ClientY)));
        builder.AddContent(5, "Open menu");
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddContent(7, string.IsNullOrEmpty(_lastClicked) ? "No item clicked yet." : $"Clicked: {_lastClicked}");
        builder.CloseElement();
        builder.OpenComponent<Popover>(8);
        // The popover's child content is a fragment built inline. Sequence numbers 10 to 12 belong
        // to the fragment's own builder.
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MenuListControl>(10);
            b.AddComponentParameter(11, "MenuData", _menuData);
            b.AddComponentParameter(12, "OnMenuItemClickedAsync", new Func<string, Task>(OnMenuItemClickedAsync));
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(13, v => _popover = (Popover)v);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
