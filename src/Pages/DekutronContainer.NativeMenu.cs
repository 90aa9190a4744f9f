using System.Collections.Concurrent;
using System.Text.Json;
using Deku.Services;
using Dekutron.Services;
using TheBrain.Client;
using TheBrain.Core.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus.CommandManager;
using VulcanShared.Commands;
using VulcanShared.Services;

namespace Dekutron.Pages;

public partial class DekutronContainer : IDekuContainer, IAsyncDisposable, ICommandStatusComponent {
    #region Methods - private

    private void OnPresentationModeChanged(object sender, bool isPresentationMode) {
        // Sent as lower-case "true"/"false" for the JS side.
        CircuitMessageBus.Publish("presentation-mode-changed", isPresentationMode.ToString().ToLower(), _windowId, 
            CircuitMessageSource.DekuContainer);
    }

    private void EnsureDeepLinkSubscription() {

        // If this window is being restored to a pre-quit tab, defer subscribing until after
        // restore completes. Otherwise a deep-link Push could slip its tab addition
        // into the FIFO ahead of the restored tabs and land at index 0 instead of at the end.
        if (_isDeepLinkSubscribed) {
            return;
        }

        // In browser/Blazor-Server mode, PersistentApplicationState isn't
        // ElectronPersistentApplicationState — there's no per-window tab restore and
        // nothing to defer, so fall through and subscribe.
        if (PersistentApplicationState is ElectronPersistentApplicationState electronState
            && electronState.IsWindowPendingTabRestore(_windowId)) {

            return;
        }

        // Reached only when no tab restore is pending for this window.
        _isDeepLinkSubscribed = true;
    }
    #endregion

    #region Native Menu support

