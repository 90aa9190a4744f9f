namespace Deku.Services;

/// <summary>The container that wraps every content page of a window.</summary>
public interface IDekuContainer
{
    IDekuMainToolbar DekuMainToolbar { get; }
    void ShowEulaDialog(bool viewOnly = false);
    /// <summary>Offers an update; Update runs the first action, Later (Cancel when the user asked) the second.</summary>
    void ShowUpdateDialog(Version latestVersion, string title, string updateMessage, string updateButtonLabel, bool isUserInitiated, bool isPaidUpdate,
        Func<Task> onUpdateButtonClickedAsync, Func<Task>? onLaterButtonClickedAsync = null);

    /// <summary>Opens what waits in the native handlers: a file opened with the app, a reminder clicked, files sent to the BrainBox.</summary>
    void HandlePendingLaunchAndActivationRequests();
}

/// <summary>Back and forward of a container's page history.</summary>
public interface IDekuMainToolbar
{
    void GoBack();
    void GoForward();
}
