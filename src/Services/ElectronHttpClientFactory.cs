namespace Dekutron.Services;

/// <summary>
/// Hands out HttpClients that share one handler, which follows the process-wide proxy settings
/// (loopback bypass, set at start-up).
/// </summary>
public class ElectronHttpClientFactory : IHttpClientFactory
{
    private readonly SocketsHttpHandler _handler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };

    public HttpClient CreateClient(string name) => new(_handler, disposeHandler: false);
}
