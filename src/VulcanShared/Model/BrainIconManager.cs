namespace VulcanShared.Model;

/// <summary>Addresses of brain icons.</summary>
public class BrainIconManager
{
    /// <summary>The address the brain's thumbnail is served at (FileDownloadController's brain-thumb route).</summary>
    public string GetBrainThumbnailPath(Guid brainId, Guid userId) => $"/brain-thumb/{brainId}/{userId}";
}
