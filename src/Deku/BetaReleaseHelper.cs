namespace Deku;

/// <summary>Beta builds stop working after a fixed date.</summary>
public static class BetaReleaseHelper
{
    /// <summary>The last day (UTC) this build may be used.</summary>
    private static readonly DateTime LastDayUtc = new(2027, 6, 30, 0, 0, 0, DateTimeKind.Utc);

    public static bool AppIsExpired => DateTime.UtcNow.Date > LastDayUtc;
}
