using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using Dekutron.Components;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>The DekutronContainer around a content page: its shell, its dialogs and updates, its window identity.</summary>
[Collection(nameof(DekutronApp))]
public class ContainerShellTests(SharedDekutronApp app)
{
    [Fact]
    public async Task TheContainerShowsItsPageInTheErrorBoundaryWithTheCascadesAndTheBaseFontSize()
    {
        await StartTests.WaitUntil(() => app.Services.GetRequiredService<ElectronStartup>().IsStartupFinished);
        await using var content = new AppCircuit(app, "/venus?poolView=true&windowId=1");
        var page = content.Render<ProbePage>();
        var container = page.FindComponent<DekutronContainer>().Instance;

        Assert.Contains("font-size: 16px;", page.Find("style").TextContent);
        var probe = page.Find(".probe");
        Assert.Equal(page.Find(".sync-status-toolbar").GetAttribute("data-container-id"), probe.GetAttribute("data-container-id"));
        Assert.Equal("container toolbar", probe.TextContent);
        Assert.Same(container, page.FindComponent<CascadeProbe>().Instance.Container);

        // A page that fails to render is replaced by the error UI.
        await page.InvokeAsync(page.FindComponent<CascadeProbe>().Instance.Fail);
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".blazor-error-boundary")));
        Assert.Empty(page.FindAll(".probe"));
    }

    [Fact]
    public async Task APendingUpdateShowsTheUpdatePageAfterStartUpAndTheContainerShowsTheDialogsItIsAskedFor()
    {
        var (started, windowId) = await AppCircuit.StartAppAsync();
        using var ownApp = started;
        ownApp.Services.GetRequiredService<DekuStateManager>().AppStateSettings.PendingUpdateVersion = "99.0";
        await using var content = new AppCircuit(ownApp, $"/venus?poolView=true&windowId={windowId}");
        var page = content.Render<App>();
        var container = page.FindComponent<DekutronContainer>();

        // After start-up the pending update begins: the update page replaces the content.
        container.WaitForAssertion(() => Assert.Contains("Proceeding with the update", container.Markup), TimeSpan.FromSeconds(10));
        Assert.Empty(container.FindAll(".venus-demo"));

        // The licence agreement, for reading only.
        ownApp.Services.GetRequiredService<IDekuBridge>().ShowLicenseAgreement();
        var close = container.WaitForElement(".eula-dialog button");
        Assert.Equal("Close", close.TextContent);
        await close.ClickAsync(new MouseEventArgs());
        Assert.Empty(container.FindAll(".eula-dialog"));

        var updated = false;
        container.Instance.ShowUpdateDialog(new Version(99, 0), "Update available", "A new version is ready.", "Install", false, false,
            () => { updated = true; return Task.CompletedTask; });
        container.WaitForAssertion(() => Assert.Contains("A new version is ready.", container.Find(".update-dialog").TextContent));
        await container.FindAll(".update-dialog button").Single(b => b.TextContent == "Install").ClickAsync(new MouseEventArgs());
        Assert.True(updated);
        Assert.Empty(container.FindAll(".update-dialog"));

        container.Instance.ShowOfflineActivationDialog();
        container.WaitForAssertion(() => Assert.Contains("Activation needed", container.Markup));
        container.Instance.ShowSyncStatusDialog();
        container.WaitForAssertion(() => Assert.Contains("Not signed in", container.Markup));

        var downloaded = false;
        container.Instance.ShowDownloadRemoteBrainDialog(new ExtendedBrainInfo { Name = "Travel" }, () => { downloaded = true; return Task.CompletedTask; });
        await container.WaitForElement("button:contains('Download')").ClickAsync(new MouseEventArgs());

        container.Instance.DisplayVenusSessionAlert("The session ended.", "Signed out");
        page.WaitForAssertion(() => Assert.Contains("The session ended.", page.Find(".alert-dialog").TextContent));
        Assert.True(downloaded);
    }

    /// <summary>A page in the container that shows what the container cascades to it.</summary>
    private sealed class ProbePage : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DekutronContainer>(0);
            builder.AddAttribute(1, "PageFragment", (RenderFragment)(b =>
            {
                b.OpenComponent<CascadeProbe>(2);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private sealed class CascadeProbe : ComponentBase
    {
        private bool _fail;

        [CascadingParameter(Name = "DekuContainerId")] public Guid ContainerId { get; set; }
        [CascadingParameter] public IDekuContainer? Container { get; set; }
        [CascadingParameter] public RenderFragment? Toolbar { get; set; }

        public void Fail()
        {
            _fail = true;
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_fail)
                throw new InvalidOperationException("the page failed");
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "probe");
            builder.AddAttribute(2, "data-container-id", ContainerId.ToString());
            builder.AddContent(3, (Container is DekutronContainer ? "container" : "") + (Toolbar != null ? " toolbar" : ""));
            builder.CloseElement();
        }
    }
}
