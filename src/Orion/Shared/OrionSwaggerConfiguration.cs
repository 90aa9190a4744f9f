using Microsoft.OpenApi.Models;
using Orion.Shared.Controllers;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Orion.Shared;

/// <summary>Swagger set-up of the Local API: the API-key scheme and the XML doc comments.</summary>
public static class OrionSwaggerConfiguration
{
    /// <summary>
    /// Declares the API key, sent as "Authorization: Bearer &lt;key&gt;", so the UI shows an
    /// "Authorize" button and sends the key with every call.
    /// </summary>
    public static void AddOrionSecurity(SwaggerGenOptions options)
    {
        var scheme = new OpenApiSecurityScheme
        {
            Name = "Authorization",
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            Description = "Your Local API key.",
            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "OrionApiKey" }
        };
        options.AddSecurityDefinition("OrionApiKey", scheme);
        options.AddSecurityRequirement(new OpenApiSecurityRequirement { [scheme] = Array.Empty<string>() });
    }

    /// <summary>Includes the XML documentation file of the controllers' assembly when it was built.</summary>
    public static void AddOrionXmlComments(SwaggerGenOptions options)
    {
        var assemblyName = typeof(OrionControllerBase).Assembly.GetName().Name;
        var path = Path.Combine(AppContext.BaseDirectory, $"{assemblyName}.xml");
        if (File.Exists(path))
        {
            options.IncludeXmlComments(path);
        }
    }
}
