using System.Reflection;
using TheBrain.Client.KillSwitch;
using VulcanShared.Model;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>The app's start-up contract.</summary>
public interface IAppStartup
{
    event EventHandler? OnStartupFinished;
    bool ApplicationWasRunning { get; }
    bool ApplicationPreviouslySurvivedMinimalTime { get; }
    bool IsStartupFinished { get; }
    bool IsStartedSuccessfully { get; }
    Exception? StartupException { get; set; }
    bool StartupFailed { get; }
    bool AnotherInstanceIsRunning { get; }
    bool AppIsExpired { get; }
    bool NeedsHelpToStart { get; }
    bool IsInitializingLocalizationForNotStartedControl { get; }
    bool IsVersionBlocked { get; }
    KillSwitchRule? BlockedRule { get; }
    double StartupProgress { get; }
    Task PrepareForUpdateAsync();
    Task<bool> RecheckVersionBlockAsync();
    Task<bool> StartAsync();
    Task<bool> ExitApplicationAsync(bool isNormalExit, bool writeMetaData);
}

/// <summary>
/// Start and exit sequence of the app: the single-instance lock, the marker that tells whether the last run ended
/// cleanly, localization, the kill-switch rules fetch, the reminders' clock, and the settings flush on exit.
/// </summary>
public class DekuStartup
{
    /// <summary>A run that lasted this long counts as having survived start-up.</summary>
    private static readonly TimeSpan MinimalRunTime = TimeSpan.FromSeconds(30);
    private const string SurvivedMark = "survived";

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuStartup");
    private readonly CoreConfiguration _coreConfiguration;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly DekuStateManager _stateManager;
    private readonly KillSwitchClientService _killSwitchClientService;
    private readonly VulcanClientInfo _clientInfo;
    private readonly Platform.INotificationManagerService _notificationManager;
    private readonly string _runningMarkerPath;
    private FileStream? _instanceLock;
    private const int StepCount = 3;
    private int _stepsDone;

    public DekuStartup(CoreConfiguration coreConfiguration, BackendPlatformInfo backendPlatformInfo, DekuStateManager stateManager,
        KillSwitchClientService killSwitchClientService, VulcanClientInfo clientInfo, Platform.INotificationManagerService notificationManager)
    {
        _notificationManager = notificationManager;
        _coreConfiguration = coreConfiguration;
        _backendPlatformInfo = backendPlatformInfo;
        _stateManager = stateManager;
        _killSwitchClientService = killSwitchClientService;
        _clientInfo = clientInfo;
        _runningMarkerPath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "running.marker");

        // A marker left behind means the last run did not exit normally.
        if (File.Exists(_runningMarkerPath))
        {
            ApplicationWasRunning = true;
            ApplicationPreviouslySurvivedMinimalTime = File.ReadAllText(_runningMarkerPath).Contains(SurvivedMark);
        }
    }

    /// <summary>True when the previous run ended without a normal exit.</summary>
    public bool ApplicationWasRunning { get; }

    /// <summary>True when that previous run had lasted past start-up before it ended.</summary>
    public bool ApplicationPreviouslySurvivedMinimalTime { get; }

    public double StartupProgress => (double)_stepsDone / StepCount;

    /// <summary>Takes the single-instance lock; false when another instance of the app holds it.</summary>
    public Task<bool> InitializeSearchAsync()
    {
        var lockPath = Path.Combine(_coreConfiguration.ApplicationDataDirectory, "instance.lock");
        Directory.CreateDirectory(_coreConfiguration.ApplicationDataDirectory);
        try
        {
            _instanceLock ??= new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _stepsDone = Math.Max(_stepsDone, 1);
            return Task.FromResult(true);
        }
        catch (IOException)
        {
            logger.Warn(LogMessage.Create("Another instance holds the instance lock"));
            return Task.FromResult(false);
        }
    }

    public async Task InitializeAsync(Assembly appAssembly)
    {
        logger.Info(LogMessage.Create($"Initializing {appAssembly.GetName().Name} {appAssembly.GetName().Version}"));
        Directory.CreateDirectory(_coreConfiguration.BrainDataDirectory);
        // The last signed-in user is the current one until someone signs in.
        _clientInfo.UserId = _stateManager.AppStateSettings.LastUserId ?? Guid.Empty;
        await File.WriteAllTextAsync(_runningMarkerPath, DateTime.UtcNow.ToString("O"));
        _stepsDone = 2;

        await Localization.InitializeAsync(_backendPlatformInfo, LanguageSelection.English);
        _stepsDone = StepCount;

        // This start was decided from the cached rules; the rules fetched now decide the next one.
        _ = FetchKillSwitchRulesAsync();

        // Reminders scheduled for later are shown once the notification manager watches the clock.
        await _notificationManager.InitializeAsync();

        _ = Task.Delay(MinimalRunTime).ContinueWith(_ =>
        {
            if (File.Exists(_runningMarkerPath)) File.AppendAllText(_runningMarkerPath, " " + SurvivedMark);
        }, TaskScheduler.Default);
    }

    private async Task FetchKillSwitchRulesAsync()
    {
        try
        {
            await _killSwitchClientService.FetchEvaluateAndCacheAsync(forceRefresh: false);
        }
        catch (Exception ex)
        {
            // Without the rules server the cache stays as it is.
            logger.Warn(LogMessage.Create($"Kill-switch rules could not be fetched: {ex.Message}"));
        }
    }

    /// <summary>Lets the installer's new instance start: releases the lock and records a normal exit.</summary>
    public Task PrepareForUpdateAsync() => PrepareForExitAsync(isNormalExit: true, writeMetaData: true);

    public async Task PrepareForExitAsync(bool isNormalExit, bool writeMetaData)
    {
        if (writeMetaData) await _stateManager.AppStateSettings.FlushAsync();
        // Only the instance holding the lock owns the marker; a second instance leaves the first one's alone.
        if (isNormalExit && _instanceLock != null && File.Exists(_runningMarkerPath)) File.Delete(_runningMarkerPath);
        _instanceLock?.Dispose();
        _instanceLock = null;
    }
}
