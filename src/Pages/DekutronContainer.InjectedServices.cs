/*
 * Declares the services injected into the container page component, static caches shared by every
 * instance in the process, and per-instance fields, along with the command-status queries and
 * teardown. ShowCreateTypeTagDialog opens the create type/tag dialog only for the four type and
 * tag list ids, and only when a thought is focused or selected. CanExecuteCommand and
 * IsCommandChecked resolve a command against the interaction manager and turn any failure into
 * false. DisposeAsync detaches every event handler and registration this partial knows of, runs JS
 * cleanup whose failures are only logged, and releases the object reference and toolbar menu data
 * last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Venus;
using TheBrain.Client;
using TheBrain.Core;
using Venus.Services;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Commands.Notes;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using Deku.Services;
using Deku.Services.Platform;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus.CommandManager;
using System.Diagnostics;
using Dekutron.Services;
using Microsoft.AspNetCore.Components.Forms;

using VulcanCommandManager = VulcanShared.Commands.VulcanCommandManager;


namespace Dekutron.Pages
{
    public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        #region [[ icon bytes cache ]]
        
        /// <summary>
        /// Static, so every container instance shares it; the ConcurrentDictionary allows
        /// concurrent access. Each entry keyed by Guid pairs the icon bytes with a nullable
        /// last-modified timestamp.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, (DateTime? LastModified, byte[] IconBytes)> _menuIconBytesCache =
            new ConcurrentDictionary<Guid, (DateTime? LastModified, byte[] IconBytes)>();
        
        /// <summary>
        /// Keyed by string with the default comparer, which is ordinal and case-sensitive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> _embeddedIconBytesCache =
            new ConcurrentDictionary<string, byte[]>();
        
        /// <summary>
        /// Uses an ordinal comparer, and each value pairs a key string with rendered markup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Key, string Markup)> _menuRenderMemo =
            new ConcurrentDictionary<string, (string Key, string Markup)>(StringComparer.Ordinal);
        
        #endregion [[ icon bytes cache ]]
        
        /// <summary>
        /// A single static logger shared by all instances.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Pages.DekutronContainer");

        /// <summary>
        /// Built once from the values of EditorCheckedStateKeyByCommandId. The HashSet drops
        /// duplicates, so if two command ids map to the same key, that key appears only once.
        /// </summary>
        private static readonly HashSet<string> _menuCheckedStateKeys =
            new HashSet<string>(NotesFormattingCommandBaseFullyAsync.EditorCheckedStateKeyByCommandId.Values, StringComparer.Ordinal);

        #region [[ Injected Services ]]
        
        /// <summary>
        /// Blazor sets these private [Inject] properties when it creates the component, before
        /// lifecycle methods run. It throws if a service is not registered, so they are not null
        /// once the component is alive.
        /// </summary>
        [Inject] private FileDownloader FileDownloader { get; set; }
        [Inject] private IAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; }
        [Inject] private ICoreAppActions CoreAppActions { get; set; }
        [Inject] private IDeepLinkCoordinator DeepLinkCoordinator { get; set; }
        [Inject] private EventBus EventBus { get; set; }
        [Inject] private TabState TabState { get; set; }
        [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; }
        [Inject] private ElectronCircuitContext CircuitContext { get; set; }
        [Inject] private IWindowManager WindowManager { get; set; }
        [Inject] private IMainThreadDispatcher MainThreadDispatcher { get; set; }
        [Inject] private BrainProvider BrainProvider { get; set; }
        [Inject] private PageHistory PageHistory { get; set; }
        [Inject] private VulcanClientInfo ClientInfo { get; set; }
        [Inject] private MetaBrainManager MetaBrainManager { get; set; }
        [Inject] private IDependencyResolver DependencyResolver { get; set; }
        [Inject] private BrainsListPageLocator BrainsListPageLocator { get; set; }
        [Inject] private BrainPageLocator BrainPageLocator { get; set; }
        [Inject] private IDeepLinkService DeepLinkService { get; set; }
        [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
        [Inject] private VulcanInteractionManager InteractionManager { get; set; }
        [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
        [Inject] private INativeHandlersBase NativeHandlers { get; set; }
        [Inject] private VenusJS VenusJS { get; set; }
        [Inject] private VulcanJS VulcanJS { get; set; }
        [Inject] private ILocalizer Localizer { get; set; }
        [Inject] private VenusSession VenusSession { get; set; }
        [Inject] private IPersistentApplicationState PersistentApplicationState { get; set; }
        [Inject] private BackgroundSyncExecutor BackgroundSyncExecutor { get; set; }
        [Inject] private IAppStateManager AppStateManager { get; set; }
        [Inject] private DekuStateManager DekuStateManager { get; set; }
        [Inject] private IUserManager UserManager { get; set; }
        [Inject] private IDekuContainerLocator DekuContainerLocator { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }

        
        #endregion [[ Injected Services ]]

        
        #region [[ private fields ]]
        
        /// <summary>
        /// Starts empty and is set by ShowCreateTypeTagDialog just before the dialog is shown.
        /// </summary>
        private string _createTypeTagDialogTitle = "";
        
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
        /// </summary>
        private DateTime _lastBackgroundSyncDateTime = DateTime.MinValue; 
        
        /// <summary>
        /// A new Guid for each component instance, unchanged for its lifetime.
        /// </summary>
        private Guid _containerId = Guid.NewGuid();
        
        private int _electronWindowId = -1;
        
        private string _undoContext = "none";
        
        #endregion [[ private fields ]]

        /// <summary>
        /// Does nothing unless listId is one of the four type or tag lists and there is a thought
        /// to act on. Otherwise it stores the list id, picks a localized title and shows the dialog
        /// on the renderer's context.
        /// </summary>
        private void ShowCreateTypeTagDialog(string listId)
        {
            var isTypeMenu =
                listId == "ThoughtTypes"
                || listId == "SelectionTypes";
            var isTagMenu =
                listId == "Tags"
                || listId == "SelectionTags";
            if (!isTypeMenu
                && !isTagMenu)
            {
                return;
            }
            // "ThoughtTypes" and "Tags" act on the menu's focused thought, while the Selection
            // lists act on the current selection. If InteractionManager or SelectedThoughts is
            // null, the lifted comparison null > 0 is false, so the method returns. Example:
            // "SelectionTags" with 0 selected thoughts gives false and returns.
            var hasFocusedThought =
                listId == "ThoughtTypes"
                || listId == "Tags"
                    ? GetMenuFocusedThoughtId().HasValue
                    : InteractionManager?.SelectedThoughts?.Count > 0;
            if (!hasFocusedThought)
            {
                return;
            }
            // Both fields are set before the render below, so the dialog renders with the matching
            // list id and title.
            _createTypeTagDialogListId = listId;
            _createTypeTagDialogTitle = Localizer[isTypeMenu
                ? "ThoughtContextMenu.NewType"
                : "ThoughtContextMenu.NewTag"];
            // Discarded fire-and-forget call, so exceptions inside are not observed here.
            // StateHasChanged runs before Show so the new title is rendered; Show is skipped if
            // the dialog reference is null.
            _ = InvokeAsync(() =>
            {
                StateHasChanged();
                _createTypeTagDialog?.Show();
            });
        }

        /// <summary>
        /// Returns false for an unknown id, since a null command gives false. Any exception from
        /// lookup or CanExecute is logged and also gives false.
        /// </summary>
        public bool CanExecuteCommand(string commandId)
        {
            try
            {
                var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
                return command?.CanExecute() ?? false;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error checking if command '{commandId}' can execute: {ex}"));
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern as CanExecuteCommand: a null command or any exception yields
        /// false.
        /// </summary>
        public bool IsCommandChecked(string commandId)
        {
            try
            {
                var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
                return command?.IsChecked() ?? false;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error checking if command '{commandId}' is checked: {ex}"));
                return false;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Set first, so it is already true while the awaits below yield control.
            _isDisposed = true;
            CircuitMessageBus.OnMessage -= HandleCircuitMessage;
            _commandStatusHub?.UnregisterComponent(this);
            CircuitContext.WindowIdChanged -= HandleWindowIdChanged;
            DeepLinkCoordinator.UnregisterContainer(_windowId);
            PageHistory.NavigationStateChanged -= OnNavigationStateChanged;
            EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
            ClientInfo.PresentationModeChanged -= OnPresentationModeChanged;

            // Each subscribed source is nulled after its handlers are removed, so a second
            // DisposeAsync call skips these blocks.
            if (_subscribedBrainGraph != null)
            {
                _subscribedBrainGraph.DataEvicted -= OnBrainGraphDataEvicted;
                _subscribedBrainGraph = null;
            }
            if (_subscribedMenuBrainContext != null)
            {
                _subscribedMenuBrainContext.ActivatingThought -= OnActivatingThoughtForMenu;
                _subscribedMenuBrainContext = null;
            }
            if (_subscribedSelectionContext != null)
            {
                _subscribedSelectionContext.SelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext.LinkSelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext = null;
            }
            if (_subscribedEditorEventBus != null)
            {
                _subscribedEditorEventBus.CommandStateChanged -= OnEditorCommandStateChangedForMenu;
                _subscribedEditorEventBus = null;
            }
            if (_subscribedFocusManager != null)
            {
                _subscribedFocusManager.OnSearchUIShowingChanged -= OnSearchUIShowingChangedForMenu;
                _subscribedFocusManager = null;
            }
            if (_subscribedMenuTabManager != null)
            {
                _subscribedMenuTabManager.OnTabsChanged -= OnTabsChangedForMenu;
                _subscribedMenuTabManager = null;
            }

            // Handlers are only detached when the progress object is a Progress<double>, because
            // only that type exposes ProgressChanged.
            if (_maintenanceProgress is Progress<double> progress)
            {
                progress.ProgressChanged -= OnMaintenanceProgressChanged;
            }
            if (_updateHelper != null)
            {
                _updateHelper.OnUpdateTriggered -= UpdateTriggeredHandler;
            }
            // Only resets the flag; no unsubscribe call is made here.
            if (_isDeepLinkSubscribed)
            {
                _isDeepLinkSubscribed = false;
            }

            DekuContainerLocator.Remove(this);
            PersistentApplicationState.WindowTabsRestored -= WindowTabsRestoredHandler;

            // The JS call can fail during teardown. The failure is logged at Debug level and
            // disposal carries on.
            try
            {
                await VulcanJS.GestureRecognizerJSInvokeVoidAsync("cleanup");
            }
            catch (Exception ex)
            {
                logger.Debug(LogMessage.Create("Gesture recognizer cleanup failed during dispose: " + ex.Message));
            }
            // Undo-context tracking cleanup runs on macOS only.
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    await VenusJS.KeyboardJSInvokeVoidAsync("disposeUndoContextTracking");
                }
                catch (Exception ex)
                {
                    logger.Debug(LogMessage.Create("disposeUndoContextTracking failed during dispose: " + ex.Message));
                }
            }

            // The null-conditional calls cover the case where these objects were never created.
            _objRef?.Dispose();
            _toolbarMenuData?.Dispose();
        }

        #region [[ hint payload ]]

        /// <summary>
        /// A positional record, so instances compare by value on Text, X and Y.
        /// </summary>
        private record HintPayload(string Text, double X, double Y);

        #endregion [[ hint payload ]]
    }
}
