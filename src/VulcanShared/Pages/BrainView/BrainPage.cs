/*
 * The page loads in OnParametersSetAsync, on every parameter set. LoadBrainAsync opens or reuses
 * the brain, works out the thought from the event, the thought id or the tab state, loads its
 * graph, updates TabState and raises the callbacks. The render then shows an error with a link
 * back to the brains list, or the thought itself. The page registers with BrainPageLocator under
 * its tab id at init and unregisters on dispose. Begin and StopMonitoringBrainDirectory are called
 * in pairs, around the time each loaded brain is shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using VulcanShared.Control;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The view of one brain at a thought (route values as strings): the active thought with its type, tags and
/// notes, and the thoughts linked to it, each a link to that thought. Without a brain id (the BrainBox and
/// new-note routes) it shows the user's inbox brain. Reports setup, monitoring and render events through
/// its callbacks and registers itself for its tab so the shell can save its notes.
/// </summary>
public class BrainPage : ComponentBase, IPageContext, IInteractionContext, IAsyncDisposable
{
    [Inject] private BrainPageLocator Locator { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;
    [Inject] private CoreConfiguration CoreConfiguration { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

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

    public GeneralBrainDialogs GeneralBrainDialogs { get; private set; } = null!;

    /// <summary>The brain shown, else the one the route names, else empty.</summary>
    public Guid BrainId => Brain?.Id ?? (Guid.TryParse(BrainIdString, out var id) ? id : Guid.Empty);

    public ExtendedBrainInfo? Brain { get; private set; }
    public BrainContext? BrainContext { get; private set; }
    public BrainSettings? BrainSettings => BrainContext?.BrainSettings;

    /// <summary>The active thought.</summary>
    public Thought? ActionThought => _graph?.ActiveThought;

    public IList<Thought> SelectedThoughts { get; private set; } = new List<Thought>();
    /// <summary>
    /// Always null on this page.
    /// </summary>
    public INoteEditControl? NoteEditControl => null;

    public event Func<object, EventArgs, Task>? SelectionChanged;
    public event Func<object, EventArgs, Task>? LinkSelectionChanged;

    /// <summary>
    /// Kept so DisposeAsync unregisters under the same id that was registered, even if
    /// TabState.TabId has changed since.
    /// </summary>
    private Guid _registeredTabId;
    private ThoughtGraph? _graph;
    private Link? _selectedLink;
    private CalendarEvent? _event;
    private string? _notesDraft;
    /// <summary>
    /// Records which thought, edit mode and notes the draft was made for. It is compared as a value
    /// tuple, so a change in any one part resets the draft.
    /// </summary>
    private (Guid ThoughtId, bool EditMode, string Notes) _draftOf;
    private string? _error;
    /// <summary>
    /// Set by each successful load and cleared by the next OnAfterRender, so OnPlexRenderComplete
    /// fires once per load.
    /// </summary>
    private bool _renderPending;

    public Link? GetLastSelectedLink() => _selectedLink;

    /// <summary>
    /// Holds at most one link: the link the route named, if it was found.
    /// </summary>
    public IEnumerable<Link> GetSelectedLinks() => _selectedLink == null ? [] : [_selectedLink];

    protected override void OnInitialized()
    {
        // The navigation callback is sent through InvokeAsync so it runs in the renderer's
        // context. GetUserId is passed as a method, so it reads UserIdString each time it is
        // called.
        GeneralBrainDialogs = new GeneralBrainDialogs(CoreConfiguration, GetUserId,
            brainId => InvokeAsync(() => OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brainId) })));
        _registeredTabId = TabState.TabId;
        // Registration happens before the first load, so the page can be found under its tab even
        // while the brain is still loading.
        Locator.Register(_registeredTabId, this);
    }

    /// <summary>
    /// Runs after every parameter set, including parent re-renders with unchanged values. The brain
    /// check and the draft key inside LoadBrainAsync keep these repeat calls from reloading the
    /// brain or losing edits.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadBrainAsync();

    /// <summary>
    /// A missing or invalid user id gives Guid.Empty.
    /// </summary>
    private Guid GetUserId() => Guid.TryParse(UserIdString, out var id) ? id : Guid.Empty;

    /// <summary>Opens the brain at the thought the route names and raises OnBrainPageSetupComplete.</summary>
    private async Task LoadBrainAsync()
    {
        var userId = GetUserId();
        // A null BrainIdString means the inbox route, so the brain id is worked out from the user
        // id. A non-null string that is not a GUID gives Guid.Empty, which then fails to load and
        // shows the error.
        var brainId = BrainIdString == null ? UserMetaBrainHelper.GetBrainId(userId) : Guid.TryParse(BrainIdString, out var routeId) ? routeId : Guid.Empty;
        // Cleared at the start of every load so an earlier error does not stay on screen.
        _error = null;

        // The brain is swapped only when the id changes. Monitoring of the old brain stops first,
        // and the graph is reset. A repeat load of the same brain skips this whole block.
        if (Brain?.Id != brainId)
        {
            if (Brain != null)
                StopMonitoringBrainDirectory?.Invoke(this);
            var info = await BrainProvider.TryGetBrainAsync(userId, brainId);
            // Only the inbox is created when missing. A brain named by the route that is not found
            // is never created here.
            if (info == null && BrainIdString == null)
            {
                // The inbox is made the first time it is opened.
                var folder = BrainFile.GetFolder(CoreConfiguration, userId, brainId);
                MetaBrainManager.NewInbox(brainId).Save(folder);
                info = await BrainProvider.TryGetBrainAsync(userId, brainId);
            }
            Brain = info;
            BrainContext = info == null ? null : new BrainContext(info);
            // The graph is cleared even when loading fails, so the previous brain's thought is not
            // rendered with the new error.
            _graph = null;
            if (Brain == null)
            {
                _error = "This brain is not on this device.";
                // The return comes before BeginMonitoringBrainDirectory. A failed load therefore
                // starts no monitoring, and with Brain null DisposeAsync stops none.
                return;
            }
            BeginMonitoringBrainDirectory?.Invoke(this);
        }

        // BrainContext is set at this point: either the brain was just loaded, or it is the same
        // brain an earlier successful load set up.
        var brainContext = BrainContext!;
        _event = null;
        Guid thoughtId;
        // An event id takes priority over the thought id, and the thought shown is the event's
        // source. If the event is not found, the thought id stays Guid.Empty and the error is set.
        if (Guid.TryParse(EventIdString, out var eventId))
        {
            _event = brainContext.FindCalendarEvent(eventId);
            thoughtId = _event?.SourceId ?? Guid.Empty;
            if (_event == null)
                _error = "This event is not in the brain.";
        }
        else if (!Guid.TryParse(ThoughtIdString, out thoughtId) && BrainContext.GetHomeThoughtId() is { } homeId)
        {
            // Getting exactly one thought back for the id means the tab's last thought is still in
            // this brain.
            thoughtId = TabState.ActiveThoughtId != Guid.Empty && brainContext.BrainGraph.GetThoughts([TabState.ActiveThoughtId], true).Count == 1
                ? TabState.ActiveThoughtId
                : homeId;
        }

        // includeLinked is true so _graph.Linked is filled for the list of linked thoughts.
        _graph = (await brainContext.GetThoughtGraphAsync(thoughtId, includeLinked: true)).Data;
        if (_graph.ActiveThought == null)
        {
            // The ??= keeps the more specific event error if one is already set.
            _error ??= "This thought is not in the brain.";
            _graph = null;
            return;
        }

        var active = _graph.ActiveThought;
        // The focused thought is looked up in the whole brain graph. A missing or invalid id, or
        // one not in the brain, gives null.
        var focused = Guid.TryParse(FocusedIdString, out var focusedId) ? brainContext.BrainGraph.GetThoughts([focusedId], true).FirstOrDefault() : null;
        _selectedLink = Guid.TryParse(LinkIdString, out var linkId) ? brainContext.FindLink(linkId) : null;
        // Exactly one thought is selected: the focused one if there is one, otherwise the active
        // one.
        SelectedThoughts = [focused ?? active];
        // Every render of the parent sets the parameters again: the draft is kept until the thought, the edit mode or the
        // thought's notes (Undo, Redo) change.
        if (_draftOf != (active.Id, EnterEditMode, active.Notes))
            (_draftOf, _notesDraft) = ((active.Id, EnterEditMode, active.Notes), EnterEditMode ? active.Notes : null);

        // TabState is updated only after a successful load. The next load without a thought id
        // uses ActiveThoughtId to come back to the same thought.
        TabState.ActiveThoughtId = active.Id;
        TabState.FocusedId = focused?.Id;
        TabState.ThoughtName = active.CleanedUpName;
        brainContext.ActivateThought(active.Id);
        // Set before the callbacks, so the render after this load reports OnPlexRenderComplete.
        _renderPending = true;

        // The callbacks run only after all the page state is in place. Both selection events fire
        // on every successful load, even when the selection has not changed, and each handler is
        // awaited in turn.
        OnBrainPageSetupComplete?.Invoke(this);
        if (SelectionChanged is { } selectionChanged)
            await selectionChanged(this, EventArgs.Empty);
        if (LinkSelectionChanged is { } linkSelectionChanged)
            await linkSelectionChanged(this, EventArgs.Empty);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Renders that do not follow a load, such as those caused by typing in the notes, do not
        // raise OnPlexRenderComplete.
        if (!_renderPending)
            return;
        _renderPending = false;
        OnPlexRenderComplete?.Invoke(this);
    }

    /// <summary>Writes the notes being edited in this page to the brain.</summary>
    public async Task SaveNotesAsync()
    {
        // Saves only when a draft exists (edit mode), a brain and an active thought are present,
        // and the text differs from the stored notes. Example: typing and then restoring the
        // original text saves nothing.
        if (_notesDraft != null && BrainContext != null && ActionThought is { } thought && _notesDraft != thought.Notes)
        {
            // The saved notes are the draft's own: they do not reset it.
            _draftOf.Notes = _notesDraft;
            await BrainContext.SetNotesAsync(thought.Id, _notesDraft);
        }
    }

    /// <summary>
    /// Navigates by URL. The new route sets the parameters again and reloads through
    /// OnParametersSetAsync. This is called only from rendered thoughts, and those exist only when
    /// Brain is set.
    /// </summary>
    private void GoToThought(Guid thoughtId) => NavigationManager.NavigateTo(Utils.GetBrainRoute(Brain!.Id, thoughtId));

    /// <summary>
    /// Uses the route GetBrainRoute gives for Guid.Empty, the same route as the error link's href,
    /// and forces the current tab.
    /// </summary>
    private Task GoToBrainsListAsync() =>
        OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(Guid.Empty), ForceUseCurrentTab = true });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-page h-screen p-4");
        // When nothing is loaded, the data attributes fall back to the raw route strings.
        builder.AddAttribute(2, "data-brain-id", Brain?.Id.ToString() ?? BrainIdString);
        builder.AddAttribute(3, "data-thought-id", ActionThought?.Id.ToString() ?? ThoughtIdString);
        if (_error != null)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "brain-page-error");
            builder.AddContent(6, _error);
            builder.CloseElement();
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", Utils.GetBrainRoute(Guid.Empty));
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, GoToBrainsListAsync));
            // Default navigation is prevented, so the click goes through OnNavigateToBrain while
            // the href stays on the link for the browser.
            builder.AddEventPreventDefaultAttribute(10, "onclick", true);
            builder.AddContent(11, "Brains");
            builder.CloseElement();
        }
        if (_graph?.ActiveThought is { } thought)
            BuildThought(builder, thought);
        builder.CloseElement();
    }

    private void BuildThought(RenderTreeBuilder builder, Thought thought)
    {
        // The region gives the thought markup its own sequence numbering, so its numbers 0 to 32
        // cannot clash with the ones in BuildRenderTree.
        builder.OpenRegion(20);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "brain-name");
        builder.AddContent(2, Brain!.Name);
        builder.CloseElement();
        builder.OpenElement(3, "h1");
        builder.AddAttribute(4, "class", "thought-name");
        builder.AddContent(5, thought.CleanedUpName);
        builder.CloseElement();
        if (thought.Type is { } type)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "thought-type");
            builder.AddContent(8, type.CleanedUpName);
            builder.CloseElement();
        }
        if (_graph!.Tags.Count > 0)
        {
            builder.OpenElement(9, "ul");
            builder.AddAttribute(10, "class", "thought-tags");
            foreach (var tag in _graph.Tags)
            {
                builder.OpenElement(11, "li");
                builder.AddContent(12, tag.CleanedUpName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (_event != null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "thought-event");
            builder.AddContent(15, $"{_event.Summary} {_event.LocalStartDateTime:g}");
            builder.CloseElement();
        }
        // The textarea appears only in edit mode. Otherwise the notes are shown read-only, and
        // only when they are not empty.
        if (_notesDraft != null)
        {
            builder.OpenElement(16, "textarea");
            builder.AddAttribute(17, "class", "thought-notes");
            builder.AddAttribute(18, "value", _notesDraft);
            // The draft is updated on every keystroke. A null value becomes an empty string, so
            // the textarea stays in edit mode.
            builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _notesDraft = e.Value as string ?? ""));
            // As Blazor's own binding does: the value is taken as the browser has it, so a render does not write an
            // older one back into the textarea while keys still arrive.
            builder.SetUpdatesAttributeName("value");
            // The browser raises change when the edited textarea loses focus, and the draft is
            // then written through SaveNotesAsync.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create(this, SaveNotesAsync));
            builder.CloseElement();
        }
        else if (thought.Notes.Length > 0)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "thought-notes");
            builder.AddContent(23, thought.Notes);
            builder.CloseElement();
        }

        builder.OpenElement(24, "ul");
        builder.AddAttribute(25, "class", "linked-thoughts");
        foreach (var linked in _graph.Linked)
        {
            // A linked thought is marked focused when it is the selected thought and is not the
            // active thought itself.
            var isFocused = SelectedThoughts.Any(t => t.Id == linked.Id && t.Id != thought.Id);
            // A linked thought is highlighted when it is at either end of the selected link.
            var isOnSelectedLink = _selectedLink != null && (_selectedLink.ThoughtIdA == linked.Id || _selectedLink.ThoughtIdB == linked.Id);
            builder.OpenElement(26, "li");
            builder.SetKey(linked.Id);
            // Example: a focused thought that is not on the selected link gets the class "focused
            // ", and one with neither gets an empty class.
            builder.AddAttribute(27, "class", (isFocused ? "focused " : "") + (isOnSelectedLink ? "selected-link" : ""));
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "href", Utils.GetBrainRoute(Brain.Id, linked.Id));
            // The click is handled inside the app by GoToThought. The href serves only the
            // browser.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create(this, () => GoToThought(linked.Id)));
            builder.AddEventPreventDefaultAttribute(31, "onclick", true);
            builder.AddContent(32, linked.CleanedUpName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    public ValueTask DisposeAsync()
    {
        // Unregisters with the tab id saved at init. Monitoring is stopped only if a brain is
        // loaded, which matches the earlier Begin call.
        Locator.Unregister(_registeredTabId, this);
        if (Brain != null)
            StopMonitoringBrainDirectory?.Invoke(this);
        return ValueTask.CompletedTask;
    }
}
