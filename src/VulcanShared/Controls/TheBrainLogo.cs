/*
 * Renders an icon image with the app name beside it. The name's CSS classes decide whether it
 * shows: with the flag off, it is hidden on small screens and shown inline from the sm breakpoint
 * up.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>The logo: icon and name; on narrow screens only the icon unless ShowFullLogoOnNarrowScreens.</summary>
public class TheBrainLogo : ComponentBase
{
    [Parameter] public bool ShowFullLogoOnNarrowScreens { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-logo flex items-center gap-2");
        builder.OpenElement(2, "img");
        builder.AddAttribute(3, "src", TheBrainLogoIcon.GetAddress(false, false));
        // An empty alt marks the image as decorative, and the name text next to it already gives
        // the label.
        builder.AddAttribute(4, "alt", "");
        builder.AddAttribute(5, "style", "height:2rem");
        builder.CloseElement();
        builder.OpenElement(6, "span");
        // Example: with ShowFullLogoOnNarrowScreens true, the class is just text-xl, so the name
        // shows at every width.
        builder.AddAttribute(7, "class", ShowFullLogoOnNarrowScreens ? "text-xl" : "text-xl hidden sm:inline");
        builder.AddContent(8, "Dekutron");
        builder.CloseElement();
        builder.CloseElement();
    }
}
