using System.Globalization;
using System.Text.Json;
using TheBrain.Core;
using VulcanShared.Model;

namespace VulcanShared;

/// <summary>The application's localizer helper, handed to the localizers the shared code creates.</summary>
public interface ILocalizerHelper
{
}

/// <summary>
/// UI strings of the client: the table of the user's UI language with English as the fallback. The tables are
/// flat JSON objects (<c>{"Key": "Text"}</c>) in <c>Localization/&lt;language&gt;.json</c> under the app folder.
/// </summary>
public class ClientInfoLocalizer
{
    private const string FallbackLanguage = "en";

    public ClientInfoLocalizer(VulcanClientInfo clientInfo, IReadOnlyDictionary<string, string>? overrides,
        ILocalizerHelper localizerHelper, BackendPlatformInfo backendPlatformInfo, CoreConfiguration coreConfiguration)
    {
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        FallbackLocalizationDict = Load(FallbackLanguage);
        var dict = language == FallbackLanguage ? new Dictionary<string, string>(FallbackLocalizationDict) : Load(language);
        if (overrides != null)
        {
            foreach (var (key, text) in overrides)
                dict[key] = text;
        }
        LocalizationDict = dict;
    }

    public IReadOnlyDictionary<string, string> LocalizationDict { get; }

    public IReadOnlyDictionary<string, string> FallbackLocalizationDict { get; }

    /// <summary>The text for <paramref name="key"/>, else its English text, else the key itself.</summary>
    public string this[string key]
        => LocalizationDict.TryGetValue(key, out var text) || FallbackLocalizationDict.TryGetValue(key, out text) ? text : key;

    private static Dictionary<string, string> Load(string language)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", language + ".json");
        if (!File.Exists(path))
            return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
    }
}
