/*
 * Authenticates a request from its Authorization header by looking the key up among the Desktop
 * API keys in CoreSettings. A key that maps to a user yields a principal whose claims carry that
 * user id; a missing or unparsable header yields no result, and an empty or unknown key fails.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;

using TheBrain.Client;

namespace Dekutron.Services;

/// <summary>
/// Authentication handler for Desktop API keys.
/// </summary>
public class LocalOrionApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly CoreSettings _coreSettings;

    public LocalOrionApiKeyAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        Microsoft.Extensions.Logging.ILoggerFactory logger,
        UrlEncoder encoder,
        CoreSettings coreSettings)
        : base(options, logger, encoder)
    {
        _coreSettings = coreSettings;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Check for Authorization header
        if (!Request.Headers.TryGetValue("Authorization", out var authHeader) ||
            !AuthenticationHeaderValue.TryParse(authHeader, out var headerValue))
        {
            // NoResult, unlike Fail, marks the request as simply not authenticated by this scheme.
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // The key is taken as LocalOrionApiKeyMiddleware takes it: after "Bearer ", else the whole value.
        var apiKey = headerValue.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) ? headerValue.Parameter : authHeader.ToString();
        // For example "Bearer abc" gives abc; a value with no Bearer scheme, such as "abc" or
        // "Basic xyz", is used whole.
        if (string.IsNullOrEmpty(apiKey))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid API Key"));
        }

        // Find user for this Desktop API key
        var userId = _coreSettings.FindUserForLocalApiKey(apiKey);
        if (userId == null)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid API Key"));
        }

        // Create claims identity
        var claims = new List<Claim>
        {
            new( ClaimTypes.NameIdentifier, userId.Value.ToString() ),
            new( ClaimTypes.Name, userId.Value.ToString() )
        };

        // Giving an authentication type makes the identity count as authenticated.
        var identity = new ClaimsIdentity(claims.ToArray(), "ApiKey");
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
