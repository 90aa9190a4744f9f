/*
 * Looks up localized strings by key in the shared table, returning the key itself when the table
 * has no entry for it, and formats strings that take arguments with the current culture.
 */
using System.Globalization;
using TheBrain.Sys;

namespace TheBrain.Core
{
    /// <summary>The process-wide localizer over the strings <see cref="Localization"/> has loaded.</summary>
    public class CoreConfigurationLocalizer : ILocalizerSingleton
    {
        public CoreConfigurationLocalizer(CoreConfiguration coreConfiguration)
        {
        }

        public string this[string key] => Localization.Strings.TryGetValue(key, out var value) ? value : key;

        /// <summary>
        /// The count is the only format argument. For example, a string "{0} thoughts" with a count
        /// of 3 gives "3 thoughts".
        /// </summary>
        public string this[string key, int count] => Format(key, count);

        public string Format(string key, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, this[key], args);
    }
}
