/*
 * Names the environment the app runs against; only Production is defined.
 */
namespace TheBrain.Core.Model
{
    public enum EnvironmentType
    {
        Production,
    }
}
