using Deku.Services;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Sys.Logging;
using System.Diagnostics;
using Deku.Services.Platform;

namespace Dekutron.Services
{
    /// <summary>
    /// Desktop startup orchestrator for Deku that can run headlessly from an Electron host.
    /// </summary>
    public class ElectronStartup : IAppStartup
    {
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronStartup");
        private readonly DekuStartup _dekuStartup;
        private readonly BackendPlatformInfo _backendPlatformInfo;
        private readonly DekuStateManager _dekuStateManager;
        private readonly IPersistentApplicationState _persistentApplicationState;
        private readonly TheBrain.Client.KillSwitch.KillSwitchClientService _killSwitchClientService;
        private bool _exitStarted;
        private KillSwitchDecision? _killSwitchDecision;
        private bool _killSwitchEvaluated;

        /// <summary>
        /// Raised when startup finishes or fails.
        /// </summary>
        public event EventHandler? OnStartupFinished;

        public bool ApplicationWasRunning => _dekuStartup.ApplicationWasRunning;
        public bool ApplicationPreviouslySurvivedMinimalTime => _dekuStartup.ApplicationPreviouslySurvivedMinimalTime;
        public bool IsStartupFinished { get; private set; }
        public bool IsStartedSuccessfully { get; private set; }
        public Exception? StartupException { get; set; }
        public bool StartupFailed => StartupException is not null;
        public bool AnotherInstanceIsRunning { get; private set; }
        public bool AppIsExpired => Deku.BetaReleaseHelper.AppIsExpired;
        /// <summary>
        /// IsVersionBlocked here triggers the lazy kill-switch evaluation the first time it is
        /// read.
        /// </summary>
        public bool NeedsHelpToStart => AnotherInstanceIsRunning || AppIsExpired || IsVersionBlocked;
        public bool IsInitializingLocalizationForNotStartedControl { get; private set; }

        /// <summary>
        /// Startup gate decision: kill-switch blocking state, evaluated from the cache on first use.
        /// </summary>
        private KillSwitchDecision KillSwitchDecision
        {
            // The cache is read once on first access; later reads reuse that result until
            // RecheckVersionBlockAsync replaces it.
            get
            {
                if (!_killSwitchEvaluated)
                {
                    _killSwitchDecision = _killSwitchClientService.EvaluateFromCache();
                    _killSwitchEvaluated = true;
                }
                // The non-null assertion relies on EvaluateFromCache not returning null.
                return _killSwitchDecision!;
            }
        }

        /// <summary>
        /// Whether the current application version is blocked by the most recently fetched kill-switch rule set.
        /// </summary>
        public bool IsVersionBlocked => KillSwitchDecision.IsBlocked;

        public KillSwitchRule? BlockedRule => KillSwitchDecision.MatchedRule;

        /// <summary>
        /// Prepares the application for applying an update.
        /// </summary>
        public Task PrepareForUpdateAsync()
        {
            return _dekuStartup.PrepareForUpdateAsync();
        }

        /// <summary>
        /// Re-checks the kill-switch cloud configuration and returns whether the current
        /// version is now blocked.
        /// </summary>
        public async Task<bool> RecheckVersionBlockAsync()
        {
            try
            {
                // If the fetch fails, the decision below still comes from whatever the cache
                // already holds.
                await _killSwitchClientService.FetchEvaluateAndCacheAsync(forceRefresh: false);
            }
            catch
            {
                // Best effort; if the network is unavailable, use the cached evaluation below.
            }
            _killSwitchDecision = _killSwitchClientService.EvaluateFromCache();
            _killSwitchEvaluated = true;
            // A null decision counts as not blocked.
            return _killSwitchDecision?.IsBlocked ?? false;
        }

        /// <summary>
        /// Creates a standalone desktop startup coordinator.
        /// </summary>
        public ElectronStartup(DekuStartup dekuStartup, BackendPlatformInfo backendPlatformInfo, DekuStateManager dekuStateManager, IPersistentApplicationState persistentApplicationState, TheBrain.Client.KillSwitch.KillSwitchClientService killSwitchClientService)
        {
            _dekuStartup = dekuStartup;
            _backendPlatformInfo = backendPlatformInfo;
            _dekuStateManager = dekuStateManager;
            _persistentApplicationState = persistentApplicationState;
            _killSwitchClientService = killSwitchClientService;
        }

