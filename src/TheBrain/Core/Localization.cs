using System.Text.Json;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;

namespace TheBrain.Core
{
    /// <summary>
    /// The user interface strings of the chosen language, read from <c>Localization/en.json</c>
    /// (a flat object of key to string, the table the client localizer reads too) beside the program.
    /// </summary>
    public static class Localization
    {
        private static readonly ILogger Logger = LogManager.GetLogger("TheBrain.Core.Localization");
        private static IReadOnlyDictionary<string, string>? _strings;

        /// <summary>The loaded strings; English is loaded on first use when nothing was initialized.</summary>
        public static IReadOnlyDictionary<string, string> Strings => _strings ??= Load(LanguageSelection.English);

        public static Task InitializeAsync(BackendPlatformInfo backendPlatformInfo, LanguageSelection language) =>
            Task.Run(() => _strings = Load(language));

        private static IReadOnlyDictionary<string, string> Load(LanguageSelection language)
        {
            var code = language switch
            {
                LanguageSelection.English => "en",
                _ => throw new ArgumentOutOfRangeException(nameof(language), language, null),
            };
            var path = Path.Combine(AppContext.BaseDirectory, "Localization", code + ".json");
            try
            {
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                        ?? new Dictionary<string, string>();
                }
                Logger.Warn(LogMessage.Create($"No strings file at {path}; keys are shown as they are."));
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Could not read strings from {path}: {ex.Message}"));
            }
            return new Dictionary<string, string>();
        }
    }
}
