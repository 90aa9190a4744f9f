/*
 * Holds the state behind a maintenance overlay. Entering it resets completion, message and
 * progress, keeps the caller's progress reporter, announces the change on the circuit message bus,
 * turns off global keyboard shortcuts in script and re-renders.
 */
namespace Dekutron.Pages;

public partial class DekutronContainer
{
    private bool _showMaintenanceMode;
    private bool _maintenanceCompleted;
    private string _maintenanceMessage = "";
    private double _maintenanceProgressValue;

    // Wire the caller's progress events into our progress property
    private System.IProgress<double>? _maintenanceProgress;

    public bool IsMaintenanceMode => _showMaintenanceMode;

    public async Task ShowMaintenanceModeAsync(
        string message,
        System.IProgress<double>? progress = null)
    {
        _showMaintenanceMode = true;
        _maintenanceCompleted = false;
        _maintenanceMessage = message;
        _maintenanceProgressValue = 0;
        // Only a Progress<double> gets its event hooked below; other reporters are stored without
        // a handler.
        _maintenanceProgress = progress;

        // Wire up the progress event if caller supplied one
        if (_maintenanceProgress is System.Progress<double> p)
            p.ProgressChanged += OnMaintenanceProgressChanged;

        CircuitMessageBus.Publish(
            "entering-maintenance",
            windowId: _windowId);
        await VenusJS.KeyboardJSInvokeVoidAsync(
            "setIgnoreGlobalKeyboardShortcuts", true);

        // InvokeAsync runs the re-render on the component's dispatcher, whatever thread the caller
        // is on.
        await InvokeAsync(StateHasChanged);
    }
}
