/*
 * Shows calendar reminders as OS notifications, either at once when the reminder time has already
 * passed or later from a queue that a ten-second timer drains. ScheduleReminderAsync records the
 * brain name and queues the event. On each tick, CheckFutureEventsAsync dequeues due events under
 * a lock and hands each one to ShowImmediateReminderAsync, which skips brains open in an active
 * tab and events already shown. A clicked notification passes a brainId/eventId/sourceId string to
 * the current container and focuses a window. InitializeAsync must run before queued reminders can
 * fire.
 */
using Deku.Services.Platform;
using TheBrain.Core.Model;
using VulcanShared.Control;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

public class ElectronNotificationManagerService : INotificationManagerService, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.NotificationManagerService");

    private readonly BrainPageLocator brainPageLocator;
    private readonly ElectronDekuContainerLocator dekuContainerLocator;
    /// <summary>
    /// Keeps repeated InitializeAsync calls from creating a second timer.
    /// </summary>
    private bool isInitialized = false;
    /// <summary>
    /// Stays null until InitializeAsync runs, which is why Dispose uses a null-conditional call.
    /// </summary>
    private Timer? futureEventsTimer;
    /// <summary>
    /// Guarded by futureEventsLock because both timer callbacks on the thread pool and public
    /// callers modify it.
    /// </summary>
    private readonly List<CalendarEvent> futureEvents = new();
    private readonly object futureEventsLock = new();
    /// <summary>
    /// Ids of notifications already shown, which ShowImmediateReminderAsync checks to avoid
    /// duplicates. Rescheduling and ShowReminderNowAsync remove an id so the reminder can show
    /// again.
    /// </summary>
    private readonly HashSet<Guid> displayedNotificationIds = new();
    private readonly object displayedLock = new();
    /// <summary>
    /// Brain names keyed by brain id, used for the notification body. Entries are only added or
    /// overwritten in this class, so the last name given wins.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, string> brainNames = new();

    public ElectronNotificationManagerService(BrainPageLocator brainPageLocator, ElectronDekuContainerLocator dekuContainerLocator)
    {
        this.brainPageLocator = brainPageLocator;
        this.dekuContainerLocator = dekuContainerLocator;
    }

    public async Task InitializeAsync()
    {
        // isInitialized is set only after the Timer is created, so an exception leaves it false
        // and a later call can try again.
        if (!isInitialized)
        {
            try
            {
                // Start a background timer to check for future scheduled reminders
                futureEventsTimer = new Timer(
                    _ => _ = RunFutureEventsCheckAsync(),
                    null,
                    TimeSpan.FromSeconds(10), // Check every 10 seconds
                    TimeSpan.FromSeconds(10));
                
                isInitialized = true;
                logger.Info(LogMessage.Create("Electron notification manager initialized"));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to initialize notification manager: " + ex.Message));
            }
        }
        
        // Nothing here truly awaits; this only keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// The timer callback discards the returned task, so any exception is logged here rather than
    /// going unobserved.
    /// </summary>
    private async Task RunFutureEventsCheckAsync()
    {
        try
        {
            await CheckFutureEventsAsync();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Error checking future events: " + ex.Message));
        }
    }

    /// <summary>
    /// Reports only whether the platform supports notifications; no permission prompt is made.
    /// </summary>
    public async Task<bool> RequestNotificationPermissionAsync()
    {
        return await Electron.Notification.IsSupportedAsync();
    }

    public async Task<bool> AreNotificationsEnabledAsync()
    {
        return await Electron.Notification.IsSupportedAsync();
    }

    public async Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        // Events with no reminder offset, or already dismissed, are neither shown nor queued.
        if (!calendarEvent.ReminderMinutes.HasValue || calendarEvent.IsDismissed)
            return false;

        // Store brain name for when the notification fires
        brainNames[calendarEvent.BrainId] = brainName;

        // For example, a start of 14:00 with ReminderMinutes 15 gives 13:45. It is compared
        // against DateTime.UtcNow, as the timer check also does.
        var reminderTime = calendarEvent.StartDateTime.AddMinutes(-calendarEvent.ReminderMinutes.Value);
        
        // If the reminder time has already passed, show it immediately
        if (reminderTime <= DateTime.UtcNow)
        {
            // Returns false when the brain is in an active tab or the reminder was already shown,
            // and such a reminder is not queued.
            return await ShowImmediateReminderAsync(calendarEvent);
        }

        // Otherwise, queue it up to be shown when the time comes
        lock (futureEventsLock)
        {
            // Replacing any earlier entry keeps at most one queued entry per event id.
            futureEvents.RemoveAll(e => e.Id == calendarEvent.Id); // Remove any old version
            futureEvents.Add(calendarEvent);
        }
        // A reminder shown for an earlier time is shown again at this one.
        lock (displayedLock)
        {
            displayedNotificationIds.Remove(calendarEvent.Id);
        }

        return true;
    }

    private async Task<bool> ShowImmediateReminderAsync(CalendarEvent calendarEvent)
    {
        // Check if this brain is currently active in any window
        var isActive = brainPageLocator.IsBrainActiveTab(calendarEvent.BrainId);
        // When called from the timer, the event has already been dequeued, so a reminder skipped
        // here is not retried.
        if (isActive)
        {
            // Don't show notification if the user is looking at this brain
            return false;
        }

        // Check if we've already displayed this notification
        lock (displayedLock)
        {
            if (displayedNotificationIds.Contains(calendarEvent.Id))
                return false;
        }

        try
        {
            var supported = await Electron.Notification.IsSupportedAsync();
            
            if (!supported)
            {
                return false;
            }

            // Falls back to a fixed label when no name was recorded for this brain.
            var brainName = brainNames.TryGetValue(calendarEvent.BrainId, out var name) ? name : "Unknown Brain";
            // For example, "brainId=<id>;eventId=<id>;sourceId=<id>". The string is captured for
            // the click handler and passed on unchanged.
            var reminderData = $"brainId={calendarEvent.BrainId};eventId={calendarEvent.Id};sourceId={calendarEvent.SourceId}";

            var options = new NotificationOptions(
                calendarEvent.Summary ?? "Event Reminder",
                GetReminderBody(calendarEvent, brainName))
            {
                OnClick = () =>
                {
                    HandleNotificationClick(reminderData);
                }
            };

            Electron.Notification.Show(options);
            
            lock (displayedLock)
            {
                // The id is recorded only after Show returns, so the unsupported and exception
                // paths leave the event eligible to show later.
                displayedNotificationIds.Add(calendarEvent.Id);
            }
            
            logger.Info(LogMessage.Create($"Reminders: showed OS notification for event {calendarEvent.Id} ({calendarEvent.Summary})"));
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to show reminder: {ex}"));
            return false;
        }
    }

    private void HandleNotificationClick(string reminderData)
    {
        try
        {
            var deku = dekuContainerLocator.Current;
            // The activation task is not awaited, so focusing happens right away; with no current
            // container, only the window is focused.
            deku?.HandleReminderActivationAsync(reminderData).EnableExceptionLogging("ElectronNotificationManagerService.HandleNotificationClick");
            FocusMainWindow();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling notification click: {ex}"));
        }
    }

    /// <summary>
    /// Removes only queued entries; a notification already shown and its displayed id are
    /// untouched.
    /// </summary>
    public Task CancelReminderAsync(Guid eventId)
    {
        lock (futureEventsLock)
        {
            futureEvents.RemoveAll(e => e.Id == eventId);
        }
        return Task.CompletedTask;
    }

    public Task CancelAllRemindersAsync()
    {
        lock (futureEventsLock)
        {
            futureEvents.Clear();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels any queued (not-yet-fired) reminders for brains that are no longer
    /// open in this instance, so closed brains don't keep firing notifications.
    /// </summary>
    public Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds)
    {
        int removed;
        lock (futureEventsLock)
        {
            // For example, with events queued for brains A and B and existingBrainIds {A}, B's
            // events are removed and removed is 1.
            removed = futureEvents.RemoveAll(e => !existingBrainIds.Contains(e.BrainId));
        }

        if (removed > 0)
            logger.Info(LogMessage.Create($"Cancelled {removed} scheduled reminder(s) for removed brain(s)"));

        return Task.CompletedTask;
    }

    /// <summary>
    /// ScheduleReminderAsync also replaces the queued entry and clears the displayed id, so an
    /// updated reminder can fire again at its new time.
    /// </summary>
    public async Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        await CancelReminderAsync(calendarEvent.Id);
        await ScheduleReminderAsync(calendarEvent, brainName);
    }

    public async Task ShowReminderNowAsync(CalendarEvent calendarEvent, string brainName)
    {
        // Explicit user action (the reminder dialog's Notify button) — re-raise
        // the OS notification even if it was already shown.
        brainNames[calendarEvent.BrainId] = brainName;
        // Clearing the id bypasses the duplicate check, but the notification is still suppressed
        // while the brain is in an active tab.
        lock (displayedLock)
        {
            displayedNotificationIds.Remove(calendarEvent.Id);
        }
        await ShowImmediateReminderAsync(calendarEvent);
    }

    private string GetReminderBody(CalendarEvent calendarEvent, string brainName)
    {
        // Uses the local start time in the current culture's "g" short date-and-time pattern after
        // the brain name. A non-blank location is added on a second line.
        var body = $"{brainName} • {calendarEvent.LocalStartDateTime:g}";
        if (!string.IsNullOrWhiteSpace(calendarEvent.Location))
        {
            body += $"\nLocation: {calendarEvent.Location}";
        }
        return body;
    }

    private bool IsWindowFocused()
    {
        // For simplicity, always show notifications in Electron
        return false;
    }

    private void FocusMainWindow()
    {
        try
        {
            // Focuses the first valid window, which need not be the one showing the reminder's
            // brain.
            var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
            mainWindow?.Focus();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to focus main window: " + ex.Message));
        }
    }

    private async Task CheckFutureEventsAsync()
    {
        try
        {
            var eventsToShow = new List<CalendarEvent>();
            
            lock (futureEventsLock)
            {
                // now is read once under the lock. ReminderMinutes! holds because only events with
                // a value are queued. Dismissed events are neither selected nor removed, so they
                // stay queued.
                var now = DateTime.UtcNow;
                eventsToShow = futureEvents
                    .Where(e => e.StartDateTime.AddMinutes(-e.ReminderMinutes!.Value) <= now && !e.IsDismissed)
                    .ToList();
                
                // Remove events that are ready to show
                foreach (var evt in eventsToShow)
                {
                    // Removal happens under the same lock as selection, so if ticks overlap, each
                    // event is taken by only one of them.
                    futureEvents.Remove(evt);
                }
            }

            // Show the reminders outside the lock
            foreach (var evt in eventsToShow)
            {
                try
                {
                    // Runs outside the lock because showing awaits IPC, and C# does not allow
                    // await inside a lock. A failure for one event is logged and the rest are
                    // still shown.
                    await ShowImmediateReminderAsync(evt);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error showing reminder for event {evt.Id}: {ex}"));
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error in CheckFutureEventsAsync: {ex}"));
        }
    }

    public void Dispose()
    {
        // Stops the timer; queued reminders remain in the list but no longer fire.
        futureEventsTimer?.Dispose();
    }
}
