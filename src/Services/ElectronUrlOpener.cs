/*
 * Hands URLs to Electron's shell so the operating system opens them, serving both IUrlOpener and
 * IBrowserLauncher callers; blank input is ignored.
 */
using ElectronNET.API;
using VulcanShared.Services;
using Deku.Services.Platform;

namespace Dekutron.Services;

public class ElectronUrlOpener : IUrlOpener, IBrowserLauncher
{
    public async Task OpenUrlAsync(string url, bool useSameTarget = false)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        await Electron.Shell.OpenExternalAsync(url);
    }

    public async Task<bool> OpenAsync(Uri uri)
    {
        return await OpenAsync(uri.ToString());
    }

    public async Task<bool> OpenAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Any shell exception becomes false, unlike OpenUrlAsync, which lets exceptions propagate.
        try
        {
            await Electron.Shell.OpenExternalAsync(url);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
