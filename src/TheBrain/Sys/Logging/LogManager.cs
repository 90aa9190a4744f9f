/*
 * Sets up NLog and wraps its loggers behind the app's ILogger. The static constructor sends every
 * level to the console. SetLogOutputDirectory replaces the whole configuration with a single file
 * target, so after it runs nothing goes to the console. Loggers handed out before the switch
 * follow the new configuration, because NLog reconfigures existing loggers when its global
 * configuration is replaced.
 */
using NLog.Config;
using NLog.Targets;

namespace TheBrain.Sys.Logging
{
    /// <summary>
    /// Hands out named loggers backed by NLog. Lines go to the console until
    /// <see cref="SetLogOutputDirectory"/> names a folder; from then on they go to Output.log there.
    /// </summary>
    public static class LogManager
    {
        private const string Layout = "${longdate} ${level:uppercase=true:padding=-5} ${logger} ${message}";

        static LogManager()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new ConsoleTarget("console") { Layout = Layout });
            NLog.LogManager.Configuration = config;
        }

        public static ILogger GetLogger(string name) => new NLogLogger(NLog.LogManager.GetLogger(name));

        public static void SetLogOutputDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            var config = new LoggingConfiguration();
            // KeepFileOpen = false opens and closes the file for each write, so the log is not
            // held open between lines.
            config.AddRuleForAllLevels(new FileTarget("file")
            {
                FileName = Path.Combine(directory, "Output.log"),
                Layout = Layout,
                KeepFileOpen = false,
            });
            NLog.LogManager.Configuration = config;
        }

        private sealed class NLogLogger : ILogger
        {
            private readonly NLog.Logger _logger;

            public NLogLogger(NLog.Logger logger)
            {
                _logger = logger;
            }

            public void Debug(LogMessage message, int code = 0) => Write(NLog.LogLevel.Debug, message, code);
            public void Info(LogMessage message, int code = 0) => Write(NLog.LogLevel.Info, message, code);
            public void Warn(LogMessage message, int code = 0) => Write(NLog.LogLevel.Warn, message, code);
            public void Error(LogMessage message, int code = 0) => Write(NLog.LogLevel.Error, message, code);

            private void Write(NLog.LogLevel level, LogMessage message, int code) =>
                _logger.Log(level, code == 0 ? message.Text : $"[{code}] {message.Text}");
        }
    }
}
