/*
 * Middleware that lets a request continue down the pipeline if any one of three tests passes: its
 * path is under /api, its User-Agent mentions Electron, or it is a WebSocket upgrade whose Origin
 * names this host. Every other request ends here with a 403 and a plain-text hint.
 */
namespace Dekutron.Services;

/// <summary>
/// Rejects non-Electron HTTP requests except for /api, which has its own auth
/// and CORS handling via ApiMiddleware.
/// </summary>
public class ElectronOnlyMiddleware
{
    private readonly RequestDelegate _next;
    private const string ApiPrefix = "/api";

    public ElectronOnlyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // StartsWithSegments matches "/api" and "/api/brains" but not "/apix".
        if (context.Request.Path.StartsWithSegments(ApiPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        var userAgent = context.Request.Headers.UserAgent.ToString();

        // A case-insensitive substring test; a missing header gives an empty string and fails.
        if (userAgent.Contains("Electron", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // WebSocket upgrade requests (Blazor SignalR / Server-Side Rendering) from this server's own pages:
        // the browser names the page's origin, which is this host for the app's windows.
        if ((context.WebSockets.IsWebSocketRequest
            || string.Equals(context.Request.Headers.Upgrade, "websocket", StringComparison.OrdinalIgnoreCase))
            && Uri.TryCreate(context.Request.Headers.Origin, UriKind.Absolute, out var origin)
            && string.Equals(origin.Authority, context.Request.Host.Value, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // Ends the pipeline; _next is not called for rejected requests.
        context.Response.StatusCode = 403;
        await context.Response.WriteAsync("To use the TheBrain API, make requests to /api (e.g. /api/brains). An API key is required via the Authorization header.");
    }
}
