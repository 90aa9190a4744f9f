namespace TheBrain.Client.Sync
{
    /// <summary>Runs brain synchronisation with the account server; registered, not yet called.</summary>
    public class ClientSyncOrchestrator
    {
    }

    /// <summary>Keeps the recent synchronisations for notifications; registered, not yet called.</summary>
    public class SyncNotificationTracker
    {
    }
}
