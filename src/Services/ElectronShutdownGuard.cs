namespace Dekutron.Services
{
    /// <summary>
    /// Tracks shutdown state to suppress IPC calls that would hang after Electron has exited.
    /// </summary>
    public static class ElectronShutdownGuard
    {
        /// <summary>
        /// Both flags are volatile because they are set and read from different threads without a
        /// lock, and neither is ever cleared.
        /// </summary>
        private static volatile bool _isAppQuitting;
        private static volatile bool _isElectronUnavailable;

        /// <summary>True when the application is in the process of quitting.</summary>
        public static bool IsAppQuitting => _isAppQuitting;

        /// <summary>True when Electron has already exited (once set, never reset).</summary>
        public static bool IsElectronUnavailable => _isElectronUnavailable;

        /// <summary>Signals that shutdown has begun.</summary>
        public static void SetAppQuitting()
        {
            // Once set, this stays true for the life of the process.
            _isAppQuitting = true;
        }

        /// <summary>Signals that Electron has gone.</summary>
        public static void SetElectronUnavailable()
        {
            _isElectronUnavailable = true;
        }
    }
}
