namespace Deku.Services;

/// <summary>Checks for a newer version, downloads it and applies it.</summary>
public interface IUpdateHelper
{
    event EventHandler? OnUpdateFailed;
    event EventHandler? OnApplyUpdateRejected;
    /// <summary>Raised as the update the user asked for is applied, so the container shows the pending-update page.</summary>
    event Action? OnUpdateTriggered;
    /// <summary>Looks for a newer version, downloads it and offers it; isUserInitiated when the user asked (Check for Updates).</summary>
    void BeginInteractiveUpdate(bool isUserInitiated = false);
    void HandleAutomaticUpdateCheck();
}
