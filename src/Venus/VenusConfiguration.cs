using TheBrain.Core;

namespace Venus;

/// <summary>Folders of the UI layer.</summary>
public class VenusConfiguration
{
    public VenusConfiguration(CoreConfiguration coreConfiguration)
    {
        FaviconCachePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "FaviconCache");
    }

    /// <summary>Folder of the cached web-link favicons the file endpoint serves.</summary>
    public string FaviconCachePath { get; }
}
