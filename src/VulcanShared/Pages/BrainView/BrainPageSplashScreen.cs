/*
 * Renders a fixed full-viewport cover with the centred logo while IsVisible is true, and renders
 * nothing otherwise, so hiding it removes the element rather than styling it away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Controls;

namespace VulcanShared.Pages.BrainView;

/// <summary>Full-screen cover shown while a tab's page loads.</summary>
public class BrainPageSplashScreen : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-page-splash fixed inset-0 flex items-center justify-center");
        builder.OpenElement(2, "img");
        builder.AddAttribute(3, "src", TheBrainLogoIcon.GetAddress(false, false));
        // An empty alt marks the logo as decorative, so screen readers skip it.
        builder.AddAttribute(4, "alt", "");
        builder.AddAttribute(5, "style", "height:4rem");
        builder.CloseElement();
        builder.CloseElement();
    }
}
