using System.Text.Json;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Sys.Logging;

namespace TheBrain.Client.KillSwitch
{
    /// <summary>
    /// Fetches the kill-switch rules (a JSON array of <see cref="KillSwitchRule"/>) from
    /// <see cref="CoreConfiguration.KillSwitchRulesUrl"/>, caches them in the app data folder and
    /// evaluates the cache against this version. With no cache nothing is blocked.
    /// </summary>
    public class KillSwitchClientService
    {
        private static readonly ILogger Logger = LogManager.GetLogger("TheBrain.Client.KillSwitch.KillSwitchClientService");
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(1);

        private readonly CoreConfiguration _coreConfiguration;
        private readonly BackendPlatformInfo _backendPlatformInfo;

        public KillSwitchClientService(CoreConfiguration coreConfiguration, BackendPlatformInfo backendPlatformInfo)
        {
            _coreConfiguration = coreConfiguration;
            _backendPlatformInfo = backendPlatformInfo;
        }

        private string CachePath => Path.Combine(_coreConfiguration.ApplicationDataDirectory, "KillSwitch", "rules.json");

        public KillSwitchDecision EvaluateFromCache()
        {
            List<KillSwitchRule> rules = new();
            try
            {
                if (File.Exists(CachePath))
                {
                    rules = JsonSerializer.Deserialize<List<KillSwitchRule>>(File.ReadAllText(CachePath), JsonOptions) ?? new();
                }
            }
            catch (Exception ex)
            {
                // An unreadable cache counts as no rules; the next fetch replaces it.
                Logger.Warn(LogMessage.Create($"Kill-switch cache unreadable: {ex.Message}"));
            }
            return KillSwitchDecision.Evaluate(rules, _backendPlatformInfo.ApplicationVersion, _backendPlatformInfo.OsType);
        }

        /// <summary>
        /// Fetches the rules unless the cache is younger than an hour (or <paramref name="forceRefresh"/>),
        /// checks they parse, caches them and logs the decision.
        /// </summary>
        public async Task FetchEvaluateAndCacheAsync(bool forceRefresh)
        {
            var url = _coreConfiguration.KillSwitchRulesUrl;
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            if (!forceRefresh && File.Exists(CachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) < CacheLifetime)
            {
                return;
            }

            var json = await Http.GetStringAsync(url);
            // Evaluating before caching makes sure a malformed rule set never replaces a good cache.
            var rules = JsonSerializer.Deserialize<List<KillSwitchRule>>(json, JsonOptions) ?? new();
            var decision = KillSwitchDecision.Evaluate(rules, _backendPlatformInfo.ApplicationVersion, _backendPlatformInfo.OsType);
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            await File.WriteAllTextAsync(CachePath, json);
            Logger.Info(LogMessage.Create($"Kill-switch rules fetched from {url}; blocked: {decision.IsBlocked}"));
        }
    }
}
