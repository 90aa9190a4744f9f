using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Controls;

namespace VulcanShared.Pages;

/// <summary>Shown to a user who is not signed in and may not work offline: the logo and a way to sign in.</summary>
public class WelcomePage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "welcome-page flex flex-col items-center justify-center h-screen gap-4");
        builder.OpenComponent<TheBrainLogo>(2);
        builder.AddComponentParameter(3, "ShowFullLogoOnNarrowScreens", true);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<p>Welcome. Sign in to open your brains.</p>");
        builder.AddMarkupContent(5, "<a class=\"button\" href=\"/login\">Sign in</a>");
        builder.CloseElement();
    }
}
