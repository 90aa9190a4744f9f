using Microsoft.AspNetCore.Components;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

/// <summary>
/// Static registry for lightweight Razor component types.
/// Maps component names (strings) to their component types.
/// Components must be registered before use.
/// </summary>
public static class LightweightComponentRegistry
{
    private static readonly ILogger logger = LogManager.GetLogger( "Dekutron.Services.LightweightComponentRegistry" );
    /// <summary>
    /// Names are case-insensitive, so "Card" and "card" are the same entry.
    /// </summary>
    private static readonly Dictionary<string, Type> _components = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Looks up a component type by name.
    /// Returns null if the name is not registered.
    /// </summary>
    public static Type? GetComponentType( string? name )
    {
        if ( string.IsNullOrEmpty( name ) )
        {
            return null;
        }

        // A missing name is logged as a warning; an empty or null name returns null silently.
        if ( _components.TryGetValue( name, out var type ) )
        {
            return type;
        }

        logger.Warn( LogMessage.Create( $"Lightweight component '{name}' not found in registry" ) );
        return null;
    }

    /// <summary>
    /// Registers a component type with the specified name.
    /// </summary>
    public static void Register( string name, Type componentType )
    {
        if ( string.IsNullOrEmpty( name ) )
        {
            throw new ArgumentException( "Component name cannot be null or empty", nameof( name ) );
        }

        if ( componentType == null )
        {
            throw new ArgumentNullException( nameof( componentType ) );
        }

        // Re-registering a name replaces the earlier type without warning.
        _components[ name ] = componentType;
        logger.Debug( LogMessage.Create( $"Registered lightweight component: {name} -> {componentType.FullName}" ) );
    }

    /// <summary>
    /// Registers a component type using its simple name.
    /// </summary>
    public static void Register<T>() where T : IComponent
    {
        // Uses the simple type name, so two components with the same class name in different
        // namespaces overwrite each other.
        Register( typeof( T ).Name, typeof( T ) );
    }

    /// <summary>
    /// Registers a component type with a custom name.
    /// </summary>
    public static void Register<T>( string name ) where T : IComponent
    {
        Register( name, typeof( T ) );
    }

    /// <summary>
    /// Checks if a component name is registered.
    /// </summary>
    public static bool IsRegistered( string? name )
    {
        return !string.IsNullOrEmpty( name ) && _components.ContainsKey( name );
    }

    /// <summary>
    /// Gets all registered component names.
    /// </summary>
    public static IReadOnlyCollection<string> GetRegisteredNames()
    {
        // Returns a snapshot copy, so later registrations do not change the returned list.
        return _components.Keys.ToList().AsReadOnly();
    }
}
