namespace Deku.Services.Deployment;

/// <summary>Platform part of applying an update: where the installer is kept and how it is run.</summary>
public interface IPlatformUpdateLogic
{
    string GetLocalUpdateFilePath(Version version);
    Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false);
}
