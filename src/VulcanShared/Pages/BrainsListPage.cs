/*
 * Loads the signed-in user's brains at initialization and renders them as a list of links, each
 * followed by the caller's optional status fragment. A click on a link is intercepted and handed
 * to OpenAsync, which goes through ICoreAppActions instead of following the href. The page
 * registers itself with the locator under the tab id read at initialization, and unregisters under
 * that same id on dispose. The callback given to GeneralBrainDialogs refetches the list and
 * re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TheBrain.Client;
using TheBrain.Core;
using VulcanShared.Control;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Pages;

/// <summary>
/// The list of the user's brains; each row shows the caller's status fragment beside the brain's name, and
/// choosing a brain asks the hosting container to open it in the tab.
/// </summary>
public class BrainsListPage : ComponentBase, IDisposable
{
    [Inject] private BrainsListPageLocator Locator { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private ICoreAppActions CoreAppActions { get; set; } = null!;
    [Inject] private CoreConfiguration CoreConfiguration { get; set; } = null!;

    [Parameter] public RenderFragment<ExtendedBrainInfo>? BrainStatusCustomRenderFragment { get; set; }

    public GeneralBrainDialogs GeneralBrainDialogs { get; private set; } = null!;

    private List<ExtendedBrainInfo> _brains = new();
    private Guid _registeredTabId;

    protected override async Task OnInitializedAsync()
    {
        // The third argument ignores its parameter and reloads through InvokeAsync, so it works
        // when called off the renderer's dispatcher. The user id is read through the lambda at
        // each use, not captured now.
        GeneralBrainDialogs = new GeneralBrainDialogs(CoreConfiguration, () => ClientInfo.UserId, _ => InvokeAsync(ReloadAsync));
        // The id is stored so that Dispose unregisters under exactly the key used here.
        _registeredTabId = TabState.TabId;
        Locator.Register(_registeredTabId, this);
        _brains = await LoadBrainsAsync();
    }

    private async Task ReloadAsync()
    {
        _brains = await LoadBrainsAsync();
        StateHasChanged();
    }

    private async Task<List<ExtendedBrainInfo>> LoadBrainsAsync()
    {
        // Remote brains are fetched into the provider's cache before the user's brains are read
        // from the provider.
        await BrainProvider.PopulateCacheWithRemoteBrainsAsync(ClientInfo.UserId);
        return BrainProvider.GetUserBrains(ClientInfo.UserId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brains-list-page p-4");
        builder.AddMarkupContent(2, "<h1>Brains</h1>");
        builder.OpenElement(3, "ul");
        foreach (var brain in _brains)
        {
            builder.OpenElement(4, "li");
            // Keying rows by brain id lets a reload reorder or drop rows without reusing one
            // brain's row, and its status fragment, for another.
            builder.SetKey(brain.Id);
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "href", Utils.GetBrainRoute(brain.Id));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => OpenAsync(brain)));
            // The browser's own navigation to the href is suppressed, so only OpenAsync decides
            // how the brain opens.
            builder.AddEventPreventDefaultAttribute(8, "onclick", true);
            builder.AddContent(9, brain.Name);
            builder.CloseElement();
            if (BrainStatusCustomRenderFragment != null)
                builder.AddContent(10, BrainStatusCustomRenderFragment(brain));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // A brain only on the server takes the way of a brain link, whose container fetches it by Brain.Sync before it opens.
    private Task OpenAsync(ExtendedBrainInfo brain) => brain.BrainStatus == BrainStatus.Remote
        ? CoreAppActions.OnOpenBrainLink!($"brain://brain/{brain.Id}")
        : CoreAppActions.OpenBrainAsync(brain.Id);

    public void Dispose() => Locator.Unregister(_registeredTabId, this);
}
