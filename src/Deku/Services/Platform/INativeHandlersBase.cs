namespace Deku.Services.Platform;

/// <summary>Requests and settings that the native host hands to the app.</summary>
public interface INativeHandlersBase
{
    Action<double>? BaseFontSizeAction { get; set; }
    string? PendingFileActivationRequest { get; set; }
    string? PendingReminderNavigationRequest { get; set; }
    string[]? PendingInspectableActivationRequest { get; set; }
    double GetBaseFontSize();
    bool MoveLegacyData();
}
