using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Model;

namespace VulcanShared.Commands;

/// <summary>Finds commands by id and runs them, and builds the in-page menus.</summary>
public class VulcanCommandManager
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanCommandManager");

    // The menu sends its own ids for undo/redo ("MainMenu.Edit.*"); the container asks for "cmd-*".
    private static readonly Dictionary<string, Func<VulcanInteractionManager, CommandBase>> Factories = new(StringComparer.Ordinal)
    {
        ["cmd-undo"] = im => new UndoCommand(im),
        ["MainMenu.Edit.Undo"] = im => new UndoCommand(im),
        ["cmd-redo"] = im => new RedoCommand(im),
        ["MainMenu.Edit.Redo"] = im => new RedoCommand(im),
        [SyncBrainCommand.Id] = im => new SyncBrainCommand(im),
    };

    /// <summary>A new instance of the command with this id, or null for an id no command has. The caller disposes it.</summary>
    public CommandBase? GetCommandById(VulcanInteractionManager interactionManager, string commandId)
        => Factories.TryGetValue(commandId, out var create) ? create(interactionManager) : null;

    /// <summary>Runs the command with this id if it can execute; an unknown id is logged and ignored.</summary>
    public async Task ExecuteCommandById(VulcanInteractionManager interactionManager, string commandId, object? parameter)
    {
        using var command = GetCommandById(interactionManager, commandId);
        if (command == null)
        {
            logger.Warn(LogMessage.Create($"No command has the id '{commandId}'."));
            return;
        }

        var ran = command is VulcanCommandBaseFullyAsync asyncCommand
            ? await asyncCommand.VerifyAndExecuteAsync()
            : command.VerifyAndExecute();
        if (!ran)
            logger.Info(LogMessage.Create($"Command '{commandId}' cannot execute now."));
    }

    /// <summary>The items of the in-page menu <paramref name="menuId"/> for the current state.</summary>
    public MenuData GetMenuData(string menuId, VulcanInteractionManager interactionManager)
        => throw new NotImplementedException("container");

    /// <summary>The brain's undo (or redo) entries, latest first; picking one reports its id to <paramref name="onPicked"/>.</summary>
    public async Task<List<MenuItem>> GetUndoRedoMenuItemsAsync(BrainContext? brainContext, ILocalizer localizer, bool isUndo,
        Action<string> onPicked, VulcanClientInfo clientInfo)
    {
        if (brainContext == null)
            return [];

        var stack = await brainContext.GetUndoRedoStackAsync();
        var names = (isUndo ? stack?.UndoItems?.Select(i => i.ActionName) : stack?.RedoItems?.Select(i => i.ActionName))?.ToList() ?? [];
        var items = new List<MenuItem>(names.Count);
        for (var i = names.Count - 1; i >= 0; i--)
        {
            var id = $"{(isUndo ? "undo" : "redo")}-{names.Count - 1 - i}";
            items.Add(new MenuItem(names[i] ?? "", id)
            {
                OnClickAsync = () =>
                {
                    onPicked(id);
                    throw new NotImplementedException("container");
                }
            });
        }
        return items;
    }
}
