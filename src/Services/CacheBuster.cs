namespace Dekutron.Services
{
    /// <summary>
    /// Cache busting utility for electron-versions.js
    /// Provides version string for cache busting app version files
    /// to ensure fresh data is always loaded on startup
    /// </summary>
    public static class CacheBuster
    {
        /// <summary>
        /// Gets the cache version string for cache busting electron-versions.js
        /// Generated once at startup from the current Unix time in seconds
        /// </summary>
        public static string Version { get; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
    }
}