    /// <summary>
    /// Executes a native Electron menu bar command on this window's circuit.
    /// commandId is the stable JS menu id (e.g. "menu-file-open"), not a Venus command id —
    /// plugin menus already use their own commandId as the menu id, while standard
    /// menus register under distinct ids (menuCommandMap in menu-bridge.js).
    /// Unknown ids, or a circuit whose Venus container hasn't rendered yet, are logged and ignored.
    /// </summary>
    public async Task ExecuteNativeMenuCommand(string commandId) {

        Task execution;

        try {

            // Kept apart from the await below so that a synchronous throw while starting the
            // command is logged as "failed to start". In that case no task exists to run in the
            // background.
            execution = VulcanCommandManager.ExecuteCommandById(InteractionManager, commandId, null);

        } catch(Exception ex) {

            logger.Error(LogMessage.Create($"ExecuteNativeMenuCommand('{commandId}') failed to start: {ex.Message}"));

            return;
        }

        // If this command swaps the circuit's root component (starting or returning
        // from presentation mode), awaiting would target the OutgoingInteractionManager
        // whose FileUI may never come up in the browser — so the Electron menu push
        // would hang forever awaiting the resulting disconnect/rebuild. Run it in the
        // background; the browser recovers itself through its normal disconnect/rebuild
        // path, and the command-state push after execution reports the outcome.
        if(CircuitSwap.IsSwapCommand(commandId)) {
            // The swap command is not awaited. This continuation runs only on fault, so the
            // exception is logged and observed rather than left unobserved.
            _ = execution.ContinueWith(
                t => logger.Error(LogMessage.Create($"ExecuteNativeMenuCommand('{commandId}') background swap execution faulted: {t.Exception?.Message}")),
                TaskContinuationOptions.OnlyOnFaulted);
            return;
        }

        try {

            // Only commands that do not swap the root component reach here. Their faults are
            // logged and swallowed, so the menu click never throws back to Electron.
            await execution;

        } catch(Exception ex) {

            logger.Error(LogMessage.Create($"ExecuteNativeMenuCommand('{commandId}') failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Pushes the current undo/redo stack labels for this circuit's Venus container to the
    /// Electron menu (cmd-undo-update / cmd-redo-update). The labels reflect the container's
    /// own undo/redo stacks, so editor vs sub-container contexts already stay in sync.
    /// </summary>
    private async Task SendUndoRedoStackLabelsAsync() {

        try {
            
            var undoCommand = VulcanCommandManager.GetCommandById(InteractionManager, "cmd-undo") as UndoCommand;
            var redoCommand = VulcanCommandManager.GetCommandById(InteractionManager, "cmd-redo") as RedoCommand;
            
            // Resolve 'search' to 'editable'/'none' at push time: RequestFocus is async
            // (double-dispatched) so FocusManager.FocusContext can still hold a stale 'search'
            // during keydown push.
            var undoContext = ResolveUndoContext(_undoContext);

            var copyContext = ResolveSelectionContext(_clipboardContext);
            var selectionContext = ResolveSelectionContext(_selectionContext);
            var undoTitle = undoContext == "notes" ? undoCommand?.StackName : null;
            var redoTitle = undoContext == "notes" ? redoCommand?.StackName : null;
            var hasEditableNoteFocus = copyContext == "editor" && IsLatestUserFocusArea("editor");

            // "notes" reads the container's own undo stack. "editable" with editor focus asks the
            // browser for its live context. Otherwise undo is on for "browser" and "macro" only.
            var undoEnabled = undoContext == "notes" ? undoCommand?.CanExecute() ?? false
                : undoContext == "editable" && hasEditableNoteFocus ? await GetLiveUndoContextAsync() == "editable"
                : undoContext is "browser" or "macro";
            // Redo follows the undo rule, except that the plain "browser" context leaves redo off
            // and only "macro" enables it.
            var redoEnabled = undoContext == "notes" ? redoCommand?.CanExecute() ?? false
                : undoContext == "editable" && hasEditableNoteFocus ? await GetLiveUndoContextAsync() == "editable"
                : undoContext == "macro";

            NotesEditorEventBus? eventBus = InteractionManager.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus();

            _editableHasText = eventBus?.HasText ?? false;
            
            // Published only when the value changes, so repeated label pushes do not resend an
            // unchanged flag.
            if(_editableHasText != _lastSentEditableHasText) {
                _lastSentEditableHasText = _editableHasText;
                CircuitMessageBus.Publish("editable-has-text-update", _editableHasText.ToString().ToLowerInvariant(), _windowId, CircuitMessageSource.DekuContainer);
            }

            var copyEnabled = hasEditableNoteFocus && InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.CanExecute("cut") == true;
            var pasteEnabled = hasEditableNoteFocus && InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.CanExecute("paste") == true;
            var selectAllEnabled = copyContext == "editor" || copyContext == "browser";

            // The flags above are only ever widened here, never cleared. Outside browser, macro
            // and editable contexts, the rich-text editor's own undo/redo state is taken from this
            // window's note editor first, then from the latest integration.
            if(undoContext != "browser" && undoContext != "macro" && undoContext != "editable") {
                var commandStates = (eventBus ?? RichTextEditorVulcanIntegration.GetLatest()?.EventBus)?.CommandStates;
                undoEnabled = undoEnabled || commandStates?.GetValueOrDefault("undo") == true;
                redoEnabled = redoEnabled || commandStates?.GetValueOrDefault("redo") == true;
            } else {
                // In browser, macro and editable contexts, the backdrop editor's last reported
                // state can also turn undo/redo on.
                undoEnabled = undoEnabled || VulcanNativeBackdropEditor.LastReportedCommandState?.GetValueOrDefault("undo") == true;
                redoEnabled = redoEnabled || VulcanNativeBackdropEditor.LastReportedCommandState?.GetValueOrDefault("redo") == true;
            }

            // Editor copy/paste states are merged in unless a live editable note already decided
            // them above.
            if(undoContext != "editable" || !hasEditableNoteFocus) {
                copyEnabled = copyEnabled || GetEditorUndoRedoState(BetellCommands.COPY_SELECTED);
                pasteEnabled = pasteEnabled || GetEditorUndoRedoState(BetellCommands.PASTE);
            }

            if(copyContext != "editor") {
                selectAllEnabled = selectAllEnabled || GetEditorUndoRedoState(BetellCommands.SELECT_ALL);
            }

            // Null stack names go out as empty strings, so the JSON payload always carries both
            // labels.
            PublishUndoRedoLabels(undoTitle ?? "", redoTitle ?? "", undoEnabled, redoEnabled);
            PublishClipboardContext(copyContext, copyEnabled, pasteEnabled, selectAllEnabled);
            PublishSelectionContext(selectionContext);

        } catch(Exception e) {
            logger.Warn(LogMessage.Create($"SendUndoRedoStackLabelsAsync failed (Undo/Redo menu labels may be stale): {e}"));
        }
    }

    private string ResolveUndoContext(string context) {
        // 'search' is dispatched from keydown before the .NET side knows whether search UI
        // is actually showing (RequestFocus is async: two Dispatcher turns after the
        // browser-domain FocusManager sets FocusContext="search"). The IDE search box is a
        // textbox that is not contenteditable, so checking live DOM focus misses it entirely
        // and falls to 'none', silencing browser Ctrl+Z. Check the .NET UI state too.
        if(context == "search") {
            // Only treat this as an editable focus when the front-end search UI is actually
            // showing; otherwise the context is stale and collapses to 'none'.
            return InteractionManager?.FocusManager?.IsSearchUIShowing == true ? "editable" : "none";
        }

        return context;
    }

    private async Task<string> GetLiveUndoContextAsync() {
        try {
            return await VenusJS.KeyboardJSInvokeAsync<string>("getUndoContext");
        } catch(Exception ex) {
            
            // The interop failure is not rethrown. The caller's menu push continues with the last
            // context the browser pushed.
            logger.Warn(LogMessage.Create($"getUndoContext interop failed, using pushed context '{_undoContext}': {ex.Message}"));

            // Fallback: trust the pushed context when the live query cannot run.
            return _undoContext;
        }
    }

    private bool GetEditorUndoRedoState(string commandId) {
        // A missing editor, event bus or command entry counts as disabled.
        return InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.CommandStates?.TryGetValue(commandId, out var enabled) == true && enabled;
    }

    private void PublishUndoRedoLabels(string undoLabel, string redoLabel, bool undoEnabled, bool redoEnabled) {
        var payload = JsonSerializer.Serialize(new { undoLabel, redoLabel, undoEnabled, redoEnabled });

        CircuitMessageBus.Publish(new CircuitMessage("undo-redo-labels-update", payload, 0, CircuitMessageSource.DekuContainer));
    }

    // Clipboard and selection contexts stay "none" until something reports another one.
    private string _clipboardContext = "none";
    private string _selectionContext = "none";
    private bool _editableHasText;
    private bool _lastSentEditableHasText;

    // A stale 'search' context collapses to 'none' unless the search UI is showing, as in ResolveUndoContext.
    private string ResolveSelectionContext(string context) =>
        context == "search" && InteractionManager?.FocusManager?.IsSearchUIShowing != true ? "none" : context;

    // The latest area the user focused is the one the page last reported as undo context; notes and
    // editable fields are the "editor" area.
    private bool IsLatestUserFocusArea(string area) =>
        (ResolveUndoContext(_undoContext) is "editable" or "notes" ? "editor" : _undoContext) == area;

    private void PublishClipboardContext(string context, bool copyEnabled, bool pasteEnabled, bool selectAllEnabled) {
        var payload = JsonSerializer.Serialize(new { context, copyEnabled, pasteEnabled, selectAllEnabled });
        CircuitMessageBus.Publish(new CircuitMessage("clipboard-context-update", payload, 0, CircuitMessageSource.DekuContainer));
    }

    private void PublishSelectionContext(string context) =>
        CircuitMessageBus.Publish(new CircuitMessage("selection-context-update", context, 0, CircuitMessageSource.DekuContainer));

    private BrainContext? BrainContext => InteractionManager?.BrainContext;

    private bool IsFocusedWindowActiveTab() {

        if(!TabState.IsActiveTab) {
            return false;
        }

        // This is compared against the tab manager's window id when one exists, so a container
        // hosted in a moved tab checks the window that now holds it.
        var tabManagerWindowId = (_windowTabManager as ElectronWindowTabManager)?.WindowId ?? _windowId;

        return ElectronWindowManager.LastFocusedWindowId == tabManagerWindowId;
    }

    private void HandleMenuCommandIds(string payload) {
        // Without a status hub there is nothing to register against, so the payload is dropped.
        if(string.IsNullOrEmpty(payload) || _commandStatusHub == null) {
            return;
        }

        try {

            var registration = JsonSerializer.Deserialize<MenuRegistration>(payload);
            if(registration == null) {
                return;
            }

            // Single-fire guard: the electron renderer can push menu-command-ids more than once
            // per navigation. Unregister first so repeats are a no-op rather than duplicate subscriptions.
            _commandStatusHub.UnregisterComponent(this);

            _menuCommandIds = registration.CommandIds;
            _menuDynamicListIds = registration.DynamicListIds;

            // Empty/absent lists gate / check nothing. Non-empty = only gate / check those ids;
            // the rest ship visible and unchecked.
            _menuVisibilityGatedIds = registration.VisibilityGatedCommandIds is { Count: > 0 }
                ? [.. registration.VisibilityGatedCommandIds] : null;
            _menuCheckableIds = registration.CheckableCommandIds is { Count: > 0 }
                ? [.. registration.CheckableCommandIds] : null;
            _menuEditorFocusGatedIds = registration.EditorFocusGatedCommandIds is { Count: > 0 }
                ? [.. registration.EditorFocusGatedCommandIds] : null;
            
            // Each registered id leads back to CommandStatusChanged, which schedules a coalesced
            // snapshot.
            foreach(var commandId in _menuCommandIds) {
                _commandStatusHub.RegisterComponent(commandId, this);
            }
            
            // An initial snapshot goes out immediately, so the menu does not wait for the first
            // status change.
            _ = InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshot");

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error handling menu-command-ids: {ex.Message}"));
        }
    }

    /// <inheritdoc />
    public void CommandStatusChanged() {
        // Fired (debounced) by CommandStatusHub whenever any command registered by this component
        // changes state. The snapshot push is marshalled onto the circuit.
        _ = InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshot");
    }

    /// <summary>
    /// Evaluates visibility / enabled / check state / title for every command id the menu registered
    /// and pushes the combined snapshot down to the window's Electron renderer. Stamps FocusKind with
    /// a link/thought classification so JS can decide which command id set is currently in play.
    /// </summary>
    // Menu pushes are serialized and coalesced: a request arriving while a pass is running only
    // marks a re-run, which the running pass honors before releasing, so no notification is missed.
    private async Task SendMenuStateSnapshotAsync()
    {
        // Only one snapshot pass runs at a time: the first caller flips the flag from 0 to 1, and
        // any later caller only queues a re-run for that pass to pick up.
        if(System.Threading.Interlocked.CompareExchange(ref _menuSnapshotPushing, 1, 0) != 0) {
            _menuSnapshotRerunQueued = true;
            return; // the running pass re-runs before releasing
        }

        try {
            do {
                // Cleared before the pass, so a request that arrives while the pass is awaiting
                // sets the flag again and causes one more loop.
                _menuSnapshotRerunQueued = false;

                var swPass = System.Diagnostics.Stopwatch.StartNew();
                await SendMenuStateSnapshotCoreAsync();

                if(swPass.ElapsedMilliseconds > 500) {
                    logger.Debug(LogMessage.Create($"Menu snapshot pass took {swPass.ElapsedMilliseconds}ms ({_menuCommandIds?.Count ?? 0} commands)"));
                }

                // Short settle only between coalesced passes (a context switch can bounce
                // IsActiveTab after its first push).
                if(_menuSnapshotRerunQueued && !_isDisposed) {
                    await Task.Delay(250);
                }
            } while(_menuSnapshotRerunQueued && !_isDisposed);
        } finally {
            // Released in finally so an exception in a pass cannot leave the flag at 1, which
            // would block every later menu push for this circuit.
            System.Threading.Interlocked.Exchange(ref _menuSnapshotPushing, 0);
        }
    }

    private async Task SendMenuStateSnapshotCoreAsync()
    {
        // Nothing is pushed until the renderer has registered its command ids, and never after
        // disposal.
        if(_menuCommandIds == null || _isDisposed) {
            return;
        }

        // This container stays mounted behind DekuContainer, so in a browser tab it
        // receives pushed snapshots even while hidden — and its menu pushes land on the
        // window's single shared ElectronWindowMenu and #lastSentMenuItemsJson dedup key,
        // racing the visible tab's updates ("resume editing" flicker).
        if(!IsFocusedWindowActiveTab()) {
            return;
        }

        try {
            
            var items = new List<MenuItemState>(_menuCommandIds.Count);

            var gated = _menuVisibilityGatedIds is { Count: > 0 };
            var checkable = _menuCheckableIds is { Count: > 0 };

            foreach(var id in _menuCommandIds) {

                // Editor-format gate: every editor-specific Format command is disabled
                // whenever the undo context is not "notes", matching
                // formatWhenFocusedId in menu-bridge.js.
                if(_menuEditorFocusGatedIds != null && _undoContext != "notes" && _menuEditorFocusGatedIds.Contains(id)) {
                    // Only Id and Enabled are set here. The command is not looked up, so none of
                    // its visibility, check or title methods run.
                    items.Add(new MenuItemState { Id = id, Enabled = false });
                    continue;
                }

                var visible = true;
                var enabled = true;
                var isChecked = false;
                string? title = null;

                // Visibility and check state are evaluated only for ids listed for that. The rest
                // keep visible=true and checked=false.
                var evaluate = gated && _menuVisibilityGatedIds!.Contains(id);
                var checkState = checkable && _menuCheckableIds!.Contains(id);
                Venus.CommandBase? command = null;

                try {
                    command = VulcanCommandManager.GetCommandById(InteractionManager, id);

                    if(command is VulcanCommandBaseFullyAsync asyncCommand) {
                        if(evaluate) {
                            visible = await asyncCommand.IsVisibleAsync();
                        }
                        enabled = await asyncCommand.CanExecuteAsync();
                        if(checkState) {
                            isChecked = await asyncCommand.IsCheckedAsync();
                        }
                        title = await asyncCommand.TitleAsync();
                    } else if(command != null) {
                        if(evaluate) {
                            visible = command.IsVisible();
                        }
                        enabled = command.CanExecute();
                        if(checkState) {
                            isChecked = command.IsChecked();
                        }
                        title = command.Title();
                    }
                } catch(Exception ex) {
                    // A failing command still gets an item, with the defaults and any values read
                    // before the failure.
                    logger.Error(LogMessage.Create($"Error reading menu state for '{id}': {ex.Message}"));
                } finally {
                    (command as IDisposable)?.Dispose();
                }

                // Append outside the try so nothing (especially `continue`) can
                // run inside a finally block.
                items.Add(new MenuItemState
                {
                    Id = id,
                    Visible = visible,
                    Enabled = enabled,
                    Checked = isChecked,
                    Title = title
                });
            }
            
            Dictionary<string, List<DynamicMenuItem>>? lists = null;
            if(_menuDynamicListIds is { Count: > 0 }) {
                lists = [];
                foreach(var listId in _menuDynamicListIds) {
                    // Lists are built one after another in registration order. Each build awaits
                    // brain queries and icon rendering.
                    lists[listId] = await BuildDynamicListAsync(listId);
                }
            }
            
            var payload = new MenuStateSnapshot {
                Items = items,
                Lists = lists,
                FocusKind = GetMenuFocusKind(),
                HasSelection = InteractionManager?.SelectedThoughts?.Count > 0
            };

            // The dedup key is the whole serialized payload: items, lists, focus kind and
            // selection flag. A change in any of them forces a push.
            var itemsJson = JsonSerializer.Serialize(payload);

            // Skip the push when nothing changed. The debounced state-change paths fire for every
            // selection/transaction/navigation; without this dedup each one would rebuild the shell
            // menu even when the resulting item states were identical to the last push.
            if(itemsJson == _lastSentMenuStateJson) {
                return;
            }

            // Re-check right before the write: the tab switch guard above and the async item
            // evaluation are not atomic, so recheck before pushing onto the shared window menu.
            if(!IsFocusedWindowActiveTab()) {
                return;
            }

            // The key is recorded only once the push will actually happen, so a push skipped by
            // the recheck is retried on the next pass.
            _lastSentMenuStateJson = itemsJson;

            // Window id 0 is passed here, while other publishes in this class pass _windowId.
            CircuitMessageBus.Publish(new CircuitMessage("menu-state-update", itemsJson, 0, CircuitMessageSource.DekuContainer));

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error sending menu state snapshot: {ex.Message}"));
        }
    }

    /// <summary>Builds the items of one dynamic submenu.</summary>
    private async Task<List<DynamicMenuItem>> BuildDynamicListAsync(string listId)
    {
        switch(listId) {

            case "WindowList":
                return BuildWindowList();

            case "PinnedThoughts":
                // The brain's pins, the focused one checked.
                return await BuildDynamicListMenuItems(listId);

            case "ThoughtTypes": {

                if(InteractionManager?.InteractionContext?.ActionThought is not { } thought || thought.IsQuark) {
                    return [];
                }

                var brain = BrainContext;
                var iconDir = GetMenuIconDir();
                var types = await thought.GetTypes();

                var dynamicItems = new List<DynamicMenuItem>(types.Count + 1);
                foreach(var t in types) {
                    dynamicItems.Add(await RenderThoughtMenuItemAsync(brain, t, t.Id == thought.Type?.Id, iconDir, thought.Brain.Settings));
                }

                return dynamicItems;
            }

            case "Tags": {

                if(InteractionManager?.InteractionContext?.ActionThought is not { } tagThought || tagThought.IsQuark) {
                    return [];
                }

                var brain = BrainContext;
                var iconDir = GetMenuIconDir();

                // Duplicate tag ids on the thought are collapsed before the membership test.
                var selectedTags = (await tagThought.GetTags()).DistinctBy(t => t.Id).ToList();
                var allTags = (await brain.GetAllAvailableTagsAsync()).Item ?? [];

                var dynamicItems = new List<DynamicMenuItem>(allTags.Count + 1);
                foreach(var t in allTags) {
                    dynamicItems.Add(await RenderThoughtMenuItemAsync(brain, t, selectedTags.Any(s => s.Id == t.Id), iconDir, tagThought.Brain.Settings));
                }

                return dynamicItems;
            }

            case "SelectionTypes": {

                var brain = BrainContext;
                var hierarchy = (await brain.GetTypeHierarchyAsync(EntityTypes.Thought, lite: true)).Item;
                if(hierarchy == null) {
                    return [];
                }

                var selectedIds = InteractionManager?.SelectedThoughts
                    ?.Where(th => th != null && !th.IsQuark)
                        .Select(th => th.Type?.Id)
                            .ToHashSet();

                var iconDir = GetMenuIconDir();
                var brainSettings = InteractionManager?.InteractionContext?.ActionThought?.Brain.Settings;

                var dynamicItems = new List<DynamicMenuItem>();
                foreach(var (entry, indentLevel) in FlattenTree(hierarchy, t => t.CleanedUpName)) {
                    dynamicItems.Add(await RenderThoughtMenuItemAsync(brain, entry, selectedIds != null && selectedIds.Contains(entry.Id), iconDir, brainSettings, indentLevel));
                }

                return dynamicItems;
            }

            case "SelectionTags": {

                var brain = BrainContext;
                var iconDir = GetMenuIconDir();
                var brainSettings = InteractionManager?.InteractionContext?.ActionThought?.Brain.Settings;

                // Union of every selected thought's tags (checkbox only when present on all).
                var selected = InteractionManager?.SelectedThoughts?
                    .Where(th => th != null && !th.IsQuark)
                    .ToList() ?? [];

                // A selected thought whose tags cannot be read is left out, so it neither adds
                // tags nor blocks a checkmark.
                var tagSets = new List<HashSet<Guid>>();
                foreach(var th in selected) {
                    try { tagSets.Add([.. (await th.GetTags()).Select(t => t.Id)]); } catch { }
                }

                var union = new HashSet<Guid>();
                foreach(var s in tagSets) {
                    union.UnionWith(s);
                }

                var allTags = (await brain.GetAllAvailableTagsAsync()).Item ?? [];

                var dynamicItems = new List<DynamicMenuItem>(allTags.Count);
                foreach(var t in allTags) {
                    // Checked only when every readable selected thought has the tag. For tag sets
                    // {a,b}, {a} and {a,c}, only a is checked. The Count guard stops All from
                    // returning true when no tag set was read.
                    var present = union.Contains(t.Id) && tagSets.Count > 0 && tagSets.All(s => s.Contains(t.Id));
                    dynamicItems.Add(await RenderThoughtMenuItemAsync(brain, t, present, iconDir, brainSettings));
                }

                return dynamicItems;
            }

            case "LinkTypes": {

                if(InteractionManager?.InteractionContext?.GetLastSelectedLink() is not { } link) {
                    return [];
                }

                var hierarchy = (await link.Brain.GetTypeHierarchyAsync(EntityTypes.Link, lite: true)).Item;
                if(hierarchy == null) {
                    return [];
                }

                var iconDir = GetMenuIconDir();
                var brainSettings = link.Brain.Settings;

                var dynamicItems = new List<DynamicMenuItem>();
                foreach(var (entry, indentLevel) in FlattenTree(hierarchy, t => t.CleanedUpName)) {
                    // Link types are rendered as text icons and need no image bytes, so this call
                    // is synchronous.
                    dynamicItems.Add(RenderLinkTypeMenuItem(entry, entry.Id == link.Type?.Id, iconDir, brainSettings, indentLevel));
                }

                return dynamicItems;
            }

            default:
                return [];
        }
    }

    /// <summary>
    /// Enumerates every Electron window that still holds a live DekuContainer and reports
    /// whether it is currently this one. The active window gets the checkmark; the others are
    /// just named so they can be raised to the front.
    /// </summary>
    private List<DynamicMenuItem> BuildWindowList()
    {
        var list = new List<DynamicMenuItem>();

        try {

            if(WindowManager is not ElectronWindowManager electronWindowManager) {
                return list;
            }

            var currentWindowId = (_windowTabManager as ElectronWindowTabManager)?.WindowId ?? _windowId;

            var validBrowserWindowIds = ElectronWindowManager.ValidBrowserWindows
                .Select(w => w.Id)
                .ToHashSet();

            // Sorted by window id, so the submenu order is stable between pushes.
            foreach(var (windowId, manager) in electronWindowManager.GetAllWindowTabManagers().OrderBy(kv => kv.Key)) {

                // Skip windows whose BrowserWindow is gone (destroyed without a tab manager
                // being removed — otherwise a destroyed-but-untracked window can linger as an
                // unreachable ghost entry).
                if(!validBrowserWindowIds.Contains(windowId)) {
                    continue;
                }

                var activeTab = manager.GetActiveTab();
                // A blank brain name falls back to "TheBrain". With three tabs the label reads
                // "Name  (3 tabs)".
                var brainName = string.IsNullOrWhiteSpace(activeTab?.BrainName) ? "TheBrain" : activeTab!.BrainName;

                var tabCount = manager.Tabs.Count;
                if(tabCount > 1) {
                    brainName = $"{brainName}  ({tabCount} tabs)";
                }

                list.Add(new DynamicMenuItem
                {
                    Id = windowId.ToString(),
                    Label = brainName,
                    Checked = windowId == currentWindowId
                });
            }

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error building window list: {ex.Message}"));
        }

        return list;
    }

            
    /// <summary>Scratch folder for the rendered menu icon PNGs, shared across circuits.</summary>
    private static string GetMenuIconDir()
    {
        // One temp folder is shared by all circuits. CreateDirectory does nothing when the folder
        // exists.
        var dir = Path.Combine(Path.GetTempPath(), "thebrain-menu-icons");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Depth-first walk of a root-excluded TreeNode tree, pairing each node with its indent level.</summary>
    private static List<(T Node, int IndentLevel)> FlattenTree<T>(TreeNode<T> root, Func<T, string> nameSelector)
    {
        var result = new List<(T, int)>();

        void Walk(TreeNode<T> node, int level) {
            // Siblings are sorted by name and each is followed by its subtree. For root→{B→{C},
            // A}, the result is A@0, B@0, C@1. The root itself is never emitted.
            foreach(var child in node.Children.OrderBy(c => nameSelector(c.Value))) {
                result.Add((child.Value, level));
                Walk(child, level + 1);
            }
        }

        Walk(root, 0);

        return result;
    }

    /// <summary>
    /// The thought the menu acts on: the thought captured from a context-menu request when one is
    /// set, otherwise the current action thought.
    /// </summary>
    private Guid? GetMenuFocusedThoughtId()
    {
        // A thought captured from a context menu takes precedence over the current action thought.
        if(_menuActiveThoughtId != null) {
            return _menuActiveThoughtId;
        }

        try {
            return InteractionManager?.InteractionContext?.ActionThought?.Id;
        } catch {
            return null;
        }
    }
    
    /// <summary>
    /// Classifies the menu focus for the menu-state payload: "Link" while a link is selected,
    /// "Thought" otherwise.
    /// </summary>
    private string GetMenuFocusKind()
    {
        try
        {
            // Any failure while reading selected links falls through to "Thought".
            if(InteractionManager?.InteractionContext?.GetSelectedLinks()?.FirstOrDefault() is not null) {
                return "Link";
            }
        }
        catch
        {
            // Default to Thought
        }

        return "Thought";
    }

    private async Task<DynamicMenuItem> RenderThoughtMenuItemAsync(BrainContext brainContext, Thought thought, bool active, string iconDir, BrainSettings? brainSettings, int indentLevel = 0)
    {
        string? iconPath = null, signature = null;

        try {

            // Type/tag icons are rendered from the thought's own image.
            var bytes = await GetThoughtIconBytesAsync(brainContext, ThoughtImageChooser.GetImageRequest(thought, thought.Brain.Source.Uuid));

            if(bytes != null) {

                // The indent level is part of the file name because the same type rendered at
                // another depth is a different image.
                var path = Path.Combine(iconDir, thought.IsTag ? $"tag-{thought.Id}-d{indentLevel}.png" : $"type-{thought.Id}-d{indentLevel}.png");
                var renderColor = thought.Color ?? brainSettings?.Colors.ThoughtNormal ?? default;
                var renderBack = brainSettings?.Colors.ThoughtBackground ?? default;
                // The key covers every render input: id, depth, foreground and background RGBA, an
                // image-bytes hash and the check state. Any change forces a fresh render.
                var memoKey = $"t|{thought.Id}|{indentLevel}|{renderColor.R},{renderColor.G},{renderColor.B},{renderColor.A}|{renderBack.R},{renderBack.G},{renderBack.B},{renderBack.A}|{MenuRenderInputHash(bytes):X16}|{active}";

                if(_menuRenderMemo.TryGetValue(memoKey, out var memo)) {
                    (iconPath, signature) = memo;
                } else if(MenuThoughtImageRenderer.Render(path, bytes, (renderColor.R, renderColor.G, renderColor.B, renderColor.A), (renderBack.R, renderBack.G, renderBack.B, renderBack.A), active, indentLevel) is { } rendered) {
                    (iconPath, signature) = rendered;
                    // Only successful renders are memoized, so a failed render is tried again on
                    // the next snapshot.
                    _menuRenderMemo[memoKey] = rendered;
                }
            }

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error rendering menu item image for '{thought.CleanedUpName}': {ex.Message}"));
        }

        return new DynamicMenuItem
        {
            Id = thought.Id.ToString(),
            Label = thought.CleanedUpName,
            Checked = active,
            IconPath = iconPath,
            Signature = signature
        };
    }

    private DynamicMenuItem RenderLinkTypeMenuItem(Link linkType, bool active, string iconDir, BrainSettings? brainSettings, int indentLevel)
    {
        string? iconPath = null, signature = null;

        try {

            // Link type color first, then its cached color, then the brain's link default.
            var linkColor = linkType.Color ?? linkType.CachedColor ?? brainSettings?.Colors.LinkNormal ?? default;
            var background = brainSettings?.Colors.ThoughtBackground ?? default;
            var text = brainSettings?.Colors.ThoughtText ?? default;
            // Both the file name and the memo key include the indent level, so one link type can
            // have one icon per depth.
            var path = Path.Combine(iconDir, $"linktype-{linkType.Id}-d{indentLevel}.png");

            var memoKey = $"l|{linkType.Id}|{indentLevel}|{linkColor.R},{linkColor.G},{linkColor.B},{linkColor.A}|{background.R},{background.G},{background.B},{background.A}|{text.R},{text.G},{text.B},{text.A}|{active}";

            if(_menuRenderMemo.TryGetValue(memoKey, out var memo)) {
                (iconPath, signature) = memo;
            } else if(MenuThoughtImageRenderer.RenderLinkType(path, linkType.CleanedUpName, (linkColor.R, linkColor.G, linkColor.B, linkColor.A), (background.R, background.G, background.B, background.A), (text.R, text.G, text.B, text.A), active, indentLevel) is { } rendered) {
                (iconPath, signature) = rendered;
                _menuRenderMemo[memoKey] = rendered;
            }

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error rendering link-type image '{linkType.CleanedUpName}': {ex.Message}"));
        }

        return new DynamicMenuItem
        {
            Id = linkType.Id.ToString(),
            Label = linkType.CleanedUpName,
            Checked = active,
            IconPath = iconPath,
            Signature = signature
        };
    }

    // Small and fast FNV-1a hash over the icon input so the memo key includes the resolved bytes,
    // catching image edits that keep the same thought id / request shape / attachment timestamps.
    private static ulong MenuRenderInputHash(byte[]? data)
    {
        // These are the 64-bit FNV-1a offset basis and prime. Null and empty input both return the
        // offset basis unchanged.
        var hash = 14695981039346656037UL;
        if(data != null) {
            foreach(var b in data) {
                hash ^= b;
                hash *= 1099511628211UL;
            }
        }
        return hash;
    }

    /// <summary>
    /// Resolves raw image bytes for a request: embedded icons come straight from the assembly
    /// by resource path, attachments are fetched then read (both cached, so repeated menu builds
    /// don't hit SQLite/blob storage).
    /// </summary>
    private async Task<byte[]?> GetThoughtIconBytesAsync(BrainContext brainContext, ImageRequest request)
    {
        try {

            if(request.IsEmpty) {
                return null;
            }

            switch(request.RequestType) {

                case ImageRequestType.ThoughtIconResourcePath:
                    return GetEmbeddedIconBytes(request.Path);

                case ImageRequestType.AttachmentId:
                case ImageRequestType.BrainRepositoryImage:
                case ImageRequestType.BrainLocalMetadataImage:
                    return await GetAttachmentIconBytesAsync(brainContext, request);
            }

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error resolving icon bytes ({request.RequestType}): {ex.Message}"));
        }

        return null;
    }

    private async Task<byte[]?> GetAttachmentIconBytesAsync(BrainContext brainContext, ImageRequest request)
    {
        if(request.SourceId == null) {
            return null;
        }

        var attachmentsResponse = await brainContext.GetTopLevelAttachmentsAsync(request.SourceId.Value, Attachment.EntityType.IconAttachment, true);
        if(!attachmentsResponse.IsSuccess() || attachmentsResponse.Item == null) {
            return null;
        }

        var icon = request.RequestType == ImageRequestType.BrainLocalMetadataImage
            ? attachmentsResponse.Item.FirstOrDefault(a => a.Type == AttachmentType.MetadataImage)
            : attachmentsResponse.Item.FirstOrDefault(a => a.Location == request.Path);
        if(icon == null) {
            return null;
        }

        // Picture data can change under the same Guid, so cached bytes are only valid for the
        // icon's FileModificationDateTime.
        if(_menuIconBytesCache.TryGetValue(icon.Id, out var cached)) {
            // An entry with an older modification time is ignored and overwritten after the
            // re-read below.
            if(cached.LastModified == icon.FileModificationDateTime) {
                return cached.IconBytes;
            }
        }

        var blob = await brainContext.ReadAttachmentFileAsync(icon.Id);
        try {

            if(blob == null || !blob.BlobExists || blob.Stream == null) {
                return null;
            }

            using var ms = new MemoryStream();
            await blob.Stream.CopyToAsync(ms);

            var bytes = ms.ToArray();
            _menuIconBytesCache[icon.Id] = (icon.FileModificationDateTime, bytes);

            return bytes;

        } finally {
            // The blob is disposed on every path, including the early return for a missing stream.
            if(blob != null) {
                await blob.DisposeAsync();
            }
        }
    }

    private static byte[]? GetEmbeddedIconBytes(string resourcePath)
    {
        if(string.IsNullOrEmpty(resourcePath)) {
            return null;
        }

        // A missing or unreadable resource is cached as null, so it is not looked up again. The
        // factory can run more than once under contention, but the result is the same.
        return _embeddedIconBytesCache.GetOrAdd(resourcePath, path => {
            try {
                using var s = typeof(Thought).Assembly.GetManifestResourceStream(path);
                if(s == null) {
                    return null;
                }

                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            } catch {
                return null;
            }
        });
    }

    /// <summary>Routes a click in a bound dynamic submenu back to the matching action.</summary>
    private void HandleDynamicMenuCommand(string payload)
    {
        if(string.IsNullOrEmpty(payload)) {
            return;
        }

        try {

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // A missing property throws here and falls to the catch below, so a malformed payload
            // is only logged.
            var listId = root.GetProperty("listId") .GetString()!;
            var itemId = root.GetProperty("itemId").GetString()!;

            // The submenu's leading "New Type..."/"New Tag..." entry.
            if(itemId == ElectronMenuService.CREATE_NEW_DYNAMIC_ITEM_ID) {
                ShowCreateTypeTagDialog(listId);
                return;
            }

            switch(listId) {

                case "WindowList":
                    // Window items carry int ids and all other lists carry Guids. An id that does
                    // not parse is ignored.
                    if(int.TryParse(itemId, out var focusWindowId)) {
                        // Work is marshalled onto the circuit with InvokeAsync, and its faults are
                        // logged rather than thrown back to the menu bridge.
                        _ = InvokeAsync(async () => await FocusWindowFromMenu(focusWindowId)).EnableExceptionLogging("DekutronContainer.FocusWindowFromMenu");
                    }
                    break;

                case "PinnedThoughts":
                    if(Guid.TryParse(itemId, out var thoughtId)) {
                        _ = InvokeAsync(async () => await ActivateThoughtFromMenu(thoughtId)).EnableExceptionLogging("DekutronContainer.ActivateThoughtFromMenu");
                    }
                    break;

                case "ThoughtTypes":
                    if(Guid.TryParse(itemId, out var typeId)) {
                        _ = InvokeAsync(async () => await ToggleFocusedThoughtTypeAsync(typeId)).EnableExceptionLogging("DekutronContainer.ToggleFocusedThoughtTypeAsync");
                    }
                    break;

                case "Tags":
                    if(Guid.TryParse(itemId, out var tagId)) {
                        _ = InvokeAsync(async () => await ToggleFocusedThoughtTagAsync(tagId)).EnableExceptionLogging("DekutronContainer.ToggleFocusedThoughtTagAsync");
                    }
                    break;

                case "SelectionTypes":
                    if(Guid.TryParse(itemId, out var selectionTypeId)) {
                        _ = InvokeAsync(async () => await ToggleSelectionTypeAsync(selectionTypeId)).EnableExceptionLogging("DekutronContainer.ToggleSelectionTypeAsync");
                    }
                    break;

                case "SelectionTags":
                    if(Guid.TryParse(itemId, out var selectionTagId)) {
                        _ = InvokeAsync(async () => await ToggleSelectionTagAsync(selectionTagId)).EnableExceptionLogging("DekutronContainer.ToggleSelectionTagAsync");
                    }
                    break;

                case "LinkTypes":
                    if(Guid.TryParse(itemId, out var linkTypeId)) {
                        _ = InvokeAsync(async () => await ApplySelectedLinkTypeAsync(linkTypeId)).EnableExceptionLogging("DekutronContainer.ApplySelectedLinkTypeAsync");
                    }
                    break;
            }

        } catch(Exception ex) {
            logger.Error(LogMessage.Create($"Error handling native-menu-dynamic: {ex.Message}"));
        }
    }

    private async Task FocusWindowFromMenu(int windowId) {
        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if(window == null) {
            return;
        }
        if(await window.IsMinimizedAsync()) {
            window.Restore();
        }
        window.Focus();
    }

    private async Task ActivateThoughtFromMenu(Guid thoughtId) {
        if(InteractionManager?.InteractionContext?.Brain is { } brain) {
            await CoreAppActions.ActivateThoughtAsync(brain.Id, thoughtId);
        }
    }

    #endregion
}
