using System.Text.Json;
using TheBrain.Client.Data;
using TheBrain.Core;

namespace TheBrain.Client;

/// <summary>Settings of this device (not of the user).</summary>
public interface IDeviceSettings
{
    /// <summary>How many brain views are kept loaded across all windows.</summary>
    int TabPoolSize { get; }

    /// <summary>Whether the brains list may be used without a signed-in account.</summary>
    bool AllowOfflineAccess { get; }
}

/// <summary>Device settings read from the meta settings database ("device.tabpoolsize", "device.allowofflineaccess").</summary>
public class DeviceSettings : IDeviceSettings
{
    public const int DefaultTabPoolSize = 10;

    private readonly CoreConfiguration _configuration;

    public DeviceSettings(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    public int TabPoolSize => Read("device.tabpoolsize", DefaultTabPoolSize);

    /// <summary>Offline use is allowed unless the setting turns it off: local brains need no account.</summary>
    public bool AllowOfflineAccess => Read("device.allowofflineaccess", true);

    private T Read<T>(string key, T fallback)
    {
        var json = SqliteClientDataConnectionManager.ReadMetaSettingDirect(_configuration, key);
        if (string.IsNullOrEmpty(json))
            return fallback;
        try
        {
            return JsonSerializer.Deserialize<T>(json) ?? fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
