namespace VulcanShared.Services.ExternalAuth;

/// <summary>Signs in through an external identity provider in the system browser.</summary>
public interface IExternalAuthProvider
{
}

/// <summary>Exchanges the external provider's result for an account session.</summary>
public interface IExternalAuthExchangeService
{
}
