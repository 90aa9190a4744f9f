namespace TheBrain.Core.Model
{
    /// <summary>A dated event of a thought (<see cref="SourceId"/>) with an optional reminder.</summary>
    public class CalendarEvent
    {
        public Guid Id { get; set; }
        public Guid BrainId { get; set; }
        public Guid SourceId { get; set; }
        public string? Summary { get; set; }
        public string? Location { get; set; }

        /// <summary>Start time in UTC.</summary>
        public DateTime StartDateTime { get; set; }

        /// <summary>Minutes before the start at which to remind; none means no reminder.</summary>
        public int? ReminderMinutes { get; set; }
        public bool IsDismissed { get; set; }

        public DateTime LocalStartDateTime => DateTime.SpecifyKind(StartDateTime, DateTimeKind.Utc).ToLocalTime();
    }
}
