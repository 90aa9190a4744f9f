using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Deku.Services;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Dekutron.Services;
using VulcanShared.Controls.Dialogs;
using Venus.Model;
using VulcanShared;

namespace Dekutron.Pages
{
    public partial class DekutronContainer : VenusComponentBase, IDekuContainer
    {
        // ===================================================================
        // Readiness
        // ===================================================================

        // Returns as soon as the container fires Ready, or after 10 seconds —
        // whichever comes first. Used by ScheduleUpdateCheckAsync to delay
        // work until the UI is interactive.
        private async Task WaitForReadyAsync()
        {
            // The 10-second timeout begins when this method is called. Readiness is polled every
            // 100 ms, so the method returns up to about 100 ms after _isReady turns true. If
            // readiness never arrives, it returns without error once the timeout fires.
            if (_isReady) return;

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10));

            while (!_isReady)
            {
                var completedTask = await Task.WhenAny(Task.Delay(TimeSpan.FromMilliseconds(100)), timeoutTask);

                if (completedTask == timeoutTask) break;
            }
        }

        // ===================================================================
        // Background update checks
        // ===================================================================

        private async Task ScheduleUpdateCheckAsync()
        {
            await WaitForReadyAsync();

            // The extra two-second delay applies only if readiness was actually reached. After a
            // timeout, the update step runs at once.
            if (_isReady)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
            }

            // A version already downloaded and pending takes priority over a new check. A null
            // helper skips both branches.
            if (DekuStateManager.AppStateSettings.PendingUpdateVersion != null)
            {
                //
                // We have a pending update, begin the normal (i.e. interactive) update workflow
                // 
                _updateHelper?.BeginInteractiveUpdate();
            }
            else
            {
                //
                // Trigger an update check
                // 
                _updateHelper?.HandleAutomaticUpdateCheck();
            }
        }

        // ===================================================================
        // Base font size
        // ===================================================================

        private void BaseFontSizeChangedHandler(double fontSize)
        {
            // This also rejects NaN, since every comparison with NaN is false. A zero or negative
            // size is ignored.
            if (!(fontSize > 0)) return;
            VenusJS.VenusUtilsInvokeVoidAsync("setBaseFontSize", fontSize);
        }

        // ===================================================================
        // Swipe navigation
        // ===================================================================

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnSwipeRight()
        {
            DekuMainToolbar?.GoBack();
        }

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnSwipeLeft()
        {
            DekuMainToolbar?.GoForward();
        }

        // ===================================================================
        // Navigation / page context
        // ===================================================================

        private async Task GoToRootAsync()
        {
            if (_windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync("/", true, true, false);
            }
        }

        public void SetPageContext(IPageContext pageContext)
        {
            _pageContext = pageContext;

            // The InteractionManager must be initialised before subscribing, because the
            // subscription reads its brain context, interaction context and focus manager.
            InteractionManager.Initialize(_pageContext);

            SubscribeToBrainGraphDataEvicted();

            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshotOnPageContext");

            // If this container is already the current container (e.g. send-data reconnect
            // case where ContainerFocusedHandler fired before the page context was ready),
            // announce its BrainContext now so the active tab route is restored.
            if (DekuContainerLocator.Current == (IDekuContainer)this)
            {
                CircuitMessageBus.Publish("container-activated", null, _windowId);
            }
        }

        private void SubscribeToBrainGraphDataEvicted()
        {
            var brainContext = InteractionManager?.BrainContext;
            var graph = brainContext?.BrainGraph;
            var interactionContext = InteractionManager?.InteractionContext;

            // Switching brains — clean up the old subscription first.
            if (_subscribedBrainGraph != null && !ReferenceEquals(_subscribedBrainGraph, graph))
            {
                _subscribedBrainGraph.DataEvicted -= OnBrainGraphDataEvicted;
                _subscribedBrainGraph = null;
            }

            if (_subscribedMenuBrainContext != null && !ReferenceEquals(_subscribedMenuBrainContext, brainContext))
            {
                _subscribedMenuBrainContext.ActivatingThought -= OnActivatingThoughtForMenu;
                _subscribedMenuBrainContext = null;
                // The remembered active thought belongs to the old brain context, so it is dropped
                // along with that subscription.
                _menuActiveThoughtId = null;
            }

            if (_subscribedSelectionContext != null && !ReferenceEquals(_subscribedSelectionContext, interactionContext))
            {
                _subscribedSelectionContext.SelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext.LinkSelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext = null;
            }

            if (graph != null && !ReferenceEquals(_subscribedBrainGraph, graph))
            {
                graph.DataEvicted += OnBrainGraphDataEvicted;
                _subscribedBrainGraph = graph;

                // Send the initial stack labels now that InteractionManager is populated.
                InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("DekutronContainer.SendUndoRedoStackLabels");
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshot");
            }

            if (brainContext != null && !ReferenceEquals(_subscribedMenuBrainContext, brainContext))
            {
                brainContext.ActivatingThought += OnActivatingThoughtForMenu;
                _subscribedMenuBrainContext = brainContext;
            }

            if (interactionContext != null && !ReferenceEquals(_subscribedSelectionContext, interactionContext))
            {
                interactionContext.SelectionChanged += OnSelectionChangedForMenu;
                interactionContext.LinkSelectionChanged += OnSelectionChangedForMenu;
                _subscribedSelectionContext = interactionContext;
            }

            var focusManager = InteractionManager?.FocusManager;

            if (_subscribedFocusManager != null && !ReferenceEquals(_subscribedFocusManager, focusManager))
            {
                _subscribedFocusManager.OnSearchUIShowingChanged -= OnSearchUIShowingChangedForMenu;
                _subscribedFocusManager = null;
            }

            if (focusManager != null && !ReferenceEquals(_subscribedFocusManager, focusManager))
            {
                focusManager.OnSearchUIShowingChanged += OnSearchUIShowingChangedForMenu;
                _subscribedFocusManager = focusManager;
            }

            SubscribeToEditorUndoRedoStateForMenu();
        }

        private Task OnSearchUIShowingChangedForMenu(bool isShowing)
            => InvokeAsync(SendUndoRedoStackLabelsAsync);

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public Task UndoContextChangedAsync(string context)
        {
            _undoContext = context;
            SubscribeToEditorUndoRedoStateForMenu();
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshotOnUndoContext");
            return InvokeAsync(SendUndoRedoStackLabelsAsync);
        }

        private void OnEditorCommandStateChangedForMenu(string commandId, bool isEnabled)
        {
            if (commandId is "VenusEditor.Undo" or "VenusEditor.Redo")
            {
                InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("DekutronContainer.UndoRedoEditorState");
            }
            else if (_undoContext == "notes" && _menuCheckedStateKeys.Contains(commandId))
            {
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.EditorCheckedStateForMenu");
            }
        }

        private void SubscribeToEditorUndoRedoStateForMenu()
        {
            var eventBus = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus();
            // Returning early when the bus is unchanged keeps CommandStateChanged from being
            // subscribed twice. This method is called again on every undo-context change.
            if (ReferenceEquals(_subscribedEditorEventBus, eventBus))
            {
                return;
            }

            if (_subscribedEditorEventBus != null)
            {
                _subscribedEditorEventBus.CommandStateChanged -= OnEditorCommandStateChangedForMenu;
                _subscribedEditorEventBus = null;
            }

            if (eventBus != null)
            {
                eventBus.CommandStateChanged += OnEditorCommandStateChangedForMenu;
                _subscribedEditorEventBus = eventBus;
            }
        }

        private Task OnSelectionChangedForMenu(object sender, EventArgs e)
            => InvokeAsync(SendMenuStateSnapshotAsync);

        private void OnActivatingThoughtForMenu(object sender, ActivatingEventArgs e)
        {
            // The ID is updated only for thoughts, but the menu snapshot is sent for every
            // activation.
            if (e.EntityType == EntityType.Thought)
                _menuActiveThoughtId = e.Id;
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshotOnActivate");
        }

        private async Task OnBrainGraphDataEvicted(object sender, DataChangedEventArgs e)
        {
            // The page is drawn again, so the view and an open notes editor show the brain as it now is (Undo, Redo).
            await InvokeAsync(StateHasChanged);
            await SendUndoRedoStackLabelsAsync();
            await SendMenuStateSnapshotAsync();
        }

        private async void UpdateTriggeredHandler(object? sender, EventArgs e)
        {
            await ScheduleUpdateCheckAsync().ConfigureAwait(false);
        }

        private void ContainerBlurredHandler(object sender, EventArgs e)
        {
            // Blur-triggered syncs are ignored until the app has fully initialised, and also while
            // restoring or while all windows are closing.
            if (!DekuStateManager.IsAppFullyInitializedAndReady) return;

            //
            // Sometimes focus events are fired even as we're closing windows (this usually happens when the user is holding down CMD-W and closing multiple windows quickly)
            //

            // Skip if restoring
            if (PersistentApplicationState is ElectronPersistentApplicationState { IsRestoring: true }) return;

            // Added this extra code becaus ethe Closed event is no longer being
            // called.
            if (WindowManager is ElectronWindowManager { IsClosingAllWindows: true }) return;

            PerformSyncInBackgroundAsync().EnableExceptionLogging("DekutronContainer.ContainerBlurredHandler");
        }

        private void ContainerFocusedHandler(object sender, EventArgs e)
        {
            // Announce this as the current container. Published on CircuitMessageBus so UI
            // wrapper instances (Blazor script singletons that stay mounted regardless of
            // which window is active) don't overwrite _windowId, and so any UI components
            // can react to the same event to update brain context or broadcast state.
            DekuContainerLocator.SetCurrent(this);
            AppStateManager.ContainerActivated?.Invoke(this, _containerId);
            HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("DekutronContainer.ContainerFocusedHandler");
            CircuitMessageBus.Publish("container-activated", null, _windowId);
            PublishNavigationState();

            // Force a fresh menu push on focus. The BrainContext announcement can arrive
            // earlier and our state tracking may still contain values from the previous
            // container, so use a full menu snapshot instead of a state-only update.
            _lastSentMenuStateJson = null;
            CircuitMessageBus.Publish("menu-command-ids-request", null, _windowId);
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("DekutronContainer.SendMenuStateSnapshotOnFocus");
            InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("DekutronContainer.SendUndoRedoStackLabelsOnFocus");
        }

        // Called on the active container when the Electron second-instance mechanism fires
        // (macOS) to check for pending launch/activation work.
        public void HandlePendingLaunchAndActivationRequests()
        {
            // The work runs on the thread pool, so any UI updates inside the handler must marshal
            // back through the component's dispatcher.
            Task.Run(async () => await HandleLaunchAndActivationRequestsAsync()).EnableExceptionLogging("DekutronContainer.HandlePendingLaunchAndActivationRequests");
        }

        private async Task HandleLaunchAndActivationRequestsAsync()
        {
            //
            // Check for file activation request
            // 
            if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
            {
                // GeneralBrainDialogs (on IDekuInteractionContext) is only populated
                // once a BrainBoxPage has been mounted in this container.
                if (InteractionManager.GeneralBrainDialogs != null)
                {
                    HandleFileActivationRequest(InteractionManager.GeneralBrainDialogs);
                }
                else
                {
                    // First time opening a specific brain (BrainListPage) or has light weigtht
                    //  brain viewer
                    BrainsListPageLocator.PerformActionAfterInitialization(brainsListPage =>
                    {
                        if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                        {
                            HandleFileActivationRequest(brainsListPage.GeneralBrainDialogs);
                        }
                    });

                    BrainPageLocator.PerformActionAfterInitialization(brainPage =>
                    {
                        if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                        {
                            HandleFileActivationRequest(brainPage.GeneralBrainDialogs);
                        }
                    });
                }
            }

            //
            // Check for reminder activation request
            // 
            if (!string.IsNullOrEmpty(NativeHandlers.PendingReminderNavigationRequest))
            {
                var reminderData = NativeHandlers.PendingReminderNavigationRequest;
                // The request is cleared before the await, so a second activation that arrives
                // while navigation is in progress sees an empty value and does not navigate twice.
                NativeHandlers.PendingReminderNavigationRequest = null;    // Clear it so it's not triggered more than once (necessary in the case the user presses the Reminders button)
                await HandleReminderActivationAsync(reminderData);
            }
            //
            // Check for inspectable file/folder activation request
            // 
            else if (NativeHandlers.PendingInspectableActivationRequest != null && NativeHandlers.PendingInspectableActivationRequest.Length > 0)
            {
                var inspectableArray = NativeHandlers.PendingInspectableActivationRequest;
                NativeHandlers.PendingInspectableActivationRequest = null; // Clear it so it's not triggered more than once

                var itemsAdded = 0;
                var itemsAlreadyExisting = 0;
                var itemsFailed = 0;
                foreach (var filePath in inspectableArray)
                {
                    // Paths that no longer exist on disk are skipped silently. They count toward
                    // none of the three totals, so they produce no notification.
                    if (File.Exists(filePath) || Directory.Exists(filePath))
                    {
                        var result = await MetaBrainManager.AttachFileOrFolderToInboxAsync(ClientInfo.UserId, filePath);
                        if (result.IsSuccess())
                            itemsAdded++;
                        else if (result.Errors.Contains("Attachment already exists"))
                            itemsAlreadyExisting++;
                        else
                            itemsFailed++;
                    }
                }

                // Each non-zero total gets its own notification, shown one after another. For
                // example, 3 added and 1 failed gives a plural "added" message followed by a
                // singular "failed" message.
                if (itemsAdded > 0)
                {
                    var autoDismissNotification = new VenusNotification(NotificationType.Information, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsAdded > 1 ? Localizer.Format("BrainBoxPage.ItemsAddedToBrainBox", itemsAdded) : Localizer["BrainBoxPage.ItemAddedToBrainBox", 0]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(autoDismissNotification);
                }

                if (itemsAlreadyExisting > 0)
                {
                    var autoDismissNotification = new VenusNotification(NotificationType.Information, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsAlreadyExisting > 1 ? Localizer.Format("BrainBoxPage.ItemsAlreadyExists", itemsAlreadyExisting) : Localizer["BrainBoxPage.ItemAlreadyExists", 0]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(autoDismissNotification);
                }

                if (itemsFailed > 0)
                {
                    var autoDismissNotification = new VenusNotification(NotificationType.Information, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsFailed > 1 ? Localizer.Format("BrainBoxPage.ItemsFailedToAddToBrainBox", itemsFailed) : Localizer["BrainBoxPage.ItemFailedToAddToBrainBox", 0]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(autoDismissNotification);
                }
            }
        }

        private void HandleFileActivationRequest(GeneralBrainDialogs generalBrainDialogs)
        {
            if (generalBrainDialogs == null) return; // Not sure if this is possible, but just in case

            // Clear it first, if the user tries multiple open with before the
            // upload completes we don't want to try to upload it again.
            var fileToOpen = NativeHandlers.PendingFileActivationRequest;
            // Clearing the request before starting the upload also keeps the deferred page
            // callbacks above from opening the same file a second time.
            NativeHandlers.PendingFileActivationRequest = null;

            // The upload is started without being awaited. Its errors are only logged, and the
            // method returns before the upload finishes.
            generalBrainDialogs.BrzFileUploadedAsync([fileToOpen]).EnableExceptionLogging("DekutronContainer.HandleFileActivationRequest");
        }

        public async Task HandleReminderActivationAsync(string reminderData)
        {
            // Parse reminder data: brainId=xxx;eventId=yyy;sourceId=zzz;sourceType=aaa
            var parts = reminderData.Split(';');
            var brainId = Guid.Empty;
            Guid thoughtId = Guid.Empty;
            var calendarEventId = Guid.Empty;
            foreach (var part in parts)
            {
                var keyValue = part.Split('=');
                if (keyValue.Length == 2)
                {
                    switch (keyValue[0].ToLower())
                    {
                        case "brainid":
                            Guid.TryParse(keyValue[1], out brainId);
                            break;
                        case "eventid":
                            Guid.TryParse(keyValue[1], out calendarEventId);
                            break;
                        case "sourceid":
                            Guid.TryParse(keyValue[1], out thoughtId);
                            break;
                    }
                }
            }

            // Without a valid brain ID nothing happens. Thought ID and event ID may still be
            // Guid.Empty, and they are passed to the route as they are.
            if (brainId != Guid.Empty && _windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync(Utils.GetBrainRoute(brainId, thoughtId, calendarEventId:calendarEventId), false, true);
            }
        }

        public async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
        {
            if (_windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync(args.Route, args.ForceUseCurrentTab, true, args.SkipAutoIndexOnLoad);
            }
        }

        public void ShowSyncStatusDialog()
        {
            _syncStatusDialog?.Show();
        }

        public void ShowDownloadRemoteBrainDialog(ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
        {
            _downloadRemoteBrainDialog?.Show(brain, onDownloadAsync);
        }

        public void ShowOfflineActivationDialog()
        {
            // Show calls are marshalled through InvokeAsync so they can be made from any thread.
            // Failures are only logged.
            InvokeAsync(() =>
            {
                _offlineActivationDialog?.Show();
            }).EnableExceptionLogging("DekutronContainer.ShowOfflineActivationDialog");
        }

        public void ShowEulaDialog(bool viewOnly = false)
        {
            InvokeAsync(() =>
            {
                _eulaDialog?.Show(viewOnly);
            }).EnableExceptionLogging("DekutronContainer.ShowEulaDialog");
        }

        public void QuitApp()
        {
            Electron.App.Quit();
        }

        public void ShowUpdateDialog(Version latestVersion, string title, string updateMessage, string updateButtonLabel, bool isUserInitiated, bool isPaidUpdate, 
            Func<Task> onUpdateButtonClickedAsync, Func<Task>? onLaterButtonClickedAsync = null)
        {
            InvokeAsync(() =>
            {
                _updateDialog?.Setup(latestVersion, title, updateMessage, updateButtonLabel, isUserInitiated, isPaidUpdate, onUpdateButtonClickedAsync, onLaterButtonClickedAsync);
                _updateDialog?.Show();
            }).EnableExceptionLogging("DekutronContainer.ShowUpdateDialog");
        }

        public void DisplayVenusSessionAlert(string message, string? title = null, string[]? buttons = null, Func<Task>[]? actions = null, bool allowHtml = false, 
            bool ignoreIfAlreadyShowingAlert = false)
        {
            InvokeAsync(() =>
            {
                VenusSession.DisplayAlert(message, title, buttons, actions, allowHtml, ignoreIfAlreadyShowingAlert);
            }).EnableExceptionLogging("DekutronContainer.DisplayVenusSessionAlert");
        }

        public async Task EnterMaintenanceMode(string message, IProgress<double> progress)
        {
            // Make sure tutorials are not running, because they can affect the UI in the background
            TutorialManager.StopTutorial();

            await ShowMaintenanceModeAsync(message, progress);
        }

        public async Task ShowMaintenanceComplete(string message)
        {
            await ExitMaintenanceModeAsync(message);
        }

        public async Task ExitMaintenanceMode()
        {
            // Leaving maintenance mode closes every window and exits the app. It does not return
            // to the normal UI.
            await ExitApplicationAsync();
        }

        private async Task ExitApplicationAsync()
        {
            await WindowManager.CloseAllWindowsAndExitAsync();
        }

        private void OnMaintenanceProgressChanged(object sender, double progress)
        {
            // Progress is clamped to 0–100. For example, 120 becomes 100 and -5 becomes 0.
            _maintenanceProgressValue = Math.Min(100, Math.Max(0, progress)); // 0-100 range
            // The event may arrive off the render thread, so the redraw is marshalled through
            // InvokeAsync.
            _ = InvokeAsync(() => StateHasChanged());
        }

        // Background sync
        private async Task PerformSyncInBackgroundAsync()
        {
            var dekuUserManager = UserManager as DekuUserManager;
            // Nothing syncs unless the user manager is a DekuUserManager with AllowSync set. A
            // null or different manager fails this pattern.
            if (dekuUserManager is not { AllowSync: true }) return;

            if (_isWorkingOnSync)
            {
                return;
            }

            // The flag is set before the first await, so a second blur that arrives during the
            // delay or the sync returns at the check above. The finally block clears it on every
            // path, including the early throttle return.
            _isWorkingOnSync = true;
            try
            {
                //
                // Avoid consecutive background syncs in less than a minute
                //   - Prevents potential problems associated with performing syncs in rapid succession
                //   - This happens sometimes when Electron fires AppearFocus and Blur events (aren't sure why yet)
                //
                if (_lastBackgroundSyncDateTime != DateTime.MinValue)
                {
                    // This compares UTC against UTC. If the sync finished 40 seconds ago, elapsed
                    // is about 0.67 minutes, and the call returns without syncing.
                    var elapsedTotalMinutes = (DateTime.UtcNow - _lastBackgroundSyncDateTime).TotalMinutes;
                    if (elapsedTotalMinutes < 1) 
                    {
                        return;
                    }
                }

                // The one-second delay runs before the sync starts, and
                // _lastBackgroundSyncDateTime is only stamped after the sync finishes. So during
                // that second and the sync itself, the one-minute throttle does not yet apply.
                // Overlapping calls are held off by _isWorkingOnSync, not by the timestamp.
                await Task.Delay(1000); // Delay a second - Often get called in response to DragDrop events, which ideally we would want the UI thread to complete before calling sync
                await BackgroundSyncExecutor.PerformSyncInBackgroundAsync();

                // This is stamped only when the sync returns normally. If the sync throws, the
                // catch skips this line, so the next blur may try again at once without waiting a
                // minute.
                _lastBackgroundSyncDateTime = DateTime.UtcNow; // We've completed this sync now, update the time so we can throttle this
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception occurred while performing background sync:\n{ex}"));
            }
            finally
            {
                _isWorkingOnSync = false;
            }
        }

        private async Task OnDeepLinkReceived(string uri)
        {
            logger.Debug(LogMessage.Create($"DekutronContainer received deep link: {uri}"));

            // Parse the URI to extract brain ID and thought ID
            // Expected formats: /brain/{brainId} or /brain/{brainId}/{thoughtId}
            if (uri.StartsWith("/brain/"))
            {
                // For "/brain/{id}/{thought}", RemoveEmptyEntries gives ["brain", id, thought], so
                // index 1 is the brain and index 2 the optional thought.
                var parts = uri.Split('/', StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length >= 2 && Guid.TryParse(parts[1], out var brainId))
                {
                    logger.Debug(LogMessage.Create($"DekutronContainer deep link is for brain ID: {brainId}"));

                    var thoughtId = Guid.Empty;
                    if (parts.Length >= 3 && Guid.TryParse(parts[2], out var parsedThoughtId))
                    {
                        thoughtId = parsedThoughtId;
                    }

                    // Check if this is a Remote brain that needs to be synced first
                    var brain = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, brainId);
                    // On a cache miss, the cache is refilled with remote brains and the lookup is
                    // tried once more before the link is treated as an ordinary route.
                    if (brain == null)
                    {
                        // Refresh cache to include newly synced Remote brains
                        await BrainProvider.PopulateCacheWithRemoteBrainsAsync(ClientInfo.UserId);
                        brain = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, brainId);
                    }

                    // A remote brain is not navigated to directly. The sync command is run
                    // instead, and this method returns without calling the tab manager.
                    if (brain != null && brain.BrainStatus == BrainStatus.Remote)
                    {
                        logger.Debug(LogMessage.Create("DekutronContainer deep link is for Remote brain - triggering sync command"));

                        // Initialize InteractionManager with the Remote brain
                        InteractionManager.Initialize(_pageContext, brainContextBrainInfo: brain);

                        // Trigger the sync command which will show the unlock dialog and then navigate after successful sync
                        var syncCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.Sync");
                        syncCommand.VerifyAndExecute();
                        return;
                    }

                    // Check if brain is already open in current tab
                    var activeTab = _windowTabManager?.GetActiveTab();
                    // The plain NavigateTo is used only when the active tab already shows this
                    // brain and a thought is given. Every other case, including a link to the same
                    // brain with no thought, goes through the tab manager below.
                    if (activeTab != null && activeTab.BrainId == brainId && thoughtId != Guid.Empty)
                    {
                        // Same brain is open, just navigate to the specific thought
                        logger.Debug(LogMessage.Create($"DekutronContainer deep link - same brain, navigating to thought {thoughtId}"));
                        NavigationManager.NavigateTo(uri);
                        return;
                    }
                }
            }

            // For other deep link formats or when we can't parse the brain ID,
            // just navigate normally
            if (_windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync(uri, false, true);
            }
        }

        private void WindowTabsRestoredHandler(IPlatformWindow window)
        {
            // Ignore requests to restore tabs in other windows
            if (!ReferenceEquals(window, CurrentWindow)) return;

            EnsureDeepLinkSubscription();
        }

        private Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
        {
            CircuitMessageBus.Publish("account-state-changed");
            return Task.CompletedTask;
        }
        
    }
}
