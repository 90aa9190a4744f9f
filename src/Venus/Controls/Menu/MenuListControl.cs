/*
 * Builds a nested ul/li tree by hand from a list of menu items and sends each button click through
 * OnItemClickedAsync. Each render picks the list again: the MenuData items are used first, then
 * MenuItems, and if both are null an empty ul is rendered. Every item takes one of three shapes: a
 * fragment supplied by the caller, a header followed by a nested list of its children, or a
 * button. Nested lists come from RenderItems calling itself, so any depth of children renders with
 * the same code.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Menu;

/// <summary>
/// Renders menu items as a list: those of <see cref="MenuData"/>, or <see cref="MenuItems"/> when no MenuData is
/// given. A click runs the item's command and action, then reports the item id to OnMenuItemClickedAsync.
/// </summary>
public class MenuListControl : ComponentBase
{
    [Parameter] public MenuData? MenuData { get; set; }
    [Parameter] public List<MenuItem>? MenuItems { get; set; }
    [Parameter] public Func<string, RenderFragment>? GetCustomRenderFragmentFunc { get; set; }
    [Parameter] public Func<string, Task>? OnMenuItemClickedAsync { get; set; }

    /// <summary>
    /// The steps run in a fixed order: the item's command, then the item's own async handler, then
    /// the parent's callback. Each one is awaited before the next starts, so OnMenuItemClickedAsync
    /// runs only after the item's own work has finished. A disabled item returns at once, even
    /// though its button is also rendered disabled.
    /// </summary>
    private async Task OnItemClickedAsync(MenuItem item)
    {
        if (!item.IsEnabled)
            return;
        item.Command?.VerifyAndExecute();
        if (item.OnClickAsync != null)
            await item.OnClickAsync();
        if (OnMenuItemClickedAsync != null)
            await OnMenuItemClickedAsync(item.Id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Example: with MenuData null and MenuItems null, the empty collection is used and the
        // output is a bare ul with class menu-list.
        RenderItems(builder, MenuData?.Items ?? MenuItems ?? []);
    }

    private void RenderItems(RenderTreeBuilder builder, List<MenuItem> items)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "menu-list");
        foreach (var item in items)
        {
            builder.OpenElement(2, "li");
            // Keying the li by the item object ties each element to its item, so it stays matched
            // when items are added, removed or reordered.
            builder.SetKey(item);
            // A custom fragment is used only when the item has a fragment id and the lookup
            // function is set. An item with an id but no function falls through to the header or
            // button branch.
            if (item.CustomRenderFragmentId != null && GetCustomRenderFragmentFunc != null)
            {
                builder.AddContent(3, GetCustomRenderFragmentFunc(item.CustomRenderFragmentId));
            }
            else if (item.Children != null)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "menu-header");
                builder.AddContent(6, item.Label);
                builder.CloseElement();
                // The children are rendered inside a fragment that calls RenderItems again. The
                // fragment has its own builder frame, so the nested list can reuse the sequence
                // numbers 0 to 13 without clashing with the parent list.
                builder.AddContent(7, (RenderFragment)(b => RenderItems(b, item.Children)));
            }
            else
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "menu-item" + (item.IsChecked ? " checked" : ""));
                // Blazor leaves a boolean attribute out when its value is false, so an enabled
                // button has no disabled attribute at all.
                builder.AddAttribute(10, "disabled", !item.IsEnabled);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => OnItemClickedAsync(item)));
                if (item.IsChecked)
                    builder.AddMarkupContent(12, "<span class=\"menu-check\">&#10003;</span> ");
                builder.AddContent(13, item.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
