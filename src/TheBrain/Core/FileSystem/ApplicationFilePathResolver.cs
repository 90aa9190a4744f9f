namespace TheBrain.Core.FileSystem
{
    /// <summary>Resolves the file locations of a brain.</summary>
    public interface IBrainFilePathResolverFactory
    {
    }

    /// <summary>Folders of the application's own files: stock icons beside the program, custom icons and theme wallpapers in the app data folder.</summary>
    public class ApplicationFilePathResolver
    {
        private readonly CoreConfiguration _coreConfiguration;

        public ApplicationFilePathResolver(CoreConfiguration coreConfiguration)
        {
            _coreConfiguration = coreConfiguration;
        }

        public string ResolveStockIconsDir() => Path.Combine(AppContext.BaseDirectory, "stock-icons");

        public string ResolveCustomIconsDir() => Path.Combine(_coreConfiguration.ApplicationDataDirectory, "CustomIcons");

        /// <summary>The PNG of the theme wallpaper stored under its hash, or null when there is none.</summary>
        public byte[]? TryReadThemeWallpaper(string themeHash)
        {
            if (string.IsNullOrEmpty(themeHash) || themeHash.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || themeHash.StartsWith('.'))
            {
                return null;
            }
            var path = Path.Combine(_coreConfiguration.ApplicationDataDirectory, "ThemeWallpapers", themeHash + ".png");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
