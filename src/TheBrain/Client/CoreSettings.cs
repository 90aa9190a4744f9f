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

    /// <summary>The user's Local API key, created and kept on first use.</summary>
    public string GetOrCreateLocalApiKey(Guid userId)
    {
        lock (_configuration)
        {
            var keys = ReadLocalApiKeys();
            var existing = keys.FirstOrDefault(k => k.Value == userId).Key;
            if (existing != null)
                return existing;

            var key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            keys[key] = userId;
            SqliteClientDataConnectionManager.WriteMetaSettingDirect(_configuration, LocalApiKeysSetting, JsonSerializer.Serialize(keys));
            return key;
        }
    }

    /// <summary>The user a Local API key belongs to, or null for an unknown key.</summary>
    public Guid? FindUserForLocalApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return null;

        return ReadLocalApiKeys().TryGetValue(apiKey.Trim(), out var userId) ? userId : null;
    }

    private Dictionary<string, Guid> ReadLocalApiKeys()
    {
        var json = SqliteClientDataConnectionManager.ReadMetaSettingDirect(_configuration, LocalApiKeysSetting);
        return string.IsNullOrEmpty(json) ? new() : JsonSerializer.Deserialize<Dictionary<string, Guid>>(json) ?? new();
    }
}
