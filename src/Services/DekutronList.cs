using VulcanShared.Services;

namespace Dekutron.Services;

/// <summary>A dynamic submenu of the native menu, filled with prebuilt entries.</summary>
public class DekutronList
{
    public List<DynamicMenuItem> PrebuiltChildren { get; set; } = new();
}
