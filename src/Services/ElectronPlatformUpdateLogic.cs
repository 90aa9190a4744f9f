using System.Diagnostics;
using Deku.Services.Deployment;
using TheBrain.Sys.Logging;

namespace Dekutron.Services
{
    /// <summary>
    /// Update application logic for the Dekutron desktop (Electron) build.
    /// The apply step hands the downloaded .dmg to the macOS "open" command.
    /// </summary>
    public class ElectronPlatformUpdateLogic : IPlatformUpdateLogic
    {
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronPlatformUpdateLogic");

        /// <summary>
        /// Local cache path for downloaded update files:
        /// <c>WelreLio/Updates/WelreLio-{version}.dmg</c> in the temp directory.
        /// </summary>
        public string GetLocalUpdateFilePath(Version version)
        {
            var tempPath = Path.GetTempPath();
            var updatesDir = Path.Combine(tempPath, "WelreLio", "Updates");
            return Path.Combine(updatesDir, $"WelreLio-{version}.dmg");
        }

        /// <summary>
        /// Open the downloaded .dmg with the default macOS handler.
        /// </summary>
        public async Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false)
        {
            // The path must match the one the download step wrote to, because both sides derive it
            // from the version alone.
            var dmgPath = GetLocalUpdateFilePath(version);
            if (!File.Exists(dmgPath))
            {
                logger.Warn(LogMessage.Create("Update file not found at {0}", dmgPath));
                return false;
            }

            // Any launch failure is logged and reported as false, so the caller never sees an
            // exception from this step.
            try
            {
                // "open" hands the file to the default registered handler.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = $"\"{dmgPath}\"",
                    UseShellExecute = false
                };
                // Success only means the open command was launched; the result of mounting or
                // installing the image is not awaited or checked.
                Process.Start(startInfo)?.Dispose();
                logger.Info(LogMessage.Create("Opened update DMG at {0}", dmgPath));

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to open update DMG: {0}", ex));
                return false;
            }
        }
    }
}
