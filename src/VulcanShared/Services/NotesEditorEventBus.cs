namespace VulcanShared.Services;

/// <summary>Command states a notes editor reports (undo, redo, copy, formatting ...).</summary>
public class NotesEditorEventBus
{
    public event Action<string, bool>? CommandStateChanged;

    private readonly Dictionary<string, bool> _commandStates = new();

    public IReadOnlyDictionary<string, bool> CommandStates => _commandStates;

    /// <summary>True while the editor holds any text.</summary>
    public bool HasText { get; set; }
}

/// <summary>Joins a rich-text editor to the app; the most recently created one is the current editor.</summary>
public class RichTextEditorVulcanIntegration
{
    private static RichTextEditorVulcanIntegration? _latest;

    public RichTextEditorVulcanIntegration(NotesEditorEventBus eventBus)
    {
        EventBus = eventBus;
        _latest = this;
    }

    public NotesEditorEventBus EventBus { get; }

    public static RichTextEditorVulcanIntegration? GetLatest() => _latest;
}

/// <summary>The editor behind browser-native text fields.</summary>
public static class VulcanNativeBackdropEditor
{
    /// <summary>Command states the page last reported for its focused text field.</summary>
    public static IReadOnlyDictionary<string, bool>? LastReportedCommandState { get; set; }
}
