/*
 * Renders nothing when IsVisible is false. Otherwise it shows a full-height, centred container
 * holding the logo component, with the full logo forced on even on narrow screens.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>Full-screen logo shown while the app starts.</summary>
public class LogoSplashScreen : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "splash-screen flex items-center justify-center h-screen");
        builder.OpenComponent<TheBrainLogo>(2);
        builder.AddComponentParameter(3, "ShowFullLogoOnNarrowScreens", true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
