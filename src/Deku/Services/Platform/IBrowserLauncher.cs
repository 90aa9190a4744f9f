namespace Deku.Services.Platform;

/// <summary>Opens a URL in the user's default browser; the result tells whether it was handed over.</summary>
public interface IBrowserLauncher
{
    Task<bool> OpenAsync(Uri uri);
    Task<bool> OpenAsync(string url);
}
