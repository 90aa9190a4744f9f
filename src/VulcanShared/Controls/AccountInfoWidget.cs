/*
 * Renders a clickable div with a user icon and a label. The label is the account's e-mail only
 * when Account is set and authenticated; otherwise it reads "Not signed in", so a null Account
 * never throws here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>The signed-in account (its e-mail) at the top of the account menu; a click runs OnClick.</summary>
public class AccountInfoWidget : ComponentBase
{
    [Parameter] public ClientAccount? Account { get; set; }
    [Parameter] public Action? OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-info-widget");
        // Wrapping the click in an EventCallback also re-renders this component after the click.
        // If OnClick is null, the click does nothing.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => OnClick?.Invoke()));
        builder.OpenElement(3, "i");
        builder.AddAttribute(4, "class", "fa fa-circle-user");
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddContent(6, Account is { IsAuthenticated: true } ? Account.Email : "Not signed in");
        builder.CloseElement();
        builder.CloseElement();
    }
}
