/*
 * A modal notice, hidden until Show is called, that the user dismisses with Close; it raises no
 * events and reports nothing back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.Controls.Dialogs;

/// <summary>Tells the user that this device must go online once to activate the app, and lets them close the notice.</summary>
public class OfflineActivationDialog : ComponentBase
{
    private bool _isVisible;

    public void Show()
    {
        _isVisible = true;
        // Re-rendered through InvokeAsync, since Show is called from outside the component's own
        // events.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal");
        builder.AddMarkupContent(4, "<h2>Activation needed</h2><p>This device has not been activated for offline use. "
            + "Connect to the internet and sign in once; after that the app also works offline.</p>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "modal-buttons");
        builder.OpenElement(7, "button");
        // The click callback re-renders after the flag is cleared, which removes the notice; a
        // later Show brings it back.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => _isVisible = false));
        builder.AddContent(9, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
