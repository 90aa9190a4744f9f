/*
 * Guards every request under /api by requiring an Authorization header that holds a Desktop API
 * key known to CoreSettings. Other paths and the Swagger UI, its document and the bare /api root
 * pass through without a check. A missing header or an unknown key ends the request with 401 and a
 * short plain-text message. A valid key only lets the request continue; the user it maps to is not
 * stored on the context.
 */
using TheBrain.Client;

namespace Dekutron.Services;

public class LocalOrionApiKeyMiddleware
{
    private readonly RequestDelegate _next;
    private const string APIKEYNAME = "Authorization";
    private const string ApiPrefix = "/api";
    private const string SwaggerUiPrefix = "/api/swagger-ui";
    private const string SwaggerDocPath = "/api/v1/docs.json";
    private const string SwaggerIndexPath = "/api/index.html";

    public LocalOrionApiKeyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// CoreSettings arrives per request as an InvokeAsync parameter rather than through the
    /// constructor.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, CoreSettings coreSettings)
    {
        // StartsWithSegments matches whole segments, so /api/x is guarded but /apix is not.
        if (!context.Request.Path.StartsWithSegments(ApiPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await _next.Invoke(context);
            return;
        }

        var isSwaggerRequest = context.Request.Path.StartsWithSegments(SwaggerUiPrefix, StringComparison.OrdinalIgnoreCase)
                               || context.Request.Path.Equals(SwaggerDocPath, StringComparison.OrdinalIgnoreCase)
                               || context.Request.Path.Equals(SwaggerIndexPath, StringComparison.OrdinalIgnoreCase)
                               || context.Request.Path.Value == ApiPrefix
                               || context.Request.Path.Value == $"{ApiPrefix}/";

        if (isSwaggerRequest)
        {
            await _next.Invoke(context); // Allow Swagger UI without API key
            return;
        }

        if (!context.Request.Headers.TryGetValue(APIKEYNAME, out var extractedApiKey))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("API Key was not provided. (Using the 'Authorization' header)");
            return;
        }

        // Several header values are joined into one string by ToString.
        var apiKey = extractedApiKey.ToString();

        // Remove "Bearer " prefix if present (case-insensitive compare)
        if (apiKey.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            apiKey = apiKey.Substring("Bearer ".Length);
        }

        // Validate against Desktop API keys
        var userId = coreSettings.FindUserForLocalApiKey(apiKey);

        // An empty key, such as a header holding only "Bearer ", reaches this lookup too.
        if (userId == null)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Invalid API Key");
            return;
        }

        await _next.Invoke(context);
    }
}
