using TheBrain.Client;
using TheBrain.Core.Model;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Services;

namespace VulcanShared;

/// <summary>A page that hosts brain interaction (the brain view); handed to the interaction manager.</summary>
public interface IPageContext
{
}

/// <summary>The state of the brain a page shows: its brain, selection, action thought and notes editor.</summary>
public interface IInteractionContext
{
    ExtendedBrainInfo? Brain { get; }
    BrainContext? BrainContext { get; }
    BrainSettings? BrainSettings { get; }
    Thought? ActionThought { get; }
    IList<Thought> SelectedThoughts { get; }
    Link? GetLastSelectedLink();
    IEnumerable<Link> GetSelectedLinks();
    INoteEditControl? NoteEditControl { get; }
    event Func<object, EventArgs, Task>? SelectionChanged;
    event Func<object, EventArgs, Task>? LinkSelectionChanged;
}

public interface INoteEditControl
{
    INotesEditor? NotesEditor { get; }
}

public interface INotesEditor
{
    NotesEditorEventBus? GetEventBus();
    bool CanExecute(string commandId);
}

/// <summary>Where the keyboard focus is in the shared UI.</summary>
public class FocusManager
{
    private bool _isSearchUIShowing;

    public event Func<bool, Task>? OnSearchUIShowingChanged;

    public bool IsSearchUIShowing
    {
        get => _isSearchUIShowing;
        set
        {
            if (_isSearchUIShowing == value)
                return;
            _isSearchUIShowing = value;
            OnSearchUIShowingChanged?.Invoke(value);
        }
    }
}

/// <summary>Which brain dialogs are open.</summary>
public class ActiveBrainDialogs
{
    public bool IsBrainBoxDialogShowing { get; set; }
}

/// <summary>Per-page access to the brain being worked on, used by the commands and the container.</summary>
public class VulcanInteractionManager
{
    public VulcanInteractionManager(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public IServiceProvider ServiceProvider { get; }

    public IInteractionContext? InteractionContext { get; private set; }

    private BrainContext? _ownBrainContext;

    /// <summary>The brain worked on: the one Initialize was given, else the page's.</summary>
    public BrainContext? BrainContext => _ownBrainContext ?? InteractionContext?.BrainContext;

    public IList<Thought>? SelectedThoughts => InteractionContext?.SelectedThoughts;

    public FocusManager FocusManager { get; } = new();

    public ActiveBrainDialogs ActiveBrainDialogs { get; } = new();

    /// <summary>The brain page's dialogs, set by the page once it is shown.</summary>
    public GeneralBrainDialogs? GeneralBrainDialogs { get; set; }

    /// <summary>Binds the manager to the page; <paramref name="brainContextBrainInfo"/> names the brain to work on.</summary>
    public virtual void Initialize(IPageContext pageContext, ExtendedBrainInfo? brainContextBrainInfo = null)
    {
        InteractionContext = pageContext as IInteractionContext;
        _ownBrainContext = brainContextBrainInfo != null && InteractionContext?.Brain?.Id != brainContextBrainInfo.Id
            ? new BrainContext(brainContextBrainInfo)
            : null;
    }
}
