using Microsoft.Extensions.Configuration;

namespace VulcanShared.Model;

/// <summary>Settings of the client UI, bound from the "VulcanConfiguration" section of the configuration.</summary>
public class VulcanConfiguration
{
    public const string SectionName = "VulcanConfiguration";

    /// <summary>Base address that resource URLs are built on (the local server's URL once it listens).</summary>
    public string ResourcePrefix { get; set; } = "";

    /// <summary>Folder whose ".data/md-images" sub-folder holds images pasted into notes.</summary>
    public string PastedNotesImagesDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain", "PastedNotesImages");

    public static VulcanConfiguration GetConfiguration(IConfiguration configuration) =>
        configuration.GetSection(SectionName).Get<VulcanConfiguration>() ?? new VulcanConfiguration();
}
