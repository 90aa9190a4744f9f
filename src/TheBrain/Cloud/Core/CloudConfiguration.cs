namespace TheBrain.Cloud.Core
{
    /// <summary>Settings of the cloud account service; no member is read yet.</summary>
    public class CloudConfiguration
    {
    }
}
