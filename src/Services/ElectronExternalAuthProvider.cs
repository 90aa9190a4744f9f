using System.Net.Http;
using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Cloud.Core;

namespace Dekutron.Services;

/// <summary>
/// Electron desktop implementation of external authentication provider
/// Uses Electron Shell API to open OAuth URLs in the user's default browser
/// </summary>
public class ElectronExternalAuthProvider : ExternalAuthProviderBase
{
    public ElectronExternalAuthProvider(
        CloudConfiguration cloudConfiguration,
        IHttpClientFactory httpClientFactory)
        : base(cloudConfiguration, httpClientFactory)
    {
    }

    protected override Task OpenBrowserAsync(string url)
    {
        // The browser flow runs outside the app; the base class handles what happens after
        // sign-in.
        return Electron.Shell.OpenExternalAsync(url);
    }
}
