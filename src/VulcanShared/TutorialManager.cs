namespace VulcanShared;

/// <summary>The guided tutorial of the shared pages; stopped when the app goes into maintenance.</summary>
public static class TutorialManager
{
    /// <summary>A running tutorial listens here and ends itself.</summary>
    public static event Action? TutorialStopped;

    public static void StopTutorial() => TutorialStopped?.Invoke();
}
