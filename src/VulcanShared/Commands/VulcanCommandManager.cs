using Deku.Services;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.CommandManager;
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
        [NavigateHistoryCommand.BackwardId] = im => new NavigateHistoryCommand(im, forward: false),
        [NavigateHistoryCommand.ForwardId] = im => new NavigateHistoryCommand(im, forward: true),
        [SettingsCommand.Id] = im => new SettingsCommand(im),
        [nameof(BrainBoxCommand)] = im => new BrainBoxCommand(im),
        ["View.ShowBrainBox"] = im => new BrainBoxCommand(im),
        [CloseTabsCommand.CloseTabId] = im => new CloseTabsCommand(im, others: false),
        [CloseTabsCommand.CloseOtherTabsId] = im => new CloseTabsCommand(im, others: true),
        [WindowCommand.NewWindowId] = im => new WindowCommand(im, WindowCommand.NewWindowId),
        [WindowCommand.CloseWindowId] = im => new WindowCommand(im, WindowCommand.CloseWindowId),
        [WindowCommand.ExitId] = im => new WindowCommand(im, WindowCommand.ExitId),
        [TabCommand.NewTabId] = im => new TabCommand(im, TabCommand.NewTabId),
        [TabCommand.OpenBrainsTabId] = im => new TabCommand(im, TabCommand.OpenBrainsTabId),
        [TabCommand.PreviousTabId] = im => new TabCommand(im, TabCommand.PreviousTabId),
        [TabCommand.NextTabId] = im => new TabCommand(im, TabCommand.NextTabId),
        [TabCommand.DuplicateTabId] = im => new TabCommand(im, TabCommand.DuplicateTabId),
        [TabCommand.MoveTabToNewWindowId] = im => new TabCommand(im, TabCommand.MoveTabToNewWindowId),
        [DesktopCommand.CheckForUpdateId] = im => new DesktopCommand(im, DesktopCommand.CheckForUpdateId),
        [DesktopCommand.ShowVenusDemoPageId] = im => new DesktopCommand(im, DesktopCommand.ShowVenusDemoPageId),
        [DesktopCommand.OpenLogDirectoryId] = im => new DesktopCommand(im, DesktopCommand.OpenLogDirectoryId),
        [DesktopCommand.AlwaysOnTopId] = im => new DesktopCommand(im, DesktopCommand.AlwaysOnTopId),
        [DesktopCommand.OpenMainWindowDevToolsId] = im => new DesktopCommand(im, DesktopCommand.OpenMainWindowDevToolsId),
        [DesktopCommand.OpenActiveTabDevToolsId] = im => new DesktopCommand(im, DesktopCommand.OpenActiveTabDevToolsId),
    };

    // The in-page menus: (label, command id) per item; an empty id makes the label a custom fragment the container renders.
    private static readonly Dictionary<string, (string Label, string Id)[]> Menus = new(StringComparer.Ordinal)
    {
        ["MainToolbarMenu"] =
        [
            ("Undo", "cmd-undo"), ("Redo", "cmd-redo"),
            ("Back", NavigateHistoryCommand.BackwardId), ("Forward", NavigateHistoryCommand.ForwardId),
            ("BrainBox", nameof(BrainBoxCommand)), ("Sync Brain", SyncBrainCommand.Id), ("Settings...", SettingsCommand.Id),
        ],
        ["AccountMenu"] = [("AccountInfoCustomRenderFragment", ""), ("Settings...", SettingsCommand.Id)],
        ["TabContextMenu"] = [("Close Tab", CloseTabsCommand.CloseTabId), ("Close Other Tabs", CloseTabsCommand.CloseOtherTabsId)],
    };

    private readonly CommandStatusHub _commandStatusHub;

    public VulcanCommandManager(CommandStatusHub commandStatusHub)
    {
        _commandStatusHub = commandStatusHub;
    }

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
        {
            logger.Info(LogMessage.Create($"Command '{commandId}' cannot execute now."));
            return;
        }

        // A command that ran may have changed the state of any command (undo after a change, back after a move).
        foreach (var id in Factories.Keys)
            _commandStatusHub.NotifyCommandStatusChanged(id);
    }

    /// <summary>
    /// The items of the in-page menu <paramref name="menuId"/> (MainToolbarMenu, AccountMenu, TabContextMenu) for the
    /// current state; an unknown menu has none.
    /// Undo and redo are headers over the container's undo/redo lists; the account menu starts with the account
    /// widget. Each other item holds its command, with the command's state; an invisible command is left out.
    /// </summary>
    public MenuData GetMenuData(string menuId, VulcanInteractionManager interactionManager)
    {
        if (!Menus.TryGetValue(menuId, out var entries))
        {
            logger.Warn(LogMessage.Create($"No menu has the id '{menuId}'."));
            return new MenuData([]);
        }

        var items = new List<MenuItem>();
        foreach (var (label, id) in entries)
        {
            if (id == "")
            {
                items.Add(new MenuItem("", label) { CustomRenderFragmentId = label });
                continue;
            }
            if (id is "cmd-undo" or "cmd-redo")
            {
                var fragment = id == "cmd-undo" ? "UndoCustomRenderFragment" : "RedoCustomRenderFragment";
                items.Add(new MenuItem(label, id) { Children = [new MenuItem("", fragment) { CustomRenderFragmentId = fragment }] });
                continue;
            }

            var command = GetCommandById(interactionManager, id)!;
            if (!command.IsVisible())
            {
                command.Dispose();
                continue;
            }
            items.Add(new MenuItem(command.Title() ?? label, id)
            {
                Command = command,
                IsEnabled = command.CanExecute(),
                IsChecked = command.IsChecked()
            });
        }
        // The tab menu's commands took the tab it was opened on; later commands act on the active tab again.
        if (interactionManager is DekuInteractionManager deku)
            deku.TargetTab = null;
        return new MenuData(items);
    }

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
            // Picking an entry undoes (or redoes) it and the entries listed above it.
            var steps = names.Count - i;
            items.Add(new MenuItem(names[i] ?? "", id)
            {
                OnClickAsync = async () =>
                {
                    for (var step = 0; step < steps; step++)
                    {
                        if (!await (isUndo ? brainContext.UndoAsync() : brainContext.RedoAsync()))
                            break;
                    }
                    onPicked(id);
                }
            });
        }
        return items;
    }
}
