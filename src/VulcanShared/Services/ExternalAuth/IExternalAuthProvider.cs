namespace VulcanShared.Services.ExternalAuth;

/// <summary>Signs in through an external identity provider in the system browser.</summary>
public interface IExternalAuthProvider
{
    /// <summary>Opens the sign-in page in the system browser and returns the callback URL it ends with.</summary>
    Task<string> SignInAsync(string signInUrl, CancellationToken cancellationToken);
}

/// <summary>Exchanges the external provider's result for an account session.</summary>
public interface IExternalAuthExchangeService
{
}
