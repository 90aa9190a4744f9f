namespace Dekutron.Services;

/// <summary>
/// Provider of the resources bundled with the app (the BundledResourceProviderType slot of
/// PlatformServices). Nothing asks it for a resource yet: the web root serves them.
/// </summary>
public class ElectronBundledResourceProvider
{
}
