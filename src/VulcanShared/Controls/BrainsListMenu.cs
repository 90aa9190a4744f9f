using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>The toolbar's brains popover: an entry that opens the brains list in the current tab.</summary>
public class BrainsListMenu : ComponentBase
{
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "menu-list brains-list-menu");
        builder.OpenElement(2, "li");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "menu-item");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () =>
            OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = "/brains", ForceUseCurrentTab = true })));
        builder.AddContent(6, "All brains");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
