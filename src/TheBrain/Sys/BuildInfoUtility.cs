using System.Reflection;

namespace TheBrain.Sys
{
    public static class BuildInfoUtility
    {
        /// <summary>When the assembly file was written (UTC); DateTime.MinValue for an assembly with no file.</summary>
        public static DateTime GetBuildDate(Assembly assembly)
        {
            var location = assembly.Location;
            return string.IsNullOrEmpty(location) || !File.Exists(location)
                ? DateTime.MinValue
                : File.GetLastWriteTimeUtc(location);
        }
    }
}
