using Deku.Services.Platform;
using Dekutron.Pages;
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Core.Model;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class ReminderTests
{
    /// <summary>The shared program starts (in its own home) before these start theirs.</summary>
    public ReminderTests(SharedDekutronApp shared) => _ = shared.Services;

    [Fact]
    public async Task RemindersShowWhenDueOrRescheduledNotWhenCancelledAndAClickOpensItsThought()
    {
        var (app, windowId) = await AppCircuit.StartAppAsync();
        using var started = app;
        await using var window = new AppCircuit(app, $"/window?windowId={windowId}");
        window.Render<WindowPage>();
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(windowId)!;
        await StartTests.WaitUntil(() => tabs.GetActiveTab() != null);
        await using var content = AppCircuit.BrainsView(app, windowId, out _, tabs.GetActiveTab());
        var brainId = DeepLinkTests.NewBrain(app, "Diary");
        var reminders = app.Services.GetRequiredService<INotificationManagerService>();
        CalendarEvent Event(string summary, DateTime start, int? minutes = 5) =>
            new() { Id = Guid.NewGuid(), BrainId = brainId, SourceId = Guid.NewGuid(), Summary = summary, StartDateTime = start, ReminderMinutes = minutes };
        int Count(string title) => ElectronStandIn.Notifications.Count(n => n.Title == title);
        bool Shown(string title) => Count(title) > 0;

        // An event without a reminder is not scheduled.
        Assert.False(await reminders.ScheduleReminderAsync(Event("No reminder", DateTime.UtcNow, minutes: null), "Diary"));
        // Due in a moment: shown by the clock; the cancelled one never.
        var soon = Event("Dentist", DateTime.UtcNow.AddMinutes(5).AddSeconds(1));
        var cancelled = Event("Cancelled meeting", soon.StartDateTime);
        Assert.True(await reminders.ScheduleReminderAsync(soon, "Diary"));
        Assert.True(await reminders.ScheduleReminderAsync(cancelled, "Diary"));
        await reminders.CancelReminderAsync(cancelled.Id);
        // Moved from next week to now: shown at once.
        var moved = Event("Call Ada", DateTime.UtcNow.AddDays(7));
        Assert.True(await reminders.ScheduleReminderAsync(moved, "Diary"));
        Assert.False(Shown("Call Ada"));
        moved.StartDateTime = DateTime.UtcNow;
        await reminders.UpdateReminderAsync(moved, "Diary");
        Assert.True(Shown("Call Ada"));
        // Moved on after its reminder was shown: shown again when due.
        moved.StartDateTime = DateTime.UtcNow.AddMinutes(5).AddSeconds(1);
        await reminders.UpdateReminderAsync(moved, "Diary");

        // The reminders' clock looks every ten seconds.
        for (var i = 0; i < 150 && !(Shown("Dentist") && Count("Call Ada") == 2); i++) await Task.Delay(100);
        Assert.True(Shown("Dentist"));
        Assert.Equal(2, Count("Call Ada"));
        Assert.False(Shown("Cancelled meeting"));

        Assert.True(ElectronStandIn.ClickNotification("Call Ada"));
        await StartTests.WaitUntil(() => tabs.GetActiveTab()?.BrainId == brainId);
        // The tab's view opens the brain at the event's thought.
        Assert.Equal($"/brain/{brainId}/event/{moved.Id}", tabs.GetActiveTab()!.CustomRoute);
    }
}
