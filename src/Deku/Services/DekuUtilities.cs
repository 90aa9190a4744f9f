namespace Deku.Services;

/// <summary>Facts about the running app, set once at start.</summary>
public static class DekuUtilities
{
    public static Version? AppVersion { get; set; }
    public static string OperatingSystemName { get; set; } = "";
}
