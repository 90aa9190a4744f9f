/*
 * Names the selectable interface language; only English is defined.
 */
namespace TheBrain.Core.Model
{
    public enum LanguageSelection
    {
        English,
    }
}
