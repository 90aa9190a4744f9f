/*
 * Routes native menu commands to the command manager, builds thought menu items with composited
 * icons, restores the window binding after a circuit is recreated, publishes undo/redo labels and
 * takes the view out of maintenance mode. Menu handling and label publishing both pass the undo
 * context through ResolveUndoContext, so the "editable", "notes" and "blocked" cases match.
 * Rendered thought images are memoized in _menuRenderMemo. Maintenance exit takes two steps:
 * ExitMaintenanceModeAsync marks completion, but commands stay blocked until
 * ExitMaintenanceModeAfterDelayAsync clears _showMaintenanceMode.
 */
#nullable disable

using Deku.Services;
using Dekutron.Services;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Services;
using Venus.CommandManager;

namespace Dekutron.Pages
{
    public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        /// <summary>
        /// Lets only File.Exit through in maintenance mode, redirects undo/redo by context, then
        /// runs the command found by id; failures are logged and never thrown to the caller.
        /// </summary>
        private async Task HandleMenuCommand(string commandId)
        {
            // Maintenance mode lockdown: Block almost all menu commands during maintenance
            // Only allow File.Exit for emergency exit
            if (_showMaintenanceMode && commandId != "MainMenu.File.Exit")
            {
                return;
            }

            // Native text undo/redo: editable text boxes use the JS native undo/redo,
            // the notes tab is mapped to its own undo/redo commands.
            if (commandId == "MainMenu.Edit.Undo" || commandId == "MainMenu.Edit.Redo")
            {
                // The context is read at the moment the command runs, then resolved the same way
                // PublishUndoRedoStackLabelsAsync resolves it, so the enabled state and the action
                // agree.
                var liveUndoContext = await GetLiveUndoContextAsync();
                var resolvedLiveUndoContext = ResolveUndoContext(liveUndoContext);
                if (resolvedLiveUndoContext == "editable")
                {
                    var nativeJsMethod = commandId == "MainMenu.Edit.Undo" ? "nativeTextUndo" : "nativeTextRedo";
                    await VenusJS.KeyboardJSInvokeVoidAsync(nativeJsMethod);
                    return;
                }
                // In the notes context the id is rewritten and the normal lookup below runs the
                // notes command; any other context keeps the original id and runs the tree
                // command.
                if (resolvedLiveUndoContext == "notes")
                {
                    commandId = commandId == "MainMenu.Edit.Undo" ? "Notes.Undo" : "Notes.Redo";
                }
                else if (resolvedLiveUndoContext == "blocked")
                {
                    // The blocked context swallows undo/redo with no command and no log entry.
                    return;
                }
            }

            try
            {
                var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
                if (command != null)
                {
                    // Async commands are awaited, and a false result is logged as a warning; the
                    // result of the synchronous VerifyAndExecute is not checked.
                    if (command is VulcanCommandBaseFullyAsync asyncCommand)
                    {
                        var executeResult = await asyncCommand.VerifyAndExecuteAsync();
                        if (!executeResult)
                        {
                            logger.Warn(LogMessage.Create($"Command '{commandId}' cannot be executed at this time."), 1653);
                        }
                    }
                    else
                    {
                        command.VerifyAndExecute();
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches errors from both the lookup and the execution, so a failing command
                // cannot fault the menu callback.
                logger.Error(LogMessage.Create($"Error executing native menu command '{commandId}': {ex}"), 1659);
            }
        }

        /// <summary>
        /// Always returns an item, even when rendering fails; in that case IconPath and Signature
        /// stay null and the menu shows only the label.
        /// </summary>
        private async Task<DynamicMenuItem?> BuildSingleThoughtImageMenuItemAsync(TheBrain.Core.Model.Thought thought, TheBrain.Client.BrainContext brainContext, BrainSettings brainSettings, string iconDir, int indentLevel, bool active)
        {
            string? compositePath = null;
            string? signature = null;
            try
            {
                // Colours fall back in order: the thought's cached colour, then the brain settings
                // colour, then the Color default.
                Color bg = thought.CachedBackgroundColor ?? brainSettings?.Colors.ThoughtBackground ?? default;
                Color fg = thought.CachedForegroundColor ?? brainSettings?.Colors.ThoughtText ?? default;

                // Maps the kind to the renderer's code; for example, a Tag thought gives 2 and a
                // Normal thought gives 0.
                int kindCode = thought.Kind == ThoughtKind.Type ? 1 : thought.Kind == ThoughtKind.Tag ? 2 : 0;

                // The icon bytes are fetched before the memo check because their hash is part of
                // the key below.
                byte[] srcBytes = await GetThoughtIconBytesAsync(brainContext, thought.IconImageRequest);
                // The file name depends only on thought id and indent, for example
                // thought-<id>-d2.png for indent 2, so re-renders at the same indent reuse one
                // file path.
                string sourcePath = Path.Combine(iconDir, $"thought-{thought.Id}-d{indentLevel}.png");
                // Every input that changes the rendered pixels is part of the key (indent, both
                // colours with alpha, kind code, active flag and a hash of the icon bytes), so a
                // changed icon or colour misses the memo and is re-rendered instead of reusing a
                // stale file.
                string memoKey = $"t|{thought.Id}|{indentLevel}|{bg.R},{bg.G},{bg.B},{bg.A}|{fg.R},{fg.G},{fg.B},{fg.A}|{kindCode}|{active}|{MenuRenderInputHash(srcBytes)}";
                // A memo hit reuses the stored path and signature without calling the renderer
                // again.
                if (_menuRenderMemo.TryGetValue(memoKey, out (string Path, string Signature) memo))
                {
                    compositePath = memo.Path;
                    signature = memo.Signature;
                }
                else
                {
                    (string Path, string Signature)? rendered = MenuThoughtImageRenderer.Render(sourcePath, thought.CleanedUpName, (bg.R, bg.G, bg.B, bg.A), (fg.R, fg.G, fg.B, fg.A), kindCode, active, srcBytes, indentLevel, 22);
                    // A null render result is not memoized, so the next menu build tries to render
                    // again.
                    if (rendered.HasValue)
                    {
                        (string Path, string Signature) r = rendered.GetValueOrDefault();
                        compositePath = r.Path;
                        signature = r.Signature;
                        _menuRenderMemo[memoKey] = (compositePath, signature);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rendering errors are logged with the thought name, and the item is still
                // returned below without an icon.
                logger.Error(LogMessage.Create($"Error rendering thought image '{thought.CleanedUpName}': {ex.Message}"), 2238);
            }

            return new DynamicMenuItem
            {
                Id = thought.Id.ToString(),
                Label = thought.CleanedUpName,
                Checked = active,
                IconPath = compositePath,
                Signature = signature
            };
        }

        /// <summary>
        /// Reads the window id stored in the page's JS globals and rebinds this circuit to it, as a
        /// PoolView circuit.
        /// </summary>
        private async Task RestoreWindowIdFromJSAsync()
        {
            try
            {
                // parseInt of an unset global gives NaN, and "|| 0" turns that into 0, so a
                // missing id takes the warning branch.
                var jsWindowId = await JSRuntime.InvokeAsync<int>("eval", "parseInt(window.dekutronWindowId) || 0");
                // Only a positive id counts as recovered; 0 or a negative value is treated as not
                // set.
                if (jsWindowId > 0)
                {
                    logger.Info(LogMessage.Create($"Recovered windowId={jsWindowId} from JS after circuit recreation"), 402);
                    CircuitContext.Reinitialize(ElectronCircuitType.PoolView, jsWindowId);

                    // Restore TabState proxy if available
                    if (_windowTabManager != null)
                    {
                        IBrainTab currentTab = null;

                        // Try to find the current tab by checking what slot this windowId has
                        try
                        {
                            // An empty or non-numeric slot id fails TryParse and skips to the
                            // active-tab fallback.
                            var slotIdStr = await JSRuntime.InvokeAsync<string>("eval", "window.dekutronSlotId || ''");
                            if (int.TryParse(slotIdStr, out var slotId) && slotId >= 0)
                            {
                                var slot = GlobalWebViewPoolManager.GetSlotById(slotId);
                                if (slot?.CurrentTabId != null)
                                {
                                    // The tab is matched by the id the pool slot says it is
                                    // showing; if no tab matches, currentTab stays null.
                                    currentTab = _windowTabManager.Tabs.FirstOrDefault(t => t.Id == slot.CurrentTabId.Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(LogMessage.Create($"Failed to recover slotId from JS: {ex.Message}"), 424);
                        }

                        // Fallback to active tab if we couldn't determine the specific one
                        if (currentTab == null)
                        {
                            // Used when the slot lookup failed or found no matching tab.
                            currentTab = _windowTabManager.GetActiveTab();
                        }

                        if (currentTab != null)
                        {
                            // Points TabState at the recovered tab's state, so tab-specific reads
                            // go to that tab.
                            TabState.SetProxyTabState(currentTab.TabState);
                            logger.Info(LogMessage.Create($"Restored TabState proxy for tab {currentTab.Id}"), 432);
                        }
                    }

                    // Announced only after the circuit is reinitialized and the proxy restored,
                    // followed by the navigation state.
                    CircuitMessageBus.Publish(
                        "container-activated",
                        windowId: _windowId,
                        source: CircuitMessageSource.Container);
                    PublishNavigationState();
                }
                else
                {
                    logger.Warn(LogMessage.Create("Failed to recover windowId from JS - window.dekutronWindowId not set"), 440);
                }
            }
            catch (Exception ex)
            {
                // An error anywhere in recovery, including the Reinitialize call, ends here, and
                // the circuit stays as it was.
                logger.Error(LogMessage.Create($"Failed to recover windowId from JS: {ex.Message}"), 443);
            }
        }
        /// <summary>
        /// Only the focused window's active tab publishes, so background tabs do not overwrite the
        /// labels.
        /// </summary>
        async Task PublishUndoRedoStackLabelsAsync()
        {
            if (!IsFocusedWindowActiveTab())
            {
                return;
            }
            try
            {
                var currentUndoContext = ResolveUndoContext(_undoContext);
                if (currentUndoContext == "editable")
                {
                    // Editable text publishes no labels and marks both actions enabled.
                    PublishUndoRedoLabels(null, null, true, true);
                    return;
                }
                if (currentUndoContext == "notes")
                {
                    // The notes editor's own command states decide the enabled flags, with no
                    // labels.
                    PublishUndoRedoLabels(null, null, GetEditorUndoRedoState("VenusEditor.Undo"), GetEditorUndoRedoState("VenusEditor.Redo"));
                    return;
                }
                if (currentUndoContext == "blocked")
                {
                    PublishUndoRedoLabels(null, null, false, false);
                    return;
                }
                var brainContext = InteractionManager?.BrainContext;
                if (brainContext == null)
                {
                    PublishUndoRedoLabels(null, null, false, false);
                    return;
                }
                var undoRedoStack = await brainContext.GetUndoRedoStackAsync();
                // The last item of each stack gives the label; for example, three undo items with
                // the last named "Move" give "Move" and canUndo true, and an empty redo stack
                // gives null and false.
                string? undoLabel = undoRedoStack?.UndoItems?.LastOrDefault()?.ActionName;
                string? redoLabel = undoRedoStack?.RedoItems?.LastOrDefault()?.ActionName;
                var canUndoTree = (undoRedoStack?.UndoItems?.Count ?? 0) > 0;
                var canRedoTree = (undoRedoStack?.RedoItems?.Count ?? 0) > 0;
                PublishUndoRedoLabels(undoLabel, redoLabel, canUndoTree, canRedoTree);
            }
            catch (Exception ex)
            {
                // On failure nothing is published, so the previous labels stay in place.
                logger.Error(LogMessage.Create($"Error sending undo/redo stack labels: {ex.Message}"), 1704);
            }
        }

        /// <summary>
        /// Marks maintenance as completed and stores the message, but leaves _showMaintenanceMode
        /// set, so the overlay stays up and menu commands other than Exit remain blocked.
        /// </summary>
        private async Task ExitMaintenanceModeAsync(string? message)
        {
            _maintenanceCompleted = true;
            _maintenanceMessage = message;

            if (_maintenanceProgress is Progress<double> progressInstance)
            {
                // Unsubscribing stops later progress reports from changing the view after
                // completion.
                progressInstance.ProgressChanged -= OnMaintenanceProgressChanged;
            }

            // InvokeAsync runs the re-render on the component's dispatcher, so this can be called
            // from a non-UI continuation.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Fully resets the maintenance state and unblocks menu commands; removing the progress
        /// handler again is harmless if ExitMaintenanceModeAsync already removed it.
        /// </summary>
        private async Task ExitMaintenanceModeAfterDelayAsync()
        {
            if (_maintenanceProgress is Progress<double> progressInstance)
            {
                progressInstance.ProgressChanged -= OnMaintenanceProgressChanged;
            }

            _showMaintenanceMode = false;
            _maintenanceCompleted = false;
            _maintenanceMessage = null;
            _maintenanceProgressValue = 0d;
            _maintenanceProgress = null;

            // Other components are told that maintenance is ending before keyboard shortcuts are
            // re-enabled and the view re-renders.
            CircuitMessageBus.Publish(
                "exiting-maintenance",
                windowId: _windowId,
                source: CircuitMessageSource.Container);

            // Restores global keyboard shortcuts in the page.
            await VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", false);
            await InvokeAsync(StateHasChanged);
        }
    }
}
