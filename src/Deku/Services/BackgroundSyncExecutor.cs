namespace Deku.Services;

/// <summary>Runs a sync of the user's brains in the background when a window loses focus.</summary>
public class BackgroundSyncExecutor
{
    public Task PerformSyncInBackgroundAsync() => throw new NotImplementedException("brains");
}
