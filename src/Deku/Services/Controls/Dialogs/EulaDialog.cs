/*
 * Supplies the fixed id of the licence-updated notification and a modal licence dialog that
 * renders nothing until Show is called. Show picks read-only or acceptance mode. A button click
 * hides the dialog and, in acceptance mode, raises the matching event, after which the click's
 * callback re-renders it away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.Controls.Dialogs;

public static class EulaVersions
{
    /// <summary>Id of the "licence agreement updated" notification, so it is shown once and can be replaced.</summary>
    public static readonly Guid UpdatedNotificationId = new("5b0f4c1e-8f0a-4a5e-9d55-2f7a0c9e3b61");
}

/// <summary>
/// The end-user licence agreement. Shown for acceptance it raises OnAccepted or OnRejected; shown with
/// <c>justCheckIfAccepted</c> (already accepted, only for reading) it offers a Close button and raises nothing.
/// </summary>
public class EulaDialog : ComponentBase
{
    private bool _isVisible;
    private bool _viewOnly;

    public event EventHandler? OnAccepted;
    public event EventHandler? OnRejected;

    /// <summary>
    /// The mode is set on every call, so one instance can be shown for acceptance and later just
    /// for reading.
    /// </summary>
    public void Show(bool justCheckIfAccepted)
    {
        _viewOnly = justCheckIfAccepted;
        _isVisible = true;
        // Show is called from outside the component's own events, so the re-render goes through
        // InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Close(EventHandler? answer)
    {
        // Hidden before the handler runs, so a handler that calls Show again leaves the dialog
        // visible.
        _isVisible = false;
        // A null answer, from the Close button or an event with no handlers, only hides the
        // dialog.
        answer?.Invoke(this, EventArgs.Empty);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden, the component renders nothing at all, not even the backdrop.
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal eula-dialog");
        builder.AddMarkupContent(4, "<h2>End-User Licence Agreement</h2>");
        builder.AddMarkupContent(5, "<div class=\"eula-text\" style=\"max-height:50vh;overflow-y:auto\">"
            + "<p>This software is licensed, not sold. You may install and use it on devices you own or control. "
            + "You may not copy, modify, distribute, sell or lease it, or reverse engineer it, except where the law allows.</p>"
            + "<p>The software is provided \"as is\", without warranty of any kind. To the extent the law allows, the "
            + "licensor is not liable for any damages arising from its use.</p>"
            + "<p>Using the software means accepting this agreement. If you do not accept it, do not use the software.</p>"
            + "</div>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-buttons");
        if (_viewOnly)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, () => Close(null)));
            builder.AddContent(10, "Close");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "button");
            // Decline raises OnRejected and Accept raises OnAccepted; a handler runs once per
            // click.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => Close(OnRejected)));
            builder.AddContent(13, "Decline");
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, () => Close(OnAccepted)));
            builder.AddContent(16, "Accept");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
