using TheBrain.Cloud.Core;
using VulcanShared.Services.ExternalAuth;

namespace Deku.Services;

/// <summary>
/// Sign-in in the system browser: the browser is opened on the sign-in page and the result comes back as a
/// callback URL (through the app's deep link), which completes the sign-in that waits for it.
/// </summary>
public abstract class ExternalAuthProviderBase : IExternalAuthProvider
{
    private static TaskCompletionSource<string>? _pendingCallback;

    protected CloudConfiguration CloudConfiguration { get; }
    protected IHttpClientFactory HttpClientFactory { get; }

    protected ExternalAuthProviderBase(CloudConfiguration cloudConfiguration, IHttpClientFactory httpClientFactory)
    {
        CloudConfiguration = cloudConfiguration;
        HttpClientFactory = httpClientFactory;
    }

    protected abstract Task OpenBrowserAsync(string url);

    /// <summary>Opens the sign-in page and waits for its callback URL; a newer sign-in cancels the one that waits.</summary>
    public async Task<string> SignInAsync(string signInUrl, CancellationToken cancellationToken)
    {
        var callback = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _pendingCallback, callback)?.TrySetCanceled();
        await OpenBrowserAsync(signInUrl);
        return await callback.Task.WaitAsync(cancellationToken);
    }

    /// <summary>Hands the sign-in callback URL to the sign-in that waits for it.</summary>
    public static void HandleAuthCallback(string url)
    {
        Interlocked.Exchange(ref _pendingCallback, null)?.TrySetResult(url);
    }
}

/// <summary>Exchanges the code of a sign-in callback for the account's tokens.</summary>
public class DekuExternalAuthExchangeService : IExternalAuthExchangeService
{
}
