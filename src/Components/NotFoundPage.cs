using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dekutron.Components;

/// <summary>What the router shows for an address that no page of this assembly has.</summary>
[Route("/not-found")]
public class NotFoundPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "not-found");
        builder.AddContent(2, "Sorry, there's nothing at this address.");
        builder.CloseElement();
    }
}
