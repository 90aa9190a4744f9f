/*
 * Shows the logo and a single reason the app did not start, read from the startup service at each
 * render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Controls;

namespace Deku.Services.Controls;

/// <summary>Explains why the app did not start: another instance runs, this release has expired, or this version is blocked.</summary>
public class NotStartedControl : ComponentBase
{
    [Inject] private IAppStartup Startup { get; set; } = null!;

    /// <summary>
    /// Checked in this order, so the first true flag wins: a running instance outranks expiry, and
    /// expiry outranks a block. A blocked version shows its rule's message when there is one and
    /// the default text otherwise; with no flag set, the generic text shows.
    /// </summary>
    private string Reason =>
        Startup.AnotherInstanceIsRunning ? "The app is already running. Switch to the open window, or close it and start again."
        : Startup.AppIsExpired ? "This release has expired. Install the current version to continue."
        : Startup.IsVersionBlocked ? Startup.BlockedRule?.Message ?? "This version can no longer be used. Install the current version to continue."
        : "The app could not start.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "not-started flex flex-col items-center justify-center gap-4 p-8");
        builder.OpenComponent<TheBrainLogo>(2);
        builder.AddComponentParameter(3, "ShowFullLogoOnNarrowScreens", true);
        builder.CloseComponent();
        builder.OpenElement(4, "p");
        builder.AddContent(5, Reason);
        builder.CloseElement();
        builder.CloseElement();
    }
}
