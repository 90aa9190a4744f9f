using Deku.Services.Controls;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace Dekutron.Pages;

/// <summary>
/// Home page: splash, startup failure views, brains list or welcome page depending on startup and
/// account state.
/// </summary>
[Route("/brains")]
public class RootPage : Venus.VenusComponentBase, IDisposable
{
    [Inject] private IDeviceSettings DeviceSettings { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ElectronStartup Startup { get; set; } = null!;

    private bool ShowNotStartedControl => Startup.NeedsHelpToStart;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // && binds tighter than ||, so the splash shows while startup is unfinished and needs no
        // help, or whenever localization for the not-started view is still loading.
        if (!Startup.IsStartupFinished && !ShowNotStartedControl || Startup.IsInitializingLocalizationForNotStartedControl)
        {
            builder.OpenComponent<LogoSplashScreen>(0);
            builder.AddComponentParameter(1, "IsVisible", true);
            builder.CloseComponent();
            return;
        }

        // The not-started view takes precedence over the failure view.
        if (!Startup.IsStartedSuccessfully && ShowNotStartedControl)
        {
            builder.OpenElement(2, "style");
            builder.AddContent(3, PageContainer.GetScrollbarCss((Venus.VenusSession?)null));
            builder.AddMarkupContent(4, ";");
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "h-screen overflow-y-auto");
            builder.OpenComponent<NotStartedControl>(7);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (Startup.StartupFailed)
        {
            builder.OpenElement(8, "style");
            builder.AddContent(9, PageContainer.GetScrollbarCss((Venus.VenusSession?)null));
            builder.AddMarkupContent(10, ";");
            builder.CloseElement();
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "h-screen overflow-y-auto");
            builder.OpenComponent<ShowExceptionWidget>(13);
            builder.AddComponentParameter(14, "Title", "Startup Failed");
            builder.AddComponentParameter(15, "Exception", Startup.StartupException);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // The brains list is shown either for an authenticated account or when offline access is
        // allowed, even with no account.
        if (ClientInfo.Account != null && ClientInfo.Account.IsAuthenticated || DeviceSettings.AllowOfflineAccess)
        {
            // In the window's shell, as every content page: it takes the toolbar's clicks and the deep links.
            builder.OpenComponent<DekutronContainer>(19);
            builder.AddAttribute(20, "PageFragment", (RenderFragment)(pageBuilder =>
            {
                pageBuilder.OpenComponent<BrainsListPage>(16);
                pageBuilder.AddComponentParameter(17, "BrainStatusCustomRenderFragment", SyncButtonRenderFragment);
                pageBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<WelcomePage>(18);
        builder.CloseComponent();
    }

    private RenderFragment<ExtendedBrainInfo> SyncButtonRenderFragment => (brainInfo) => (builder) =>
    {
        if (brainInfo == null)
            return;

        // Unknown statuses give an empty icon name.
        string faIcon = brainInfo.BrainStatus == BrainStatus.Local
            ? "fa-computer-classic"
            : brainInfo.BrainStatus == BrainStatus.Remote
                ? "fa-signal-stream"
                : brainInfo.BrainStatus == BrainStatus.Cloud
                    ? "fa-cloud"
                    : "";

        builder.OpenComponent<SyncButton>(0);
        builder.AddComponentParameter(1, "FAIcon", faIcon);
        builder.AddComponentParameter(2, "BrainInfo", brainInfo);
        builder.AddComponentParameter(3, "DisableUploadDownloadAlerts", true);
        builder.AddComponentParameter(4, "PromptForUploadAndDownlod", true);
        builder.CloseComponent();
    };

    protected override void Initialize()
    {
        Startup.OnStartupFinished += StartupFinishedHandler;
    }

    /// <summary>
    /// Startup finishes off the render thread, so the re-render is marshalled through InvokeAsync.
    /// </summary>
    private void StartupFinishedHandler(object? sender, EventArgs e)
    {
        InvokeAsync(StateHasChanged);
    }
    public void Dispose()
    {
        Startup.OnStartupFinished -= StartupFinishedHandler;
    }
}
