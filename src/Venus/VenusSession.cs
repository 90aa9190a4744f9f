using Venus.Controls.Dialogs;

namespace Venus;

/// <summary>UI state of one circuit: the page's dark mode and its alert dialog. Scoped.</summary>
public class VenusSession
{
    /// <summary>Whether the page shows dark; null until the probe has read it.</summary>
    public bool? IsDark { get; private set; }

    public event Func<object, EventArgs, Task>? IsDarkChanged;

    /// <summary>The alert dialog rendered by the current page; set through the page's reference capture.</summary>
    public AlertAndStatusDialog? AlertAndStatusDialog { get; set; }

    /// <summary>Records the page's dark mode and tells the subscribers when it changed.</summary>
    public async Task SetIsDarkAsync(bool isDark)
    {
        if (IsDark == isDark)
            return;
        IsDark = isDark;
        if (IsDarkChanged == null)
            return;
        foreach (Func<object, EventArgs, Task> handler in IsDarkChanged.GetInvocationList())
        {
            await handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Shows an alert with the given buttons; each button runs its action (by index) after closing the alert.
    /// No buttons gives a single OK button.
    /// </summary>
    public void DisplayAlert(string message, string? title = null, string[]? buttons = null, Func<Task>[]? actions = null,
        bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false)
    {
        if (AlertAndStatusDialog == null)
            throw new InvalidOperationException("No alert dialog is rendered in this circuit.");
        AlertAndStatusDialog.Show(message, title, buttons, actions, allowHtml, ignoreIfAlreadyShowingAlert);
    }
}
