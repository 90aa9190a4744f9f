using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Dekutron.Components;

/// <summary>
/// Root component that _Host renders: routes the address to the pages of this assembly (their [Route]
/// attributes), or shows <see cref="NotFoundPage"/>.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(App).Assembly);
        builder.AddComponentParameter(2, nameof(Router.NotFoundPage), typeof(NotFoundPage));
        builder.AddComponentParameter(3, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(0);
            found.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
