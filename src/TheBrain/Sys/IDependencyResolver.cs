namespace TheBrain.Sys
{
    /// <summary>Resolves a registered service for code that cannot take it by injection.</summary>
    public interface IDependencyResolver
    {
        T Resolve<T>();
    }
}
