/*
 * Calls a named Electron host hook with up to five arguments and waits at most a timeout for its
 * result. A timeout, a thrown error or too many arguments all end in a logged message and a null
 * result, so callers only need to check for null.
 */
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

public static class HostHookHelper
{
    public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds( 1 );

    public static async Task<T?> CallAsync<T>( string hookName, ILogger? logger, params object[] args ) where T:class
    {
        return await CallAsync<T>( hookName, DefaultTimeout, logger, args );
    }


    public static async Task<T?> CallAsync<T>( string hookName, TimeSpan timeout, ILogger? logger, params object[] args ) where T:class
    {
        try
        {
            // Each argument count maps to its own CallAsync overload; for example six arguments
            // reach the throw arm, which the catch below turns into an error log and null.
            var task = args.Length switch
            {
                0 => Electron.HostHook.CallAsync<T>( hookName ),
                1 => Electron.HostHook.CallAsync<T>( hookName, args[ 0 ] ),
                2 => Electron.HostHook.CallAsync<T>( hookName, args[ 0 ], args[ 1 ] ),
                3 => Electron.HostHook.CallAsync<T>( hookName, args[ 0 ], args[ 1 ], args[ 2 ] ),
                4 => Electron.HostHook.CallAsync<T>( hookName, args[ 0 ], args[ 1 ], args[ 2 ], args[ 3 ] ),
                5 => Electron.HostHook.CallAsync<T>( hookName, args[ 0 ], args[ 1 ], args[ 2 ], args[ 3 ], args[ 4 ] ),
                _ => throw new ArgumentException( $"HostHookHelper.CallAsync supports up to 5 arguments, but {args.Length} were provided" )
            };
            
            // The delay races the hook; if the delay wins, the hook is not cancelled and its later
            // result goes unused.
            var completed = await Task.WhenAny( task, Task.Delay( timeout ) );
            if ( completed == task )
            {
                return await task;
            }
            
            logger?.Warn( LogMessage.Create( $"HostHook '{hookName}' timed out after {timeout.TotalMilliseconds}ms" ) );
            return null;
        }
        catch ( Exception ex )
        {
            logger?.Error( LogMessage.Create( $"HostHook '{hookName}' failed: {ex.Message}" ) );
            return null;
        }
    }
}
