/*
 * Declares the contract for native notifications: setup and permission checks, then scheduling,
 * updating, cancelling or immediately showing reminders for calendar events, with each reminder
 * shown under its brain's name and cancelled by event id.
 */
using TheBrain.Core.Model;

namespace Deku.Services.Platform;

/// <summary>Native notifications and the reminders of calendar events.</summary>
public interface INotificationManagerService
{
    Task InitializeAsync();
    Task<bool> RequestNotificationPermissionAsync();
    Task<bool> AreNotificationsEnabledAsync();
    Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName);
    Task CancelReminderAsync(Guid eventId);
    Task CancelAllRemindersAsync();
    Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds);
    Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName);
    Task ShowReminderNowAsync(CalendarEvent calendarEvent, string brainName);
}
