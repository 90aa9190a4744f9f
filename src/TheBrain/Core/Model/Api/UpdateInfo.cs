namespace TheBrain.Core.Model.Api
{
    /// <summary>The update server's answer about the latest version of a channel.</summary>
    public class UpdateInfo
    {
        /// <summary>The feed the platform updater downloads the installer from.</summary>
        public string? FeedUrl { get; set; }
    }
}