        public async Task<bool> StartAsync()
        {
            var sw = Stopwatch.StartNew();
            // Only a successful start is guarded; after a blocked or failed start, another call is
            // allowed.
            if (IsStartedSuccessfully)
            {
                throw new Exception("Already started");
            }

            try
            {
                // A false result means the search could not be started because another instance
                // holds it.
                var startedSearch = await _dekuStartup.InitializeSearchAsync();
                AnotherInstanceIsRunning = !startedSearch;

                // A version blocked by the cached rules asks the rules server again, so a lifted block lets it start.
                if (IsVersionBlocked) await RecheckVersionBlockAsync();

                // When blocked, full initialization is skipped and only localization is prepared,
                // so a blocking page can be shown.
                if (NeedsHelpToStart)
                {
                    logger.Warn(LogMessage.Create($"Not starting. AnotherInstanceIsRunning: {AnotherInstanceIsRunning}, AppIsExpired: {AppIsExpired}, IsVersionBlocked: {IsVersionBlocked}"));

                    // Pending restore state must not be consumed by the next
                    // relaunch when this process is only showing a blocking page.
                    if (_persistentApplicationState is ElectronPersistentApplicationState electronPersistentApplicationState)
                    {
                        electronPersistentApplicationState.ClearAllPendingRestoreState();
                    }

                    IsInitializingLocalizationForNotStartedControl = true;

                    // Runs in the background, and the method returns false right away;
                    // IsStartupFinished and the event follow only once English localization is
                    // ready.
                    _ = Task.Run(async () =>
                    {
                        await Localization.InitializeAsync(_backendPlatformInfo, TheBrain.Core.Model.LanguageSelection.English);
                        logger.Info(LogMessage.Create($"Localization Initialized: {sw.ElapsedMilliseconds}ms"));
                        IsInitializingLocalizationForNotStartedControl = false;
                        IsStartupFinished = true;
                        OnStartupFinished?.Invoke(this, EventArgs.Empty);
                    });

                    return false;
                }

                // Runs only when nothing blocks startup.
                await _dekuStartup.InitializeAsync(typeof(DekuInteractionManager).Assembly);

                IsStartedSuccessfully = true;
                IsStartupFinished = true;
                OnStartupFinished?.Invoke(this, EventArgs.Empty);
                logger.Info(LogMessage.Create($"Startup completed in {sw.ElapsedMilliseconds}ms"));
                logger.Info(LogMessage.Create("================================================================"));
                logger.Info(LogMessage.Create("WELRELIO DEKUTRON STARTUP COMPLETE."));
                logger.Info(LogMessage.Create("================================================================"));
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Something went wrong during startup. \nException: {ex}"));
                // The exception is recorded and the event is raised before rethrowing, so
                // listeners see StartupFailed as true.
                StartupException = ex;
                IsStartupFinished = true;
                OnStartupFinished?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        public async Task<bool> ExitApplicationAsync(bool isNormalExit, bool writeMetaData)
        {
            // Repeated exit calls return true at once, so preparation for exit runs only once.
            if (_exitStarted)
            {
                return true;
            }

            _exitStarted = true;

            // On desktop the user might close the app immediately after a setting
            // change. Flush first so the change is persisted before PrepareForExitAsync
            // re-serializes remaining cached state.
            try
            {
                // A failed flush is only logged, so exit still goes on.
                await _dekuStateManager.AppStateSettings.FlushAsync();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to flush settings on exit: {ex.Message}"));
            }

            // Unlike the flush, exceptions from here reach the caller, and _exitStarted remains
            // true.
            await _dekuStartup.PrepareForExitAsync(isNormalExit, writeMetaData);
            logger.Info(LogMessage.Create("================================================================"));
            logger.Info(LogMessage.Create("EXITING WELRELIO"));
            logger.Info(LogMessage.Create("================================================================"));
            return true;
        }

        /// <summary>
        /// Fraction of startup tasks completed, for the progress bar.
        /// </summary>
        public double StartupProgress => _dekuStartup.StartupProgress;
    }
}
