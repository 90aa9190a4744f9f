/*
 * Serves /login and /forgot-password by rendering the shared login page inside a
 * DekutronContainer. Requests to open a brain go to that container, and a successful login stores
 * the user's id in the app state settings.
 */
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared;

namespace Dekutron.Pages;

[Route("/login")]
[Route("/forgot-password")]
public class LoginPage : ComponentBase
{
    [Inject] private DekuStateManager DekuStateManager { get; set; } = null!;

    private DekutronContainer? _dekutronContainer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DekutronContainer>(0);
        builder.AddAttribute(1, "PageFragment", (RenderFragment)(pageBuilder =>
        {
            pageBuilder.OpenComponent<VulcanShared.Pages.LoginPage>(2);
            // The fragment runs only when the container renders it, and reads _dekutronContainer
            // at that moment. It therefore relies on the reference captured at sequence 5 already
            // being assigned by then.
            pageBuilder.AddComponentParameter(3, "OnNavigateToBrain",
                EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, _dekutronContainer!.HandleNavigateToBrainAsync));
            pageBuilder.AddComponentParameter(4, "OnSuccessfulLogin", (Action<Guid>)SuccessfulLoginHandler);
            pageBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(5, value => _dekutronContainer = (DekutronContainer)value);
        builder.CloseComponent();
    }

    private void SuccessfulLoginHandler(Guid userId)
    {
        DekuStateManager.AppStateSettings.LastUserId = userId;
    }
}
