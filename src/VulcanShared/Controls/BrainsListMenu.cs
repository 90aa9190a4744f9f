/*
 * On initialization it asks BrainProvider to load the user's remote brains into its cache, then
 * reads the user's brains once into _brains. Each render shows a fixed "All brains" entry followed
 * by one entry per brain. Every click passes a NavigateToBrainEventArgs, built during render, to
 * OnNavigateToBrain. The list is not read again after initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>
/// The toolbar's brains popover: an entry that opens the brains list in the current tab, then the user's brains
/// (as the brains list reads them), each opening its brain.
/// </summary>
public class BrainsListMenu : ComponentBase
{
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    /// <summary>
    /// Stays empty until OnInitializedAsync finishes. A render during the await therefore shows
    /// only the "All brains" entry.
    /// </summary>
    private List<ExtendedBrainInfo> _brains = new();

    protected override async Task OnInitializedAsync()
    {
        await BrainProvider.PopulateCacheWithRemoteBrainsAsync(ClientInfo.UserId);
        _brains = BrainProvider.GetUserBrains(ClientInfo.UserId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "menu-list brains-list-menu");
        // Only this entry sets ForceUseCurrentTab. The brain entries leave it at its default.
        builder.AddContent(2, Item("All brains", new NavigateToBrainEventArgs { Route = "/brains", ForceUseCurrentTab = true }));
        foreach (var brain in _brains)
            builder.AddContent(3, Item(brain.Name, new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brain.Id) }));
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment that captures the label and the arguments. Its sequence numbers apply
    /// only within that fragment.
    /// </summary>
    private RenderFragment Item(string label, NavigateToBrainEventArgs args) => builder =>
    {
        builder.OpenElement(0, "li");
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "class", "menu-item");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () => OnNavigateToBrain.InvokeAsync(args)));
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseElement();
    };
}
