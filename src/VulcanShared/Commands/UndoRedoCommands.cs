namespace VulcanShared.Commands;

/// <summary>Undoes the last change of the brain; <see cref="StackName"/> names it.</summary>
public class UndoCommand : UndoRedoCommandBase
{
    public UndoCommand(VulcanInteractionManager interactionManager) : base(interactionManager, isUndo: true)
    {
    }
}

/// <summary>Redoes the last undone change of the brain; <see cref="UndoRedoCommandBase.StackName"/> names it.</summary>
public class RedoCommand : UndoRedoCommandBase
{
    public RedoCommand(VulcanInteractionManager interactionManager) : base(interactionManager, isUndo: false)
    {
    }
}

public abstract class UndoRedoCommandBase : VulcanCommandBaseFullyAsync
{
    private readonly bool _isUndo;

    protected UndoRedoCommandBase(VulcanInteractionManager interactionManager, bool isUndo) : base(interactionManager)
    {
        _isUndo = isUndo;
    }

    // The brain's undo/redo stack is read only when the brain answers without waiting: the callers ask
    // synchronously while they build menu labels.

    /// <summary>The action name of the entry this command would undo or redo.</summary>
    public string? StackName
    {
        get
        {
            var task = InteractionManager.BrainContext?.GetUndoRedoStackAsync();
            if (task is not { IsCompletedSuccessfully: true })
                return null;
            var stack = task.Result;
            return _isUndo ? stack?.UndoItems?.LastOrDefault()?.ActionName : stack?.RedoItems?.LastOrDefault()?.ActionName;
        }
    }

    public override Task<bool> CanExecuteAsync()
    {
        var task = InteractionManager.BrainContext?.GetUndoRedoStackAsync();
        if (task is not { IsCompletedSuccessfully: true })
            return Task.FromResult(false);
        var stack = task.Result;
        return Task.FromResult((_isUndo ? stack?.UndoItems?.Count ?? 0 : stack?.RedoItems?.Count ?? 0) > 0);
    }

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager.BrainContext is { } brain)
            await (_isUndo ? brain.UndoAsync() : brain.RedoAsync());
    }
}
