/*
 * A modal update offer set up in two steps: Setup stores the version, texts and the two actions,
 * then Show makes it visible. Either button hides the dialog and then awaits its action, if it has
 * one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.Controls.Dialogs;

/// <summary>Offers an update: its version, title and message, an update button running the given action, and Later (Cancel when the user asked) running the other.</summary>
public class UpdateDialog : ComponentBase
{
    private bool _isVisible;
    private Version? _version;
    private string _title = "";
    private string _message = "";
    private string _buttonLabel = "";
    private bool _isUserInitiated;
    private bool _isPaidUpdate;
    private Func<Task>? _onUpdateButtonClickedAsync;
    private Func<Task>? _onLaterButtonClickedAsync;

    /// <summary>
    /// Setup does not re-render. Call it before Show, or the dialog renders with empty texts and no
    /// version number.
    /// </summary>
    public void Setup(Version latestVersion, string title, string msg, string buttonLabel, bool isUserInitiated, bool isPaidUpdate,
        Func<Task> onUpdateButtonClickedAsync, Func<Task>? onLaterButtonClickedAsync = null)
    {
        _version = latestVersion;
        _title = title;
        _message = msg;
        _buttonLabel = buttonLabel;
        _isUserInitiated = isUserInitiated;
        _isPaidUpdate = isPaidUpdate;
        _onUpdateButtonClickedAsync = onUpdateButtonClickedAsync;
        // With no Later action, the Later or Cancel button only hides the dialog.
        _onLaterButtonClickedAsync = onLaterButtonClickedAsync;
    }

    public void Show()
    {
        _isVisible = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task CloseAsync(Func<Task>? action)
    {
        // Hidden before the action runs. The click callback re-renders once the action first
        // yields and again when it finishes, so the dialog is already gone while a long action
        // runs.
        _isVisible = false;
        if (action != null)
            await action();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal update-dialog");
        builder.OpenElement(4, "h2");
        builder.AddContent(5, _title);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        // For example, version 5.2.1 offered as a paid update reads Version 5.2.1 (paid upgrade).
        builder.AddContent(7, $"Version {_version}" + (_isPaidUpdate ? " (paid upgrade)" : ""));
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, _message);
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "modal-buttons");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => CloseAsync(_onLaterButtonClickedAsync)));
        // The label is Cancel when the user asked for the check and Later when the offer came
        // unprompted.
        builder.AddContent(14, _isUserInitiated ? "Cancel" : "Later");
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => CloseAsync(_onUpdateButtonClickedAsync)));
        builder.AddContent(17, _buttonLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
