using Microsoft.Extensions.Configuration;

namespace Orion.Shared;

/// <summary>Settings of the Local API, from the "Orion" section of the configuration.</summary>
public class OrionConfiguration
{
    public static OrionConfiguration GetConfiguration(IConfiguration configuration) =>
        configuration.GetSection("Orion").Get<OrionConfiguration>() ?? new OrionConfiguration();
}
