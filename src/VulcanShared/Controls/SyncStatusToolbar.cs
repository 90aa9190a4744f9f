using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>The sync status strip of a container; empty while no sync runs.</summary>
public class SyncStatusToolbar : ComponentBase
{
    [Parameter] public Guid ContainerId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sync-status-toolbar");
        builder.AddAttribute(2, "data-container-id", ContainerId.ToString());
        builder.CloseElement();
    }
}
