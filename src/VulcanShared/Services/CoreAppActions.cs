/*
 * Holds one settable handler for each app-level action and exposes methods that forward to them.
 * The container assigns the handlers and shared code calls the methods. A method throws
 * InvalidOperationException while its handler is still null, rather than doing nothing.
 */
using TheBrain.Client;

namespace VulcanShared.Services;

/// <summary>
/// App-level actions (open a brain, activate a thought, close a tab, run BrainBox) that shared code can ask
/// for; the hosting container fills in the handlers.
/// </summary>
public interface ICoreAppActions
{
    Func<NavigateToBrainEventArgs, Task>? OnNavigateToBrain { get; set; }
    Func<Guid, Guid, Task>? OnActivateThought { get; set; }
    Func<string, Task>? OnOpenBrainLink { get; set; }
    Func<Task>? OnExecuteBrainBoxCommand { get; set; }
    Func<Guid, Task>? OnCloseTab { get; set; }

    Task OpenBrainAsync(Guid brainId);
    Task ActivateThoughtAsync(Guid brainId, Guid thoughtId);
    Task CloseTabAsync(Guid tabId);
    Task ExecuteBrainBoxCommandAsync();
}

public class CoreAppActions : ICoreAppActions
{
    public Func<NavigateToBrainEventArgs, Task>? OnNavigateToBrain { get; set; }
    public Func<Guid, Guid, Task>? OnActivateThought { get; set; }
    public Func<string, Task>? OnOpenBrainLink { get; set; }
    public Func<Task>? OnExecuteBrainBoxCommand { get; set; }
    public Func<Guid, Task>? OnCloseTab { get; set; }

    /// <summary>
    /// Opening a brain reuses the navigation handler with the brain's route, so there is no
    /// separate open-brain handler. OnOpenBrainLink has no wrapper method, and callers invoke it
    /// directly.
    /// </summary>
    public Task OpenBrainAsync(Guid brainId)
        => Required(OnNavigateToBrain, nameof(OnNavigateToBrain))(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brainId) });

    public Task ActivateThoughtAsync(Guid brainId, Guid thoughtId)
        => Required(OnActivateThought, nameof(OnActivateThought))(brainId, thoughtId);

    public Task CloseTabAsync(Guid tabId)
        => Required(OnCloseTab, nameof(OnCloseTab))(tabId);

    public Task ExecuteBrainBoxCommandAsync()
        => Required(OnExecuteBrainBoxCommand, nameof(OnExecuteBrainBoxCommand))();

    /// <summary>
    /// Returns the handler itself, so each call site invokes it with its own arguments.
    /// </summary>
    private static T Required<T>(T? handler, string name) where T : Delegate
        => handler ?? throw new InvalidOperationException($"{name} has no handler: no container has initialized in this circuit.");
}
