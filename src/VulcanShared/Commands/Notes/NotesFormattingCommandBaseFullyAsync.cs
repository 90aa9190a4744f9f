namespace VulcanShared.Commands.Notes;

/// <summary>Base of the notes editor's formatting commands.</summary>
public abstract class NotesFormattingCommandBaseFullyAsync : VulcanCommandBaseFullyAsync
{
    /// <summary>
    /// For each checkable formatting command, the editor command whose reported state says whether it is on
    /// (the editor's CommandStateChanged ids).
    /// </summary>
    public static IDictionary<string, string> EditorCheckedStateKeyByCommandId { get; } = new[]
    {
        "Normal", "Heading1", "Heading2", "Heading3", "Heading4", "Heading5", "Heading6",
        "ListBullet", "ListOrdered", "ListCheck", "CodeBlock", "JustifyLeft", "JustifyCenter", "JustifyRight"
    }.ToDictionary(name => $"Notes.ParagraphFormatting.{name}", name => $"VenusEditor.{name}");

    protected NotesFormattingCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
}
