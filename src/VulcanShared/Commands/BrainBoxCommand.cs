using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Command ids of the editor's clipboard commands.</summary>
public static class BetellCommands
{
    public const string COPY_SELECTED = "Betell.CopySelected";
    public const string PASTE = "Betell.Paste";
    public const string SELECT_ALL = "Betell.SelectAll";
}

/// <summary>Commands that replace the circuit's root component (presentation mode) and so end the current view.</summary>
public static class CircuitSwap
{
    private static readonly HashSet<string> SwapCommandIds = new(StringComparer.Ordinal) { "View.PresentationMode" };

    public static bool IsSwapCommand(string commandId) => SwapCommandIds.Contains(commandId);
}

/// <summary>Opens BrainBox, the user's inbox brain.</summary>
public class BrainBoxCommand : VulcanCommandBaseFullyAsync
{
    public const string Route = "/brainbox";

    public BrainBoxCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override Task ExecuteAsync()
    {
        var navigate = InteractionManager.ServiceProvider.GetRequiredService<ICoreAppActions>().OnNavigateToBrain
            ?? throw new InvalidOperationException("No container handles navigation in this circuit.");
        return navigate(new NavigateToBrainEventArgs { Route = Route });
    }
}
