using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using VulcanShared.Control;
using VulcanShared.Controls.Dialogs;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The view of one brain at a thought (route values as strings). Reports setup, monitoring and render events
/// through its callbacks and registers itself for its tab so the shell can save its notes.
/// </summary>
public class BrainPage : ComponentBase, IPageContext, IAsyncDisposable
{
    [Inject] private BrainPageLocator Locator { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;

    [Parameter] public string? UserIdString { get; set; }
    [Parameter] public string? BrainIdString { get; set; }
    [Parameter] public string? ThoughtIdString { get; set; }
    [Parameter] public string? LinkIdString { get; set; }
    [Parameter] public string? FocusedIdString { get; set; }
    [Parameter] public string? EventIdString { get; set; }
    [Parameter] public bool EnterEditMode { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<IInteractionContext>? OnBrainPageSetupComplete { get; set; }
    [Parameter] public Action<IInteractionContext>? BeginMonitoringBrainDirectory { get; set; }
    [Parameter] public Action<IInteractionContext>? StopMonitoringBrainDirectory { get; set; }
    [Parameter] public Action<IInteractionContext>? OnPlexRenderComplete { get; set; }

    public GeneralBrainDialogs GeneralBrainDialogs { get; } = new();

    /// <summary>The brain shown, or empty when the route names none.</summary>
    public Guid BrainId => Guid.TryParse(BrainIdString, out var id) ? id : Guid.Empty;

    private Guid _registeredTabId;

    protected override void OnInitialized()
    {
        _registeredTabId = TabState.TabId;
        Locator.Register(_registeredTabId, this);
    }

    protected override Task OnParametersSetAsync() => LoadBrainAsync();

    /// <summary>Opens the brain at the thought the route names and raises OnBrainPageSetupComplete.</summary>
    private Task LoadBrainAsync() => throw new NotImplementedException("brains");

    /// <summary>Writes the notes being edited in this page to the brain.</summary>
    public Task SaveNotesAsync() => throw new NotImplementedException("brains");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-page h-screen");
        builder.AddAttribute(2, "data-brain-id", BrainIdString);
        builder.AddAttribute(3, "data-thought-id", ThoughtIdString);
        builder.CloseElement();
    }

    public ValueTask DisposeAsync()
    {
        Locator.Unregister(_registeredTabId, this);
        return ValueTask.CompletedTask;
    }
}
