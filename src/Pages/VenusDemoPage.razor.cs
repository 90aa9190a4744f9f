/*
 * Serves /venus by placing the Venus demo component inside a PageContainer, which itself sits
 * inside a DekutronContainer. Each layer is passed to its parent as that container's PageFragment.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Demo;
using VulcanShared.Pages;

namespace Dekutron.Pages;

[Route("/venus")]
public class VenusDemoPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DekutronContainer>(0);
        builder.AddAttribute(1, "PageFragment", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenComponent<PageContainer>(2);
            // This inner fragment is handed to PageContainer, which chooses where the demo
            // component appears.
            containerBuilder.AddAttribute(3, "PageFragment", (RenderFragment)(pageBuilder =>
            {
                pageBuilder.OpenComponent<VenusDemoComponent>(4);
                pageBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
