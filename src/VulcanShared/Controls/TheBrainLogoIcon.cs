namespace VulcanShared.Controls;

/// <summary>Addresses of the app's logo icon under wwwroot.</summary>
public static class TheBrainLogoIcon
{
    /// <summary>
    /// The icon with or without a strike through it (shown for an unavailable brain). For the host's native
    /// surfaces (tab strip images, drag feedback) the PNG form is given, which every renderer draws.
    /// </summary>
    public static string GetAddress(bool hasStrike, bool forElectron) =>
        "/images/logo-icon" + (hasStrike ? "-strike" : "") + (forElectron ? ".png" : ".svg");
}
