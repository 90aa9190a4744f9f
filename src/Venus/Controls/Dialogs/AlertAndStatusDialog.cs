/*
 * Renders a modal alert only while it is visible, and keeps the content of the last Show call in
 * its fields. Show fills those fields, pads the actions to the button count and requests a render
 * through InvokeAsync. A click hides the dialog first and then awaits the button's action, so an
 * action can open a new alert that stays shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Dialogs;

/// <summary>The page's modal alert: a title, a message and a row of buttons. Reached through VenusSession.DisplayAlert.</summary>
public class AlertAndStatusDialog : ComponentBase
{
    private bool _isVisible;
    private string _message = "";
    private string? _title;
    private bool _allowHtml;
    private string[] _buttons = [];
    /// <summary>
    /// Holds one entry per button. An entry is null where no action was given, so that button only
    /// closes the alert.
    /// </summary>
    private Func<Task>?[] _actions = [];

    /// <summary>
    /// Shows the alert, replacing one already shown unless <paramref name="ignoreIfAlreadyShowingAlert"/>.
    /// Each button closes the alert and then runs the action of the same index.
    /// </summary>
    public void Show(string message, string? title = null, string[]? buttons = null, Func<Task>[]? actions = null,
        bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false)
    {
        if (_isVisible && ignoreIfAlreadyShowingAlert)
            return;
        _message = message;
        _title = title;
        _allowHtml = allowHtml;
        // When no buttons are given, a single OK button is shown.
        _buttons = buttons is { Length: > 0 } ? buttons : ["OK"];
        _actions = new Func<Task>?[_buttons.Length];
        // Actions beyond the button count are ignored, and missing ones stay null. For example,
        // two buttons with one action leave the second button only closing the alert.
        for (int i = 0; i < _buttons.Length && actions != null && i < actions.Length; i++)
            _actions[i] = actions[i];
        _isVisible = true;
        // InvokeAsync lets Show be called from outside the renderer's context. The returned task
        // is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task OnButtonClickedAsync(int index)
    {
        _isVisible = false;
        StateHasChanged();
        if (_actions[index] is { } action)
            await action();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal alert-dialog");
        builder.AddAttribute(4, "role", "alertdialog");
        if (!string.IsNullOrEmpty(_title))
        {
            builder.OpenElement(5, "h2");
            builder.AddContent(6, _title);
            builder.CloseElement();
        }
        // With allowHtml set, the message is inserted as raw markup; otherwise it is rendered as
        // escaped text.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-message");
        if (_allowHtml)
            builder.AddMarkupContent(9, _message);
        else
            builder.AddContent(10, _message);
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "modal-buttons");
        for (int i = 0; i < _buttons.Length; i++)
        {
            // The loop variable is copied so each button's callback keeps its own index instead of
            // the final value of i.
            int index = i;
            // All buttons share sequence numbers 13 to 15, because sequence numbers mark places in
            // the code rather than rendered items.
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => OnButtonClickedAsync(index)));
            builder.AddContent(15, _buttons[i]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
