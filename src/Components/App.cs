using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Controls;

namespace Dekutron.Components;

/// <summary>
/// Root component that _Host renders: routes the address to the pages of this assembly (their [Route]
/// attributes), or shows <see cref="NotFoundPage"/>. Beside each page it renders the circuit's alert dialog
/// (VenusSession.DisplayAlert), made anew with the page, so a page that renders its own (the loading page)
/// takes the session's alert while it is shown and the next page gets this one back; and the client's notifications.
/// </summary>
public class App : ComponentBase
{
    [Inject] private VenusSession VenusSession { get; set; } = null!;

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
            found.OpenComponent<AlertAndStatusDialog>(2);
            found.SetKey(routeData.PageType);
            found.AddComponentReferenceCapture(3, dialog => VenusSession.AlertAndStatusDialog = (AlertAndStatusDialog)dialog);
            found.CloseComponent();
            found.OpenComponent<NotificationList>(4);
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
