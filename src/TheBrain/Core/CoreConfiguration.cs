using Microsoft.Extensions.Configuration;

namespace TheBrain.Core
{
    /// <summary>
    /// Folders and addresses of the core, bound from the "CoreConfiguration" section of the configuration.
    /// </summary>
    public class CoreConfiguration
    {
        public const string SectionName = "CoreConfiguration";

        public string ApplicationDataDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain");

        public string WorkingDirectory { get; set; } = "";
        public string BrainDataDirectory { get; set; } = "";
        public string LogFilePath { get; set; } = "";

        /// <summary>Where the kill-switch rules are fetched from; none means the cached rules are all there is.</summary>
        public string? KillSwitchRulesUrl { get; set; }

        /// <summary>Where update checks ask for the latest version of a channel; none means no update is looked for.</summary>
        public string? UpdateServiceUrl { get; set; }

        public static CoreConfiguration GetConfiguration(IConfiguration configuration) =>
            configuration.GetSection(SectionName).Get<CoreConfiguration>() ?? new CoreConfiguration();
    }
}
