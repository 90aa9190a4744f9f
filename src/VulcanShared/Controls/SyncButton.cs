/*
 * Renders a span holding one icon. The icon's class is "fa " followed by FAIcon, and the span's
 * tooltip is the name of the brain's status.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;

namespace VulcanShared.Controls;

/// <summary>The storage status icon of a brain in the brains list (local, remote or cloud).</summary>
public class SyncButton : ComponentBase
{
    [Parameter] public string? FAIcon { get; set; }
    [Parameter] public ExtendedBrainInfo? BrainInfo { get; set; }
    [Parameter] public bool DisableUploadDownloadAlerts { get; set; }
    [Parameter] public bool PromptForUploadAndDownlod { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sync-button");
        // A null BrainInfo gives a null title, and Blazor then leaves the attribute out.
        builder.AddAttribute(2, "title", BrainInfo?.BrainStatus.ToString());
        builder.OpenElement(3, "i");
        // With FAIcon null the class is just "fa".
        builder.AddAttribute(4, "class", "fa " + FAIcon);
        builder.CloseElement();
        builder.CloseElement();
    }
}
