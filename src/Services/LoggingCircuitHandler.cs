/*
 * Writes an info log line for each Blazor circuit event: opened, connection up, connection down
 * and closed. Each line carries the circuit id, the current URI and the window id from
 * ElectronCircuitContext, and only the opened event also records whether that context is
 * initialized. Every override returns a completed task and changes nothing, so the handler only
 * observes the circuit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;

using TheBrain.Sys.Logging;

namespace Dekutron.Services;

public class LoggingCircuitHandler : CircuitHandler
{
    private static readonly ILogger logger = LogManager.GetLogger( "Dekutron.LoggingCircuitHandler" );

    private readonly NavigationManager navigationManager;
    private readonly ElectronCircuitContext circuitContext;

    public LoggingCircuitHandler( NavigationManager navigationManager, ElectronCircuitContext circuitContext )
    {
        this.navigationManager = navigationManager;
        this.circuitContext = circuitContext;
    }

    public override Task OnCircuitOpenedAsync( Circuit circuit, CancellationToken cancellationToken )
    {
        // Whether the context is initialized is logged only here, when the circuit first opens.
        logger.Info( LogMessage.Create( $"Circuit opened id={circuit.Id} uri={SafeUri()} ctxInitialized={circuitContext.IsInitialized} ctxWindowId={circuitContext.WindowId}" ) );
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync( Circuit circuit, CancellationToken cancellationToken )
    {
        logger.Info( LogMessage.Create( $"Circuit connection up id={circuit.Id} uri={SafeUri()} ctxWindowId={circuitContext.WindowId}" ) );
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync( Circuit circuit, CancellationToken cancellationToken )
    {
        logger.Info( LogMessage.Create( $"Circuit connection down id={circuit.Id} uri={SafeUri()} ctxWindowId={circuitContext.WindowId}" ) );
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync( Circuit circuit, CancellationToken cancellationToken )
    {
        logger.Info( LogMessage.Create( $"Circuit closed id={circuit.Id} uri={SafeUri()} ctxWindowId={circuitContext.WindowId}" ) );
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reading NavigationManager.Uri throws before the navigation manager is initialized; catching
    /// every exception and returning a placeholder keeps the logging from ever failing a circuit
    /// event.
    /// </summary>
    private string SafeUri()
    {
        try
        {
            return navigationManager.Uri;
        }
        catch
        {
            return "<unavailable>";
        }
    }
}
