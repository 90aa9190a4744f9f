namespace TheBrain.Client;

/// <summary>Device facts and controls the client asks the platform for.</summary>
public interface INativeClientUtilities
{
    bool IsNarrowDevice { get; }

    void SetIdleTimerDisabled(bool disableIdleTimer);
}
