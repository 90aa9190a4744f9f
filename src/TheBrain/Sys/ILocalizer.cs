namespace TheBrain.Sys
{
    /// <summary>Looks up user interface strings by key; a key with no string comes back unchanged.</summary>
    public interface ILocalizer
    {
        string this[string key] { get; }

        /// <summary>The string for <paramref name="key"/> with the count put in for {0}.</summary>
        string this[string key, int count] { get; }

        string Format(string key, params object[] args);
    }

    /// <summary>The localizer registered once for the whole process.</summary>
    public interface ILocalizerSingleton : ILocalizer
    {
    }
}
