namespace Venus;

/// <summary>
/// A user command: its state for menus and buttons, and its action. A command may hold subscriptions,
/// so it is disposed when the menu that made it goes away.
/// </summary>
public abstract class CommandBase : IDisposable
{
    public virtual bool CanExecute() => true;

    public virtual bool IsChecked() => false;

    public virtual bool IsVisible() => true;

    /// <summary>The label to show, or null for the menu's own label.</summary>
    public virtual string? Title() => null;

    /// <summary>Runs the command when it can execute; returns whether it ran.</summary>
    public virtual bool VerifyAndExecute()
    {
        if (!CanExecute())
            return false;
        Execute();
        return true;
    }

    protected abstract void Execute();

    /// <summary>Releases what the command subscribed to; the base holds nothing.</summary>
    public virtual void Dispose()
    {
    }
}
