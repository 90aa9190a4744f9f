/*
 * Shows child content in a fixed-position window over a full-screen backdrop. Show stores the
 * position and measuring flag. SetVisible then re-renders through InvokeAsync, so it can be called
 * off the renderer's context, and raises OnVisibilityChanged only when visibility flips.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace Venus.Controls;

/// <summary>
/// A floating panel at a page position. A click outside it closes it. Shown right-anchored, it stays
/// invisible (but laid out, so it can be measured) until shown again at its final position.
/// </summary>
public class Popover : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback<bool> OnVisibilityChanged { get; set; }

    private bool _isVisible;
    private bool _isMeasuring;
    private double _x;
    private double _y;

    public void Show(double x, double y, bool anchorRight = false)
    {
        _x = x;
        _y = y;
        // Every Show resets this, so only a call with anchorRight false makes the window visible.
        _isMeasuring = anchorRight;
        SetVisible(true);
    }

    public void Hide() => SetVisible(false);

    private void SetVisible(bool visible)
    {
        // Taken before the field changes, so showing an already visible popover only moves it and
        // raises no callback.
        bool changed = _isVisible != visible;
        _isVisible = visible;
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            if (changed)
                await OnVisibilityChanged.InvokeAsync(visible);
        });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "popup-backdrop");
        builder.AddAttribute(2, "style", "position:fixed;inset:0;z-index:1000;");
        // The window sits above this backdrop (z-index 1001 vs 1000), so clicks inside the window
        // don't hide it.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, Hide));
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "popup-window");
        builder.AddAttribute(6, "style",
            $"position:fixed;left:{_x.ToCss()}px;top:{_y.ToCss()}px;z-index:1001;" + (_isMeasuring ? "visibility:hidden;" : ""));
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}
