using Microsoft.Extensions.Hosting;
using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// Checks run once, when the first content view loads: the licence agreement (EULA) must be accepted before the
/// app can be used, and an update that was downloaded earlier is offered. The loading page supplies the UI.
/// </summary>
public class StartupChecksService
{
    /// <summary>Version of the licence agreement the app ships; a user who accepted an older one is told it changed.</summary>
    private const string CurrentEulaVersion = "1";

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.StartupChecksService");
    private readonly DekuStateManager _stateManager;
    private readonly IHostApplicationLifetime _lifetime;
    private TaskCompletionSource? _updateOutcome;

    public StartupChecksService(DekuStateManager stateManager, IHostApplicationLifetime lifetime)
    {
        _stateManager = stateManager;
        _lifetime = lifetime;
    }

    public event EventHandler? ChecksCompleted;

    /// <summary>True once the checks have finished, so ChecksCompleted has been raised.</summary>
    public bool IsCompleted => _stateManager.IsAppFullyInitializedAndReady;

    /// <summary>Shows the EULA; true when accepted.</summary>
    public Func<Task<bool>>? ShowEulaDialogAsync { get; set; }
    public Action? ShowEulaUpdatedNotification { get; set; }
    /// <summary>Shows an alert (message, title, button labels) and returns the index of the button pressed.</summary>
    public Func<string, string, string[], Task<int>>? ShowAlertAsync { get; set; }
    public Action? BeginInteractiveUpdate { get; set; }
    public Func<string, Task>? OpenUrlAsync { get; set; }

    public async Task PerformStartupChecksAsync()
    {
        if (!_stateManager.ShouldPerformAppStartupChecks || _stateManager.IsPerformingAppStartupChecks) return;
        _stateManager.ShouldPerformAppStartupChecks = false;
        _stateManager.IsPerformingAppStartupChecks = true;

        if (!await CheckEulaAsync())
        {
            logger.Info(LogMessage.Create("EULA rejected; quitting"));
            _lifetime.StopApplication();
            return;
        }

        var settings = _stateManager.AppStateSettings;
        if (settings.PendingUpdateVersion != null && BeginInteractiveUpdate != null)
        {
            // The update restarts the app; the checks finish here only when it failed or was rejected.
            _updateOutcome = new TaskCompletionSource();
            BeginInteractiveUpdate();
            await _updateOutcome.Task;
        }

        _stateManager.SetAppFullyInitialized();
        ChecksCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Called when the update offered at start failed or the user declined it.</summary>
    public void OnUpdateFailedOrRejected()
    {
        _updateOutcome?.TrySetResult();
    }

    private async Task<bool> CheckEulaAsync()
    {
        var settings = _stateManager.AppStateSettings;
        var accepted = settings.AcceptedEulaVersion;
        if (accepted == CurrentEulaVersion) return true;

        if (accepted != null)
        {
            // Accepted before: the new version is announced rather than asked for again.
            settings.AcceptedEulaVersion = CurrentEulaVersion;
            ShowEulaUpdatedNotification?.Invoke();
            return true;
        }

        while (ShowEulaDialogAsync != null)
        {
            if (await ShowEulaDialogAsync())
            {
                settings.AcceptedEulaVersion = CurrentEulaVersion;
                await settings.FlushAsync();
                return true;
            }
            if (ShowAlertAsync == null) break;
            var choice = await ShowAlertAsync("The license agreement must be accepted to use the app.", "License Agreement",
                new[] { "Review Again", "Quit" });
            if (choice != 0) break;
        }
        return false;
    }
}
