using System.Text.Json;
using TheBrain.Client.Data;
using TheBrain.Core;

namespace TheBrain.Client;

/// <summary>Core settings kept in the meta settings database.</summary>
public class CoreSettings
{
    /// <summary>MetaSettings key of the Local API keys: a JSON object mapping each key to its user id.</summary>
    public const string LocalApiKeysSetting = "core.localapikeys";

    private readonly CoreConfiguration _configuration;

    public CoreSettings(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>The user a Local API key belongs to, or null for an unknown key.</summary>
    public Guid? FindUserForLocalApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return null;

        var json = SqliteClientDataConnectionManager.ReadMetaSettingDirect(_configuration, LocalApiKeysSetting);
        if (string.IsNullOrEmpty(json))
            return null;

        var keys = JsonSerializer.Deserialize<Dictionary<string, Guid>>(json);
        return keys != null && keys.TryGetValue(apiKey.Trim(), out var userId) ? userId : null;
    }
}
