/*
 * Renders a one-line text prompt while it is visible, keeping the typed text in a field that each
 * input event updates. Show clears the text and opens the dialog. Enter or OK trims the text,
 * ignores it when it is empty, hands it to OnSubmitAsync and only then hides the dialog. Escape or
 * Cancel hides the dialog without submitting.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls.Dialogs;

/// <summary>A modal asking for one line of text. OK or Enter hands the text to OnSubmitAsync and closes.</summary>
public class SimpleTextInputDialog : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public Func<string, Task>? OnSubmitAsync { get; set; }

    private bool _isVisible;
    /// <summary>
    /// Updated on every input event, so it holds what is in the box when Enter or OK fires.
    /// </summary>
    private string _text = "";

    public void Show()
    {
        _text = "";
        _isVisible = true;
        _ = InvokeAsync(StateHasChanged);
    }

    public void Hide()
    {
        _isVisible = false;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task SubmitAsync()
    {
        // Whitespace-only input counts as empty and leaves the dialog open. For example, "  idea "
        // is submitted as "idea".
        var text = _text.Trim();
        if (text.Length == 0)
            return;
        // The dialog closes only after the handler finishes. If the handler throws, the dialog
        // stays open and keeps the text.
        if (OnSubmitAsync != null)
            await OnSubmitAsync(text);
        Hide();
    }

    private Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Other keys pass through as normal typing.
        if (e.Key == "Enter")
            return SubmitAsync();
        if (e.Key == "Escape")
            Hide();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal");
        builder.OpenElement(4, "h2");
        builder.AddContent(5, Title);
        builder.CloseElement();
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "placeholder", Placeholder);
        // The box shows the field's value, and the oninput handler below writes each change back
        // to the field.
        builder.AddAttribute(9, "value", _text);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _text = e.Value?.ToString() ?? ""));
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddAttribute(12, "autofocus", true);
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "modal-buttons");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, Hide));
        builder.AddContent(17, "Cancel");
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create(this, SubmitAsync));
        builder.AddContent(20, "OK");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
