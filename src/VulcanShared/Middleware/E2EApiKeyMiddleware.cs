using System.Text.Json;
using VulcanShared.Services;

namespace VulcanShared.Middleware;

/// <summary>
/// The end-to-end test entry: <c>POST /e2e/{command}?windowId=N</c> with a JSON body that carries a
/// <c>correlationId</c> publishes <c>e2e:{command}</c> to the content views and answers once one of them signals
/// completion or an error (E2ETestService). Only requests carrying the key configured as <c>E2E:ApiKey</c>
/// in the <c>X-E2E-Api-Key</c> header get in; without a configured key the endpoint does not exist.
/// Every other request passes through.
/// </summary>
public class E2EApiKeyMiddleware
{
    private const string PathPrefix = "/e2e";
    private const string KeyHeader = "X-E2E-Api-Key";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly RequestDelegate _next;

    public E2EApiKeyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!context.Request.Path.StartsWithSegments(PathPrefix, out var rest))
        {
            await _next(context);
            return;
        }

        var configuredKey = context.RequestServices.GetRequiredService<IConfiguration>()["E2E:ApiKey"];
        if (string.IsNullOrEmpty(configuredKey))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (!context.Request.Headers.TryGetValue(KeyHeader, out var key) || key.ToString() != configuredKey)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var command = rest.Value?.Trim('/');
        if (!HttpMethods.IsPost(context.Request.Method) || string.IsNullOrEmpty(command))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var payload = await new StreamReader(context.Request.Body).ReadToEndAsync();
        string? correlationId;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            correlationId = doc.RootElement.TryGetProperty("correlationId", out var cid) ? cid.GetString() : null;
        }
        catch (JsonException)
        {
            correlationId = null;
        }

        if (string.IsNullOrEmpty(correlationId))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync("The JSON body needs a correlationId.");
            return;
        }

        int.TryParse(context.Request.Query["windowId"], out var windowId);
        var bus = context.RequestServices.GetRequiredService<ICircuitMessageBus>();
        var reply = await E2ETestService.RunInWindowAsync(bus, command, payload, correlationId, windowId, Timeout, context.RequestAborted);
        if (reply == null)
        {
            context.Response.StatusCode = StatusCodes.Status504GatewayTimeout;
            return;
        }

        context.Response.StatusCode = reply.MessageType == E2ETestService.CompletedMessageType
            ? StatusCodes.Status200OK
            : StatusCodes.Status500InternalServerError;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.Payload!);
    }
}
