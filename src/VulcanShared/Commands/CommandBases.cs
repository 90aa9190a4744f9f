using TheBrain.Sys;
using Venus;

namespace VulcanShared.Commands;

/// <summary>
/// A command whose state and action are asynchronous. The synchronous members of <see cref="CommandBase"/> answer
/// from the asynchronous ones when those finish at once, and otherwise give the default.
/// </summary>
public abstract class VulcanCommandBaseFullyAsync : CommandBase
{
    protected VulcanCommandBaseFullyAsync(VulcanInteractionManager interactionManager)
    {
        InteractionManager = interactionManager;
    }

    protected VulcanInteractionManager InteractionManager { get; }

    public virtual Task<bool> CanExecuteAsync() => Task.FromResult(true);

    public virtual Task<bool> IsVisibleAsync() => Task.FromResult(true);

    public virtual Task<bool> IsCheckedAsync() => Task.FromResult(false);

    public virtual Task<string?> TitleAsync() => Task.FromResult<string?>(null);

    protected abstract Task ExecuteAsync();

    /// <summary>Runs the command when it can execute; returns whether it ran.</summary>
    public async Task<bool> VerifyAndExecuteAsync()
    {
        if (!await CanExecuteAsync())
            return false;
        await ExecuteAsync();
        return true;
    }

    public override bool CanExecute() => ResultNow(CanExecuteAsync(), false);

    public override bool IsVisible() => ResultNow(IsVisibleAsync(), true);

    public override bool IsChecked() => ResultNow(IsCheckedAsync(), false);

    public override string? Title() => ResultNow(TitleAsync(), null);

    protected override void Execute() => ExecuteAsync().EnableExceptionLogging(GetType().Name);

    private static T ResultNow<T>(Task<T> task, T fallback)
        => task.IsCompletedSuccessfully ? task.Result : fallback;
}
