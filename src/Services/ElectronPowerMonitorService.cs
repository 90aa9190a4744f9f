using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Dekutron.Services
{
    /// <summary>
    /// Monitors system power state (suspend/resume) for the Electron desktop app.
    /// Provides properties and events to handle system sleep and wake events.
    /// </summary>
    public class ElectronPowerMonitorService : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.ElectronPowerMonitorService");
        private bool _isStarted;
        private bool _isDisposed;

        /// <summary>
        /// Gets whether the system is currently suspended.
        /// </summary>
        public bool IsSuspended { get; private set; }

        /// <summary>
        /// Event raised when the system is about to suspend (go to sleep).
        /// </summary>
        public event Action? OnSuspending;

        /// <summary>
        /// Event raised when the system resumes from suspension (wakes up).
        /// </summary>
        public event Action? OnResuming;

        /// <summary>
        /// Initializes the power monitoring service and subscribes to system events.
        /// </summary>
        public void Start()
        {
            // A second call does nothing, so handlers are never attached twice.
            if (_isStarted)
            {
                return;
            }
            _isStarted = true;

            // The Electron.PowerMonitor subscription requires the Electron API to be
            // fully active. Retry at fixed intervals in the background until
            // it succeeds or we've tried enough times.
            _ = StartWithRetryAsync();
        }

        /// <summary>
        /// Makes at most 10 attempts with a 2 second delay before each one, so it gives up after
        /// roughly 20 seconds.
        /// </summary>
        private async Task StartWithRetryAsync()
        {
            const int maxAttempts = 10;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // The Electron API may not be fully ready yet. Wait a sensible
                    // amount of time between retries.
                    await Task.Delay(2000);

                    // Checked after the delay so that a Dispose during the wait stops any handlers
                    // from being attached afterward.
                    if (_isDisposed)
                    {
                        return;
                    }

                    Electron.PowerMonitor.OnSuspend += HandleSuspend;
                    Electron.PowerMonitor.OnResume += HandleResume;
                    logger.Info(LogMessage.Create("Started listening for PowerMonitor suspend/resume events"));
                    return; // Success - exit the retry loop
                }
                catch (Exception ex)
                {
                    // Each failure is logged with its attempt number and the loop continues; only
                    // running out of attempts logs an error.
                    logger.Warn(LogMessage.Create($"PowerMonitor subscription attempt {attempt + 1} failed: {ex.Message}"));
                    // Continue to next retry attempt
                }
            }

            logger.Error(LogMessage.Create("Failed to subscribe to PowerMonitor events after all retry attempts"));
        }

        private void HandleSuspend()
        {
            logger.Info(LogMessage.Create("System suspending"));
            // The flag is set before handlers run, so subscribers already see the new state.
            IsSuspended = true;
            OnSuspending?.Invoke();
        }

        private void HandleResume()
        {
            logger.Info(LogMessage.Create("System resumed"));
            IsSuspended = false;
            OnResuming?.Invoke();
        }

        /// <summary>
        /// Disposes the power monitoring service and unsubscribes from system events.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            // Set before unsubscribing so that a pending retry loop exits instead of subscribing
            // again.
            _isDisposed = true;

            try
            {
                // Unsubscribing is also tried when subscription never succeeded; failures such as
                // Electron having exited are swallowed.
                Electron.PowerMonitor.OnSuspend -= HandleSuspend;
                Electron.PowerMonitor.OnResume -= HandleResume;
            }
            catch
            {
                // Ignore errors during disposal
            }
        }
    }
}
