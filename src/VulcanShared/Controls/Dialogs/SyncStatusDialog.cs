/*
 * A modal opened by Show and closed by its Close button. Each render reads ClientInfo.Account
 * again, so the text matches the account at the moment it is drawn. Nothing is rendered while the
 * dialog is hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;

/// <summary>Tells whether brains sync with an account: the signed-in account, or that this device works offline.</summary>
public class SyncStatusDialog : ComponentBase
{
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    private bool _isVisible;

    public void Show()
    {
        _isVisible = true;
        // The re-render goes through InvokeAsync so Show can be called from outside the
        // component's render context.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Hide() => _isVisible = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
            return;
        // A null account and an unauthenticated account both give the device-only message.
        var account = ClientInfo.Account;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal");
        builder.AddMarkupContent(4, "<h2>Sync status</h2>");
        builder.OpenElement(5, "p");
        builder.AddContent(6, account is { IsAuthenticated: true }
            ? $"Signed in as {account.Email}. Brains sync with this account."
            : "Not signed in. Brains are kept on this device only.");
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-buttons");
        builder.OpenElement(9, "button");
        // Hide does not call StateHasChanged. The re-render that removes the dialog comes from the
        // EventCallback.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, Hide));
        builder.AddContent(11, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
