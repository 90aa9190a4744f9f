using TheBrain.Core.Model;

namespace TheBrain.Client;

public enum BrainStatus
{
    /// <summary>Kept on this device only.</summary>
    Local,
    /// <summary>Kept on the server and not (fully) on this device.</summary>
    Remote,
    /// <summary>Kept on this device and synchronised with the server.</summary>
    Cloud
}

/// <summary>A brain as the client lists and opens it.</summary>
public class ExtendedBrainInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public BrainStatus BrainStatus { get; set; }
    public AccessContext AccessContext { get; set; } = new();

    /// <summary>The brain's folder (&lt;BrainDataDirectory&gt;/&lt;userId&gt;/&lt;brainId&gt;), holding brain.json and the attachment files.</summary>
    public string FolderPath { get; set; } = "";
}
