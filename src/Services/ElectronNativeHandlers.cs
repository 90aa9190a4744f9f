/*
 * Holds the callback and pending activation requests as plain properties, reports a base font size
 * of 0 and never moves legacy data.
 */
using Deku.Services.Platform;

namespace Dekutron.Services;

public class ElectronNativeHandlers : INativeHandlersBase
{
    public Action<double>? BaseFontSizeAction { get; set; }
    public string? PendingFileActivationRequest { get; set; }
    public string? PendingReminderNavigationRequest { get; set; }
    public string[]? PendingInspectableActivationRequest { get; set; }

    public double GetBaseFontSize()
    {
        // Return default font size for Electron
        return 0; // Use CSS defaults
    }

    public bool MoveLegacyData()
    {
        return false;
    }
}
