using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Sys.Logging;
using VulcanShared.Services;
using VulcanShared.Model;
using VulcanShared;
using TheBrain.Core;
using System.Text.Json;
using System.Linq;

namespace Dekutron.Services;

public class ElectronMenuService
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronMenuService");

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly VulcanClientInfo _clientInfo;
    private readonly CircuitMessageBus _messageBus;
    private readonly ElectronWindowManager _windowManager;

    // Tracked undo/redo labels + enabled-state, broadcast via
    // `undo-redo-labels-update`.
    private string? _currentUndoLabel = null;
    private string? _currentRedoLabel = null;
    private bool _currentUndoEnabled = true;
    private bool _currentRedoEnabled = true;

    private Dictionary<string, List<KeyboardInputBinding>>? _currentShortcuts;

    // Tracked native menu title/enabled state, broadcast via
    // `menu-state-update`.
    private readonly Dictionary<string, MenuItemState> _currentMenuState = new();

    // Dynamic submenu content pushed by the Blazor host, keyed by list id.
    private readonly Dictionary<string, List<DynamicMenuItem>> _currentDynamicLists = new();
    // Dynamic list ids rendered in the current menu.
    private readonly HashSet<string> _dynamicListIds = new();
    private readonly HashSet<string> _liveCommandIds = new();
    private readonly HashSet<string> _visibilityGatedIds = new();
    private readonly HashSet<string> _checkableIds = new();
    private readonly HashSet<string> _editorFocusGatedIds = new();
    private const string FocusKindThought = "Thought";
    private const string FocusKindLink = "Link";

    private bool _currentHasSelection;

    private readonly VulcanShared.ClientInfoLocalizer _menuLocalizer;

    // Localized label lookup: tries the "NativeMenu.*" keys first, then the
    // "Commands.*" keys, falling back to the English literal.
    private string L(string key, string fallback)
    {
        try
        {
            foreach (var name in new[] { $"NativeMenu.{key}", $"Commands.{key}" })
            {
                if (_menuLocalizer.LocalizationDict.ContainsKey(name) ||
                    _menuLocalizer.FallbackLocalizationDict.ContainsKey(name))
                {
                    return _menuLocalizer[name].Replace("&", "&&");
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Menu label localization failed for '{key}': {ex.Message}"));
        }
        return fallback;
    }

    public ElectronMenuService(VulcanClientInfo clientInfo, CircuitMessageBus messageBus,
        BackendPlatformInfo backendPlatformInfo, CoreConfiguration coreConfiguration,
        ILocalizerHelper localizerHelper, ElectronWindowManager windowManager)
    {
        _clientInfo = clientInfo;
        _messageBus = messageBus;
        _windowManager = windowManager;
        _menuLocalizer = new VulcanShared.ClientInfoLocalizer(clientInfo, null, localizerHelper,
            backendPlatformInfo, coreConfiguration);

        // Subscribe to circuit messages from the Blazor host
        _messageBus.OnMessage += HandleCircuitMessage;

        // Subscribe to keyboard shortcut changes to rebuild menu.
        _clientInfo.KeyboardShortcutsChanged += HandleKeyboardShortcutsChanged;
    }

    private void HandleCircuitMessage(object? sender, CircuitMessage message)
    {
        switch (message.MessageType)
        {
            case "undo-redo-labels-update":
                if (!string.IsNullOrEmpty(message.Payload))
                {
                    try
                    {
                        var labels = JsonSerializer.Deserialize<UndoRedoLabelsPayload>(message.Payload, _jsonOptions);
                        UpdateUndoRedoMenuLabels(labels?.UndoLabel, labels?.RedoLabel,
                            labels?.UndoEnabled, labels?.RedoEnabled);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error parsing undo-redo-labels-update payload: {ex.Message}"));
                    }
                }
                break;
            case "menu-state-update":
                if (!string.IsNullOrEmpty(message.Payload))
                {
                    try
                    {
                        var snap = JsonSerializer.Deserialize<MenuStateSnapshot>(message.Payload, _jsonOptions);
                        bool changed;
                        lock (_menuStateGate)
                            changed = snap != null && ApplyMenuStateSnapshot(snap);
                        if (changed)
                            RebuildMenu();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error parsing menu-state-update payload: {ex.Message}"));
                    }
                }
                break;
            case "menu-command-ids-request":
                BroadcastMenuCommandIds();
                break;
        }
    }

    private bool ApplyMenuStateSnapshot(MenuStateSnapshot snapshot)
    {
        bool changed = false;
        foreach (var item in snapshot.Items)
        {
            if (string.IsNullOrEmpty(item.Id)) continue;
            bool hadState = _currentMenuState.TryGetValue(item.Id, out var existing);
            if (!hadState || existing!.Enabled != item.Enabled || existing.Checked != item.Checked ||
                existing.Title != item.Title || existing.Visible != item.Visible)
            {
                _currentMenuState[item.Id] = item;
                changed = true;
            }
        }
        if (snapshot.Lists != null)
        {
            foreach (var kv in snapshot.Lists)
            {
                var listId = kv.Key;
                var items = kv.Value;
                _currentDynamicLists.TryGetValue(listId, out var prior);
                if (prior == null || JsonSerializer.Serialize(prior) != JsonSerializer.Serialize(items))
                {
                    _currentDynamicLists[listId] = items;
                    changed = true;
                }
            }
        }
        if (!string.IsNullOrEmpty(snapshot.FocusKind) && snapshot.FocusKind != _currentFocusKind)
        {
            _currentFocusKind = snapshot.FocusKind;
            changed = true;
        }
        if (snapshot.HasSelection is { } hasSelection && hasSelection != _currentHasSelection)
        {
            _currentHasSelection = hasSelection;
            changed = true;
        }
        return changed;
    }

    private string _currentFocusKind = FocusKindThought;

    // Publishes the command ids and dynamic list ids of the current menu so
    // the Blazor host knows which state to push.
    private void BroadcastMenuCommandIds()
    {
        // The sets are read under the gate that a rebuild clears and refills them under.
        MenuRegistration registration;
        lock (_menuStateGate)
        {
            if (_liveCommandIds.Count == 0 && _dynamicListIds.Count == 0) return;

            registration = new MenuRegistration
            {
                CommandIds = _liveCommandIds.ToList(),
                DynamicListIds = _dynamicListIds.ToList(),
                VisibilityGatedCommandIds = _visibilityGatedIds.ToList(),
                CheckableCommandIds = _checkableIds.ToList(),
                EditorFocusGatedCommandIds = _editorFocusGatedIds.ToList()
            };
        }
        var payload = JsonSerializer.Serialize(registration);
        _messageBus.Publish(new CircuitMessage("menu-command-ids", payload,
            0, CircuitMessageSource.ClientHost));
    }

    /// <summary>Renders a dynamic list into native submenu children and
    /// marks the list id as rendered.</summary>
    private List<MenuItem> BuildDynamicChildren(string listId)
    {
        _dynamicListIds.Add(listId);
        var children = new List<MenuItem>();
        if (_currentDynamicLists.TryGetValue(listId, out var dynamicItems) && dynamicItems.Count > 0)
        {
            foreach (var it in dynamicItems)
            {
                var capturedItemId = it.Id;
                var child = new MenuItem
                {
                    Click = () => ExecuteDynamicCommand(listId, capturedItemId)
                };
                if (!string.IsNullOrEmpty(it.IconPath))
                {
                    // Icon-only item
                    child.Type = MenuType.checkbox;
                    child.Icon = it.IconPath;
                    child.Label = "";
                    child.Checked = it.Checked;
                }
                else
                {
                    child.Type = MenuType.checkbox;
                    child.Label = it.Label;
                    child.Checked = it.Checked;
                }
                children.Add(child);
            }
        }
        return children;
    }

    // Reserved item id sent when the leading "Create new..." entry of a
    // dynamic submenu is clicked.
    public const string CREATE_NEW_DYNAMIC_ITEM_ID = "create-new";

    private MenuItem CreateDynamicSubmenu(string label, string listId, string? iconName = null,
        string? createItemLabel = null)
    {
        // Optional leading "Create new..." entry; without it an empty list
        // gets a disabled "(none)" placeholder.
        var children = BuildDynamicChildren(listId);
        if (createItemLabel != null)
        {
            var createNewChildren = new List<MenuItem>
            {
                new()
                {
                    Label = createItemLabel,
                    Icon = MenuIconCatalog.GetIconPathForIconName("plus"),
                    Click = () => ExecuteDynamicCommand(listId, CREATE_NEW_DYNAMIC_ITEM_ID)
                }
            };
            if (children.Count > 0)
            {
                createNewChildren.Add(CreateSeparator());
                createNewChildren.AddRange(children);
            }
            children = createNewChildren;
        }
        else if (children.Count == 0)
        {
            children.Add(new MenuItem
            {
                Label = L("Item.None", "(none)"),
                Enabled = false
            });
        }
        var item = new MenuItem
        {
            Label = label,
            Type = MenuType.submenu,
            Submenu = children.ToArray()
        };
        if (iconName != null)
        {
            var iconPath = MenuIconCatalog.GetIconPathForIconName(iconName);
            if (iconPath != null) item.Icon = iconPath;
        }
        return item;
    }

    private void ExecuteDynamicCommand(string listId, string itemId)
    {
        try
        {
            logger.Info(LogMessage.Create($"Dynamic menu command: list={listId} item={itemId}"));
            var payloadJson = JsonSerializer.Serialize(new { listId, itemId });
            _messageBus.Publish(new CircuitMessage("native-menu-dynamic", payloadJson, 0, CircuitMessageSource.ClientHost));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error executing dynamic menu command '{listId}/{itemId}': {ex}"));
        }
    }

    private void HandleKeyboardShortcutsChanged(object? sender, EventArgs e)
    {
        RebuildMenu();
    }

    // Menu rebuild state — state changes and menu construction go through
    // _menuStateGate so a burst of messages coalesces into one build.
    private readonly object _menuStateGate = new();
    private DateTime _lastRebuildUtc = DateTime.MinValue;
    private bool _rebuildQueued;

    // Upper rebuild rate — one build covers any burst, and the trailing edge
    // guarantees the last pushed state is always applied.
    private const int REBUILD_MIN_INTERVAL_MS = 200;

    private void RebuildMenu()
    {
        // No menu has been set up yet.
        if (_currentShortcuts == null) return;

        lock (_menuStateGate)
        {
            if (_rebuildQueued) return;
            var sinceLast = (DateTime.UtcNow - _lastRebuildUtc).TotalMilliseconds;
            if (sinceLast < REBUILD_MIN_INTERVAL_MS)
            {
                _rebuildQueued = true;
                var delay = Math.Max(1, REBUILD_MIN_INTERVAL_MS - (int)sinceLast);
                _ = Task.Run(async () =>
                {
                    await Task.Delay(delay);
                    lock (_menuStateGate)
                    {
                        _rebuildQueued = false;
                        _lastRebuildUtc = DateTime.UtcNow;
                    }
                    RebuildMenuNow();
                });
                return;
            }
            _lastRebuildUtc = DateTime.UtcNow;
        }
        RebuildMenuNow();
    }

    private void RebuildMenuNow()
    {
        lock (_menuStateGate)
        {
            _currentShortcuts = _clientInfo.GetLoadedInputBindings();
            try
            {
                var menu = BuildApplicationMenu(_currentShortcuts);
                Electron.Menu.SetApplicationMenu(menu);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error rebuilding menu: {ex.Message}"));
            }
        }
    }

    // Setup macOS native menu bar on startup
    public async Task SetupApplicationMenuAsync()
    {
        if (!OperatingSystem.IsMacOS()) return;

        try
        {
            logger.Info(LogMessage.Create($"Setting up native macOS menu bar"));

            _currentShortcuts = _clientInfo.GetLoadedInputBindings();
            var menu = BuildApplicationMenu(_currentShortcuts);
            Electron.Menu.SetApplicationMenu(menu);

            _clientInfo.NativeMenuOwnsSystemUndoRedo = true;

            logger.Info(LogMessage.Create($"Native macOS menu bar setup complete"));
            _messageBus.Publish(new CircuitMessage("request-undo-redo-labels", null, 0,
                CircuitMessageSource.ClientHost));
            BroadcastMenuCommandIds();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to set up macOS menu bar: {ex}"));
        }

        await Task.CompletedTask;
    }

    private MenuItem[] BuildApplicationMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        _liveCommandIds.Clear();
        _visibilityGatedIds.Clear();
        _checkableIds.Clear();
        _editorFocusGatedIds.Clear();
        _dynamicListIds.Clear();
        var menuItems = new List<MenuItem>
        {
            // App Menu (macOS)
            BuildTheBrainAppMenu(shortcuts),

            // File
            BuildFileMenu(shortcuts),

            // Edit Menu - Standard edit operations
            BuildEditMenu(shortcuts)
        };
        // Context-sensitive middle menu: the Link menu while a link has
        // focus, otherwise the Thought menu; the Selection menu only while
        // there is a selection.
        var thoughtMenu = BuildThoughtMenu(shortcuts);
        var linkMenu = BuildLinkMenu(shortcuts);
        menuItems.Add(_currentFocusKind == FocusKindLink ? linkMenu : thoughtMenu);
        var selectionMenu = BuildSelectionMenu(shortcuts);
        if (_currentHasSelection)
            menuItems.Add(selectionMenu);

        menuItems.AddRange(new[]
        {
            // Note
            BuildNoteMenu(shortcuts),

            // Brain
            BuildBrainMenu(shortcuts),

            // View
            BuildViewMenu(shortcuts),

            // Go
            BuildGoMenu(shortcuts),

            // Window
            BuildWindowMenu(shortcuts),

            // Help
            BuildHelpMenu(shortcuts),

#if DEBUG
            // Debug Menu
            BuildDebugMenu(shortcuts)
#endif
        });

        return [.. menuItems];
    }

    private MenuItem BuildTheBrainAppMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var accountSubmenu = new MenuItem
        {
            Label = L("Submenu.Account", "Account"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("circle-user"),
            Submenu =
            [
                CreateMenuItem("Account Info && Tools", "Account.AccountInfoAndTools", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Notifications", "Account.ToggleNotificationsDisplay", shortcuts,
                    registerAccelerator: false, live: true, dynamicTitle: true, visibilityGated: true),
                CreateMenuItem("API Keys...", "Account.ApiKeys", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateMenuItem("TeamBrain Management", "Account.TeamBrainManagement", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateMenuItem("Manage Users", "Admin.ManageUsers", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateSeparator(),
                CreateMenuItem("Log Out", "Account.LogOut", shortcuts, registerAccelerator: false, live: true, dynamicTitle: true)
            ]
        };

        var items = new List<MenuItem>
        {
            CreateMenuItem("About TheBrain", "Account.AboutTheBrain", shortcuts),
            CreateMenuItem("Check for Updates...", "MainMenu.Help.CheckForUpdate", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("View Release Notes", "MainMenu.Help.ReleaseNotes", shortcuts),
            CreateSeparator(),
            CreateMenuItem("Settings...", "MainMenu.Settings", shortcuts),
            CreateSeparator(),
            accountSubmenu,
            CreateSeparator(),
            new MenuItem
            {
                Role = MenuRole.services,
                Label = L("Role.Services", "Services")
            },
            CreateSeparator(),
            new MenuItem
            {
                Role = MenuRole.hide,
                Label = L("Role.Hide", "Hide TheBrain")
            },
            new MenuItem
            {
                Role = MenuRole.hideOthers,
                Label = L("Role.HideOthers", "Hide Others")
            },
            new MenuItem
            {
                Role = MenuRole.unhide,
                Label = L("Role.ShowAll", "Show All")
            },
            CreateSeparator(),
            CreateMenuItem("Quit TheBrain", "MainMenu.File.Exit", shortcuts, defaultAccelerator: "Command+Q")
        };

        return new MenuItem
        {
            Label = L("Menu.TheBrain", "TheBrain"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildFileMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var importSubmenu = new MenuItem
        {
            Label = L("Submenu.ImportBrain", "Import Brain"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("Brain.ImportBrain"),
            Submenu =
            [
                CreateMenuItem("Brain Archive...", "Brain.ImportBrainArchive", shortcuts, registerAccelerator: false, iconName: "archive"),
                CreateMenuItem("Text Outline...", "Brain.ImportTextOutline", shortcuts, registerAccelerator: false, iconName: "file-text"),
                CreateMenuItem("Folders...", "Brain.ImportFolders", shortcuts, registerAccelerator: false, iconName: "folder"),
                CreateMenuItem("TheBrain 8...", "Brain.ImportTheBrain8", shortcuts, registerAccelerator: false, iconName: "8"),
                CreateSeparator(),
                CreateMenuItem("Markdown Files...", "Brain.ImportMarkdownFiles", shortcuts, registerAccelerator: false, iconName: "fa-brands markdown"),
                CreateMenuItem("Obsidian Vault...", "Brain.ImportObsidianVault", shortcuts, registerAccelerator: false, iconName: "fa-solid vault"),
                CreateMenuItem("Evernote...", "Brain.ImportEvernote", shortcuts, registerAccelerator: false, iconName: "fa-brands evernote"),
                CreateSeparator(),
                CreateMenuItem("MindManager...", "Brain.ImportMindManager", shortcuts, registerAccelerator: false, iconName: "m"),
                CreateMenuItem("FreeMind...", "Brain.ImportFreeMind", shortcuts, registerAccelerator: false, iconName: "sitemap"),
                CreateMenuItem("XMind...", "Brain.ImportXMind", shortcuts, registerAccelerator: false, iconName: "diagram-project"),
                CreateMenuItem("OPML...", "Brain.ImportOpml", shortcuts, registerAccelerator: false, iconName: "list-tree")
            ]
        };

        var exportSubmenu = new MenuItem
        {
            Label = L("Submenu.ExportBrain", "Export Brain"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("Brain.ExportBrain"),
            Submenu =
            [
                CreateMenuItem("Brain Archive...", "Brain.ExportBrainArchive", shortcuts, registerAccelerator: false, live: true, iconName: "archive"),
                CreateMenuItem("Text Outline...", "Brain.ExportTextOutline", shortcuts, registerAccelerator: false, live: true, iconName: "text"),
                CreateMenuItem("Folders...", "Brain.ExportFolders", shortcuts, registerAccelerator: false, live: true, iconName: "folder"),
                CreateMenuItem("Markdown Files...", "Brain.ExportMarkdownFiles", shortcuts, registerAccelerator: false, live: true, iconName: "fa-brands markdown"),
                CreateMenuItem("JSON Files...", "Brain.ExportJsonFiles", shortcuts, registerAccelerator: false, live: true, iconName: "code")
            ]
        };

        var items = new List<MenuItem>
        {
            CreateMenuItem("New Brain...", "Brain.NewBrain", shortcuts),
            CreateMenuItem("Open Brains List", "MainMenu.File.OpenBrainsTab", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("New Window", "MainMenu.File.NewWindow", shortcuts),
            CreateMenuItem("New Tab", "MainMenu.File.NewTab", shortcuts),
            CreateSeparator(),
            importSubmenu,
            exportSubmenu,
            CreateMenuItem("Back Up to Brain Archive...", "Brain.BackupToBrainArchive", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Print...", "Select.Print", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Manage Servers...", "MainMenu.File.ManageEndpoints", shortcuts, registerAccelerator: false),
            CreateMenuItem("Remove Decrypted File Copies", "MainMenu.File.ClearDecryptedCopies", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Close Tab", "MainMenu.File.CloseTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Close Window", "MainMenu.File.CloseWindow", shortcuts, registerAccelerator: false)
        };

        return new MenuItem
        {
            Label = L("Menu.File", "File"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildEditMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var items = new List<MenuItem>
        {
            CreateInternalUndoMenuItem(),
            CreateInternalRedoMenuItem(),
            CreateSeparator(),
            new()
            {
                Role = MenuRole.cut,
                Label = L("Role.Cut", "Cut")
            },
            new()
            {
                Role = MenuRole.copy,
                Label = L("Role.Copy", "Copy")
            },
            new()
            {
                Role = MenuRole.paste,
                Label = L("Role.Paste", "Paste")
            },
            CreateMenuItem("Paste and Match Style", "Notes.PasteWithoutFormatting", shortcuts,
                defaultAccelerator: "Command+Shift+V"),
            CreateMenuItem("Paste onto Plex", "View.PasteOnPlex", shortcuts, registerAccelerator: false),
            new()
            {
                Role = MenuRole.selectAll,
                Label = L("Role.SelectAll", "Select All")
            }
        };

        return new MenuItem
        {
            Label = L("Menu.Edit", "Edit"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    // Undo/Redo items carry the current action label pushed by the Blazor
    // host and dispatch their commands through it.

    private MenuItem CreateInternalUndoMenuItem()
    {
        var label = string.IsNullOrEmpty(_currentUndoLabel)
            ? L("Item.Undo", "Undo")
            : L("Item.Undo", "Undo") + " " + _currentUndoLabel;

        return new MenuItem
        {
            Label = label,
            Icon = MenuIconCatalog.GetIconPathForCommand("MainMenu.Edit.Undo"),
            Click = () => ExecuteCommand("MainMenu.Edit.Undo"),
            Enabled = _currentUndoEnabled,
            Accelerator = "CommandOrControl+Z"
        };
    }

    private MenuItem CreateInternalRedoMenuItem()
    {
        var label = string.IsNullOrEmpty(_currentRedoLabel)
            ? L("Item.Redo", "Redo")
            : L("Item.Redo", "Redo") + " " + _currentRedoLabel;

        return new MenuItem
        {
            Label = label,
            Icon = MenuIconCatalog.GetIconPathForCommand("MainMenu.Edit.Redo"),
            Click = () => ExecuteCommand("MainMenu.Edit.Redo"),
            Enabled = _currentRedoEnabled,
            Accelerator = "Shift+CommandOrControl+Z"
        };
    }

    /// <summary>
    /// Updates the menu item labels with the current Undo/Redo text.
    /// Called by the Blazor host when undo/redo state changes.
    /// </summary>
    public void UpdateUndoRedoMenuLabels(string? undoLabel, string? redoLabel,
        bool? undoEnabled = null, bool? redoEnabled = null)
    {
        var enableUndo = undoEnabled ?? !string.IsNullOrEmpty(undoLabel);
        var enableRedo = redoEnabled ?? !string.IsNullOrEmpty(redoLabel);

        lock (_menuStateGate)
        {
            if (_currentUndoLabel == undoLabel && _currentRedoLabel == redoLabel &&
                _currentUndoEnabled == enableUndo && _currentRedoEnabled == enableRedo)
                return;
            _currentUndoLabel = undoLabel;
            _currentRedoLabel = redoLabel;
            _currentUndoEnabled = enableUndo;
            _currentRedoEnabled = enableRedo;
        }

        RebuildMenu();
        logger.Debug(LogMessage.Create($"Rebuilt menu with undo={undoLabel ?? "(none)"} ({enableUndo}), redo={redoLabel ?? "(none)"} ({enableRedo})"));
    }

    private MenuItem BuildNoteMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var paragraphSubmenu = new MenuItem
        {
            Label = L("Submenu.Paragraph", "Paragraph"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("paragraph"),
            Submenu =
            [
                CreateMenuItem("Normal", "Notes.ParagraphFormatting.Normal", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 1", "Notes.ParagraphFormatting.Heading1", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 2", "Notes.ParagraphFormatting.Heading2", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 3", "Notes.ParagraphFormatting.Heading3", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 4", "Notes.ParagraphFormatting.Heading4", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 5", "Notes.ParagraphFormatting.Heading5", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 6", "Notes.ParagraphFormatting.Heading6", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Bulleted List", "Notes.ParagraphFormatting.ListBullet", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Numbered List", "Notes.ParagraphFormatting.ListOrdered", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Checklist", "Notes.ParagraphFormatting.ListCheck", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Code Block", "Notes.ParagraphFormatting.CodeBlock", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Align Left", "Notes.ParagraphFormatting.JustifyLeft", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Align Center", "Notes.ParagraphFormatting.JustifyCenter", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Align Right", "Notes.ParagraphFormatting.JustifyRight", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Indent", "Notes.ParagraphFormatting.Indent", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Outdent", "Notes.ParagraphFormatting.Outdent", shortcuts, registerAccelerator: false, editorFocusGated: true)
            ]
        };

        var insertSubmenu = new MenuItem
        {
            Label = L("Submenu.Insert", "Insert"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("plus"),
            Submenu =
            [
                CreateMenuItem("Thought or Web Link...", "Notes.InsertThoughtOrWebLink", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Image...", "Notes.InsertImage", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Table", "Notes.InsertTable", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Date", "Notes.InsertDate", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Mathematical Expression", "Notes.InsertMathematicalExpression", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Table of Contents", "Notes.InsertTOC", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Horizontal Rule", "Notes.InsertHorizontalRule", shortcuts, registerAccelerator: false, editorFocusGated: true)
            ]
        };

        // Table submenu - delete/duplicate/move rows and columns, split and
        // merge, and alignment of table, row, column and cell.
        var tableSubmenu = new MenuItem
        {
            Label = L("Submenu.Table", "Table"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("table"),
            Submenu =
            [
                CreateMenuItem("Delete Row", "Notes.Table.DeleteRow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Delete Column", "Notes.Table.DeleteColumn", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Duplicate Row", "Notes.Table.DuplicateRow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Duplicate Column", "Notes.Table.DuplicateColumn", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Move Row Up", "Notes.Table.MoveRowUp", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Row Down", "Notes.Table.MoveRowDown", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Column Left", "Notes.Table.MoveColumnLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Column Right", "Notes.Table.MoveColumnRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Split Table", "Notes.Table.SplitTable", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Merge with Table Above", "Notes.Table.MergeTableAbove", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Merge with Table Below", "Notes.Table.MergeTableBelow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                new MenuItem
                {
                    Label = L("Submenu.AlignTable", "Align Table"), Type = MenuType.submenu,
                    Submenu =
                    [
                        CreateMenuItem("Left", "Notes.Table.JustifyLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.JustifyCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.JustifyRight", shortcuts, registerAccelerator: false, editorFocusGated: true)
                    ]
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignRow", "Align Row"), Type = MenuType.submenu,
                    Submenu =
                    [
                        CreateMenuItem("Left", "Notes.Table.AlignRowLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignRowCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignRowRight", shortcuts, registerAccelerator: false, editorFocusGated: true)
                    ]
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignColumn", "Align Column"), Type = MenuType.submenu,
                    Submenu =
                    [
                        CreateMenuItem("Left", "Notes.Table.AlignColumnLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignColumnCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignColumnRight", shortcuts, registerAccelerator: false, editorFocusGated: true)
                    ]
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignCell", "Align Cell"), Type = MenuType.submenu,
                    Submenu =
                    [
                        CreateMenuItem("Left", "Notes.Table.AlignCellLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignCellCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignCellRight", shortcuts, registerAccelerator: false, editorFocusGated: true)
                    ]
                },
                CreateSeparator(),
                CreateMenuItem("Table Theme...", "Notes.Table.Theme", shortcuts, registerAccelerator: false, editorFocusGated: true)
            ]
        };

        // Outline submenu - collapse toggles, expand/collapse extents, line moves
        var outlineSubmenu = new MenuItem
        {
            Label = L("Submenu.Outline", "Outline"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("list-tree"),
            Submenu =
            [
                CreateMenuItem("Toggle Collapse", "Notes.ExpandCollapseToggle", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Expand This Level", "Notes.ExpandHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse This Level", "Notes.CollapseHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse Others", "Notes.CollapseAllExceptHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Expand All", "Notes.ExpandAll", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse All", "Notes.CollapseAll", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Move Line Up", "Notes.MoveLineUp", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Line Down", "Notes.MoveLineDown", shortcuts, registerAccelerator: false, editorFocusGated: true)
            ]
        };

        var items = new List<MenuItem>
        {
            CreateMenuItem("Bold", "Notes.Formatting.Bold", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Italic", "Notes.Formatting.Italic", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Underline", "Notes.Formatting.Underline", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Strikethrough", "Notes.Formatting.Strike", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Code", "Notes.Formatting.Code", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Superscript", "Notes.Formatting.Superscript", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Subscript", "Notes.Formatting.Subscript", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Remove Formatting", "Notes.Formatting.Remove", shortcuts, registerAccelerator: false, editorFocusGated: true),
            CreateSeparator(),
            paragraphSubmenu,
            insertSubmenu,
            tableSubmenu,
            outlineSubmenu,
            CreateSeparator(),
            CreateMenuItem("Copy Formatting", "Notes.CopyFormatting", shortcuts, registerAccelerator: false, editorFocusGated: true),
            CreateMenuItem("Paste Formatting", "Notes.PasteFormatting", shortcuts, registerAccelerator: false, editorFocusGated: true),
            new MenuItem
            {
                Label = L("Submenu.CopyAs", "Copy As"), Type = MenuType.submenu,
                Icon = MenuIconCatalog.GetIconPathForIconName("copy"),
                Submenu =
                [
                    CreateMenuItem("Plain Text", "Notes.CopyAsPlainText", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    CreateMenuItem("Markdown", "Notes.CopyAsMarkdown", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    CreateMenuItem("HTML Source", "Notes.CopyAsHtmlSource", shortcuts, registerAccelerator: false, editorFocusGated: true)
                ]
            },
            CreateSeparator(),
            CreateMenuItem("Find in Note...", "Notes.FindReplace", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Edit as Text", "Notes.EditAsText", shortcuts, registerAccelerator: false, type: MenuType.checkbox)
        };

        return new MenuItem
        {
            Label = L("Menu.Note", "Note"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildViewMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var navigationModeSubmenu = new MenuItem
        {
            Label = L("Submenu.NavigationMode", "Navigation Mode"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("View.SetNavigationMode"),
            Submenu =
            [
                CreateMenuItem("Plex", "View.ShowPlexNavigation", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Tree", "View.ShowTree", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Cards", "View.ShowCards", shortcuts, registerAccelerator: false, type: MenuType.radio)
            ]
        };

        var plexLayoutSubmenu = new MenuItem
        {
            Label = L("Submenu.PlexLayout", "Plex Layout"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("diagram-project"),
            Submenu =
            [
                CreateMenuItem("Normal", "View.PlexLayoutNormal", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Outline", "View.PlexLayoutOutline", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Mind Map", "View.PlexLayoutMindMap", shortcuts, registerAccelerator: false, type: MenuType.radio)
            ]
        };

        // Split choices, Navigation/Content maximize, and the layout swap.
        var plexPositionSubmenu = new MenuItem
        {
            Label = L("Submenu.WindowLayout", "Window Layout"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("table-columns"),
            Submenu =
            [
                CreateMenuItem("Split Best Fit", "View.PlexPosAuto", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Split Horizontally", "View.PlexPosTop", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Split Vertically", "View.PlexPosLeft", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Maximize Navigation", "View.SetPlexViewMode", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Maximize Content", "View.SetContentViewMode", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Swap Navigation && Content", "View.ReverseLayout", shortcuts, registerAccelerator: false, type: MenuType.checkbox)
            ]
        };

        var textSizeSubmenu = new MenuItem
        {
            Label = L("Submenu.TextSize", "Text Size"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("text-height"),
            Submenu =
            [
                CreateMenuItem("Extra Small", "View.PlexFontSize.ExtraSmall", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Small", "View.PlexFontSize.Small", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Medium", "View.PlexFontSize.Medium", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Large", "View.PlexFontSize.Large", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Extra Large", "View.PlexFontSize.ExtraLarge", shortcuts, registerAccelerator: false, type: MenuType.radio)
            ]
        };

        // Sort Thoughts By submenu — sort orders, Custom toggle + Clear Custom Order.
        var sortThoughtsSubmenu = new MenuItem
        {
            Label = L("Submenu.SortThoughtsBy", "Sort Thoughts By"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("arrow-down-short-wide"),
            Submenu =
            [
                CreateMenuItem("Name", "View.ArrangeThoughtsByName", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Type", "View.ArrangeThoughtsByType", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Modified", "View.ArrangeThoughtsByModified", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Created", "View.ArrangeThoughtsByCreated", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Activated", "View.ArrangeThoughtsByActivated", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Name (Reverse)", "View.ArrangeThoughtsByNameReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Type (Reverse)", "View.ArrangeThoughtsByTypeReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Modified (Reverse)", "View.ArrangeThoughtsByModifiedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Created (Reverse)", "View.ArrangeThoughtsByCreatedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Activated (Reverse)", "View.ArrangeThoughtsByActivatedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Custom", "View.ArrangeThoughtsByCustom", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Clear Custom Order", "View.ClearCustomOrder", shortcuts, registerAccelerator: false, live: true)
            ]
        };

        var panelsSubmenu = new MenuItem
        {
            Label = L("Submenu.Panels", "Panels"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("toolbox"),
            Submenu =
            [
                CreateMenuItem("AI Chat", "View.ShowAiChat", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("To-Do List", "View.ShowToDoList", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Report", "View.ShowReport", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Timeline", "View.ShowTimeline", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Interactive Tutorials", "View.ShowInteractiveTutorials", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Selection", "View.ShowSelection", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Pins", "View.ShowPins", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Types", "View.ShowTypes", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Tags", "View.ShowTags", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("BrainBox", "View.ShowBrainBox", shortcuts, registerAccelerator: false, live: true)
            ]
        };

        var noteFootersSubmenu = new MenuItem
        {
            Label = L("Submenu.NoteFooters", "Note Footers"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("link"),
            Submenu =
            [
                CreateMenuItem("Mapped Links", "Notes.ToggleShowMappedLinks", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Backlinks", "Notes.ToggleShowBacklinks", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Unlinked Mentions", "Notes.ToggleShowUnlinkedMentions", shortcuts, registerAccelerator: false, type: MenuType.checkbox)
            ]
        };

        var items = new List<MenuItem>
        {
            navigationModeSubmenu,
            plexLayoutSubmenu,
            plexPositionSubmenu,
            textSizeSubmenu,
            CreateSeparator(),
            CreateMenuItem("Expand All", "View.PlexExpandAll", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Collapse All", "View.PlexCollapseAll", shortcuts, registerAccelerator: false, live: true),
            sortThoughtsSubmenu,
            CreateSeparator(),
            panelsSubmenu,
            CreateSeparator(),
            CreateMenuItem("Show Forgotten Thoughts", "View.ShowForgottenThoughts", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Hide Private Thoughts", "View.HidePrivateThoughts", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Show Pins in Plex", "View.ShowPinsInPlex", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            noteFootersSubmenu,
            CreateSeparator(),
            CreateMenuItem("Brain Theme...", "View.BrainTheme", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Wander", "View.Wander", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Presentation Mode", "View.PresentationMode", shortcuts, registerAccelerator: false, live: true)
        };

        return new MenuItem
        {
            Label = L("Menu.View", "View"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildGoMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var pinnedThoughtsSubmenu = CreateDynamicSubmenu(L("Submenu.PinnedThoughts", "Pinned Thoughts"), "PinnedThoughts", iconName: "thumbtack");

        var items = new List<MenuItem>
        {
            CreateMenuItem("Back", "Brain.NavigateBackward", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Forward", "Brain.NavigateForward", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Home Thought", "Brain.ActivateHomeThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Search...", "View.ShowSearch", shortcuts, registerAccelerator: false, live: true),
            pinnedThoughtsSubmenu,
            CreateSeparator(),
            CreateMenuItem("Focus Plex", "Brain.FocusPlex", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Focus Notes", "Brain.FocusNotes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Brains List", "Account.BrainsList", shortcuts, registerAccelerator: false, live: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Go", "Go"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    // Link menu, shown in place of the Thought menu while a link has focus.
    private MenuItem BuildLinkMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var setTypeSubmenu = CreateDynamicSubmenu(L("Submenu.SetType", "Set Type"), "LinkTypes", iconName: "shapes");

        var items = new List<MenuItem>
        {
            setTypeSubmenu,
            CreateSeparator(),
            CreateMenuItem("Copy Link Properties", "Link.CopyLinkProperties", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Paste Link Properties", "Link.PasteLinkProperties", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            BuildAddAttachmentSubmenu(shortcuts),
            CreateMenuItem("Open Notes", "Link.ShowNotes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Edit Link Types...", "Link.EditLinkTypes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Unlink", "Link.Unlink", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Properties", "Link.ShowProperties", shortcuts, registerAccelerator: false, live: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Link", "Link"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildBrainMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var brainIconSubmenu = new MenuItem
        {
            Label = L("Submenu.BrainIcon", "Brain Icon"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("image"),
            Submenu =
            [
                CreateMenuItem("Set Brain Icon...", "Brain.SetBrainIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Remove Brain Icon", "Brain.RemoveBrainIcon", shortcuts, registerAccelerator: false, live: true)
            ]
        };
        var items = new List<MenuItem>
        {
            CreateMenuItem("Sync", "Brain.Sync", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Sync Automatically", "Brain.AutoSync", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Sync Status...", "Account.SyncStatus", shortcuts, registerAccelerator: false, live: true, dynamicTitle: true, visibilityGated: true),
            CreateMenuItem("Light Sync Attachments", "Brain.AttachmentsLightSync", shortcuts, registerAccelerator: false, type: MenuType.checkbox, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Brain Access and Sharing...", "Brain.BrainAccessAndSharing", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Brain Settings...", "Brain.BrainSettings", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Find and Replace...", "Brain.BrainFindAndReplace", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Rebuild Search Index", "Brain.RebuildBrainIndex", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Verify Data Integrity", "Brain.PerformDataIntegrityScan", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Statistics...", "Brain.BrainStatistics", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Activity Report...", "Brain.ActivityReport", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Show Brain History...", "Brain.ShowHistory", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("All Types Visible When Parent", "Thought.AllTypesVisibleWhenParent", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("All Types Hidden When Parent", "Thought.AllTypesNotVisibleWhenParent", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            brainIconSubmenu,
            CreateMenuItem("Rename Brain...", "Brain.RenameBrain", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Brain ID", "Brain.CopyId", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Delete Local Brain", "Brain.DeleteLocalBrain", shortcuts, registerAccelerator: false, live: true, visibilityGated: true),
            CreateMenuItem("Delete Brain...", "Brain.DeleteRemoteBrain", shortcuts, registerAccelerator: false, live: true, visibilityGated: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Brain", "Brain"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    // Thought menu, shown while no link has focus.
    private MenuItem BuildThoughtMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var iconSubmenu = new MenuItem
        {
            Label = L("Submenu.Icon", "Icon"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("image"),
            Submenu =
            [
                CreateMenuItem("View Icon", "Thought.ViewThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Select Stock Icon...", "Thought.SelectStockIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Upload Icon...", "Thought.UploadThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Paste Icon", "Thought.PasteThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Copy Icon", "Thought.CopyThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Delete Icon", "Thought.DeleteThoughtIcon", shortcuts, registerAccelerator: false, live: true)
            ]
        };

        var shareSubmenu = new MenuItem
        {
            Label = L("Submenu.Share", "Share"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("share-nodes"),
            Submenu =
            [
                CreateMenuItem("Share Thought Page", "Thought.ShareThought", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Remove Shared Page", "Thought.UnshareThought", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Manage Shared Pages...", "Thought.ManageSharedPages", shortcuts, registerAccelerator: false, live: true)
            ]
        };

        var items = new List<MenuItem>
        {
            CreateMenuItem("Create Child", "Thought.CreateOrLinkChild", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Parent", "Thought.CreateOrLinkParent", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Jump Thought", "Thought.CreateOrLinkJump", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Orphan Thought", "Thought.CreateOrActivateOrphan", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Copy Thought", "Thought.CopyThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Local Thought URL", "Thought.CopyLocalThoughtUrl", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Web Thought URL", "Thought.CopyWebThoughtUrl", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Paste Thought Colors", "Thought.PasteThoughtColors", shortcuts, registerAccelerator: false),
            CreateMenuItem("Duplicate Thought", "Thought.DuplicateThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateDynamicSubmenu(L("Submenu.SetType", "Set Type"), "ThoughtTypes", "shapes", L("Item.NewType", "New Type...")),
            CreateDynamicSubmenu(L("Submenu.SetTags", "Set Tags"), "Tags", "tags", L("Item.NewTag", "New Tag...")),
            CreateMenuItem("Change Thought Kind", "Thought.ChangeThoughtKind", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            iconSubmenu,
            BuildAddAttachmentSubmenu(shortcuts),
            CreateMenuItem("Delete Attachment...", "Attachment.DeleteAttachment", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Open Notes", "Thought.ShowNotes", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Web Search", "Thought.WebSearch", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Add Event to Thought...", "CalendarEvent.CreateEventForThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Toggle Selection", "Thought.ToggleSelection", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Select Related...", "Select.SelectRelated", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Pin Thought", "Thought.TogglePin", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Set as Home Thought", "Thought.SetHomeThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Make Private", "Thought.TogglePrivateThought", shortcuts, registerAccelerator: false, type: MenuType.checkbox, visibilityGated: true),
            CreateSeparator(),
            shareSubmenu,
            CreateMenuItem("Open in New Tab", "Thought.OpenThoughtInNewTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Open in New Window", "Thought.OpenThoughtInNewWindow", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Remember Thought", "Thought.RememberThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Forget Thought", "Thought.ForgetThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Delete Thought", "Thought.DeleteThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Show History", "Thought.ShowHistory", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Properties", "Thought.Properties", shortcuts, registerAccelerator: false, live: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Thought", "Thought"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    // Selection menu, shown only while there is a selection.
    private MenuItem BuildSelectionMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var items = new List<MenuItem>
        {
            CreateMenuItem("Clear Selection", "Select.Clear", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Copy Thoughts", "Select.Copy", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy as Text Outline", "Select.CopyAsTextOutline", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy as Text Outline with Notes", "Select.CopyAsTextOutlineWithNote", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateDynamicSubmenu(L("Submenu.SetType", "Set Type"), "SelectionTypes", "shapes", L("Item.NewType", "New Type...")),
            CreateDynamicSubmenu(L("Submenu.SetTags", "Set Tags"), "SelectionTags", "tags", L("Item.NewTag", "New Tag...")),
            CreateSeparator(),
            CreateMenuItem("Link Selection as Children", "Select.LinkAsChildren", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Link Selection as Parents", "Select.LinkAsParents", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Link Selection as Jumps", "Select.LinkAsJumps", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Unlink Selection", "Select.Unlink", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Make Private", "Select.MakePrivate", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Make Public", "Select.MakePublic", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Create Document...", "Select.CreateDocument", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Forget Thoughts", "Select.ForgetThoughts", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Remember Thoughts", "Select.RememberThoughts", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Delete Thoughts", "Select.DeleteThoughts", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Merge Thoughts", "Select.MergeThoughts", shortcuts, registerAccelerator: false, live: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Selection", "Selection"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    // Add Attachment submenu, shared by the Thought and Link menus.
    private MenuItem BuildAddAttachmentSubmenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        return new MenuItem
        {
            Label = L("Submenu.AddAttachment", "Add Attachment"), Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("paperclip"),
            Submenu =
            [
                CreateMenuItem("Link to File", "Attachment.LinkToFileAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Link to Folder", "Attachment.LinkToFolderAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Add URL", "Attachment.AddUrlAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Upload File", "Attachment.AddFileAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Paste on Thought/Link", "View.PasteOnItem", shortcuts, registerAccelerator: false),
                CreateSeparator(),
                CreateMenuItem("Create from Template...", "Attachment.AddFromTemplateAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Open Thought/Link Folder", "Attachment.OpenAttachmentSourceFolder", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Copy Folder Path", "Attachment.CopyAttachmentSourceFolderPath", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Template Information", "Attachment.TemplateInfo", shortcuts, registerAccelerator: false, live: true)
            ]
        };
    }

    // Window menu: window-management role items, tab commands, the tab
    // label choice, and the dynamic list of open windows.
    private MenuItem BuildWindowMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var items = new List<MenuItem>
        {
            new()
            {
                Label = L("Role.Minimize", "Minimize"),
                Role = MenuRole.minimize,
                Accelerator = "Command+M"
            },
            new()
            {
                Label = L("Role.Zoom", "Zoom"),
                Role = MenuRole.zoom
            },
            CreateMenuItem("Always on Top", "View.AlwaysOnTop", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateSeparator(),
            CreateMenuItem("Previous Tab", "MainMenu.File.PreviousTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Next Tab", "MainMenu.File.NextTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Move Tab to New Window", "MainMenu.File.MoveTabToNewWindow", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Duplicate Tab", "MainMenu.File.DuplicateTab", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Close Other Tabs", "MainMenu.File.CloseOtherTabs", shortcuts, registerAccelerator: false, live: true),
            new()
            {
                Label = L("Submenu.TabLabel", "Tab Label"), Type = MenuType.submenu,
                Icon = MenuIconCatalog.GetIconPathForIconName("tag"),
                Submenu =
                [
                    CreateMenuItem("Show Brain Name in Tabs", "MainMenu.File.SetTabLabelToBrainName", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                    CreateMenuItem("Show Thought Name in Tabs", "MainMenu.File.SetTabLabelToThoughtName", shortcuts, registerAccelerator: false, type: MenuType.checkbox)
                ]
            },
            CreateSeparator(),
            new()
            {
                Label = L("Role.BringAllToFront", "Bring All to Front"),
                Role = MenuRole.front
            }
        };

        // Dynamic window list; nothing is added while it is empty.
        var windowListChildren = BuildDynamicChildren("WindowList");
        if (windowListChildren.Count > 0)
        {
            items.Add(CreateSeparator());
            items.AddRange(windowListChildren);
        }

        return new MenuItem
        {
            Label = L("Menu.Window", "Window"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildHelpMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var items = new List<MenuItem>
        {
            CreateMenuItem("Getting Started", "MainMenu.Help.GettingStarted", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Video Tutorials", "Account.VideoTutorials", shortcuts),
            CreateSeparator(),
            CreateMenuItem("Send Feedback", "Account.SendFeedback", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Open Log Directory", "MainMenu.Help.OpenLogDirectory", shortcuts),
            CreateMenuItem("Server Health", "Account.ServerHealth", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Switch Internal/Production Mode", "MainMenu.File.ToggleInternalMode", shortcuts, registerAccelerator: false, dynamicTitle: true, visibilityGated: true),
            CreateMenuItem("Internal Test", "MainMenu.Help.InternalTest", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Show Color Themes", "MainMenu.Help.ShowColorThemesDialog", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Show Venus Demo Page", "MainMenu.Help.ShowVenusDemoPage", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Disable Hint Decorators", "MainMenu.Help.DisableHintDecorators", shortcuts, registerAccelerator: false, visibilityGated: true)
        };

        return new MenuItem
        {
            Label = L("Menu.Help", "Help"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem BuildDebugMenu(Dictionary<string, List<KeyboardInputBinding>> shortcuts)
    {
        var items = new List<MenuItem>
        {
            CreateMenuItem("Open MainWindow DevTools", "MainMenu.Debug.OpenMainWindowDevTools", shortcuts),
            CreateMenuItem("Open Active Tab DevTools", "MainMenu.Debug.OpenActiveTabDevTools", shortcuts)
        };

        return new MenuItem
        {
            Label = L("Menu.Debug", "Debug"),
            Type = MenuType.submenu,
            Submenu = [.. items]
        };
    }

    private MenuItem CreateMenuItem(string label, string commandId,
        Dictionary<string, List<KeyboardInputBinding>> shortcuts,
        string? defaultAccelerator = null, bool registerAccelerator = true,
        MenuType type = MenuType.normal, bool live = false,
        bool dynamicTitle = false, bool visibilityGated = false,
        bool editorFocusGated = false, string? iconName = null)
    {
        label = L(commandId, label);
        // Checkbox and radio items always track their state.
        bool showCheck = type == MenuType.checkbox || type == MenuType.radio;
        bool tracked = live || dynamicTitle || visibilityGated || editorFocusGated || showCheck;
        if (tracked)
            _liveCommandIds.Add(commandId);
        if (visibilityGated)
            _visibilityGatedIds.Add(commandId);
        if (showCheck)
            _checkableIds.Add(commandId);
        if (editorFocusGated)
            _editorFocusGatedIds.Add(commandId);
        // Prefer the user's keyboard binding, falling back to the default accelerator.
        string? accel = null;
        if (shortcuts.TryGetValue(commandId, out var bindings) && bindings != null && bindings.Count > 0)
            accel = ElectronAcceleratorConverter.GetFirstAccelerator(bindings);
        accel ??= defaultAccelerator;

        var item = new MenuItem
        {
            Label = label,
            Type = type,
            Click = () => ExecuteCommand(commandId),
            Enabled = !editorFocusGated
        };

        if (tracked && _currentMenuState.TryGetValue(commandId, out var state))
        {
            item.Enabled = state.Enabled;
            if (visibilityGated)
                item.Visible = state.Visible;
            if (showCheck)
                item.Checked = state.Checked;
            if (dynamicTitle && !string.IsNullOrEmpty(state.Title))
                item.Label = state.Title;
        }
        if (!string.IsNullOrEmpty(accel))
            item.Accelerator = accel;

        if (!registerAccelerator)
            item.RegisterAccelerator = false;

        // iconName overrides the command's catalog icon.
        var iconPath = iconName != null
            ? MenuIconCatalog.GetIconPathForIconName(iconName)
            : MenuIconCatalog.GetIconPathForCommand(commandId);
        if (iconPath != null) item.Icon = iconPath;

        return item;
    }

    private static MenuItem CreateSeparator()
    {
        return new MenuItem
        {
            Type = MenuType.separator
        };
    }

    /// <summary>
    /// Executes a menu command by publishing it to the Blazor circuit.
    /// </summary>
    private void ExecuteCommand(string commandId)
    {
        try
        {
            logger.Info(LogMessage.Create($"Menu command executed: {commandId}"));
            // Aimed at the focused window's tab that is active at the click: a command that activates another tab
            // (Next Tab, Move Tab to New Window) must not reach that tab's view as well.
            _messageBus.Publish(new CircuitMessage("native-menu-command", commandId, 0,
                CircuitMessageSource.ClientHost) { TargetTabId = _windowManager.GetWindowTabManager(ElectronWindowManager.LastFocusedWindowId)?.GetActiveTab()?.Id });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error executing menu command '{commandId}': {ex}"));
        }
    }

    private class UndoRedoLabelsPayload
    {
        public string? UndoLabel { get; set; }
        public string? RedoLabel { get; set; }
        public bool? UndoEnabled { get; set; }
        public bool? RedoEnabled { get; set; }
    }
}
