using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VulcanShared.Pages;

/// <summary>The sign-in form. After a successful sign-in it reports the user id and opens the brains list.</summary>
public class LoginPage : ComponentBase
{
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }

    private string _email = "";
    private string _password = "";
    private string? _error;

    private async Task SubmitAsync()
    {
        _error = null;
        if (string.IsNullOrWhiteSpace(_email) || string.IsNullOrEmpty(_password))
        {
            _error = "Enter your e-mail address and password.";
            return;
        }
        var userId = await SignInAsync(_email.Trim(), _password);
        OnSuccessfulLogin?.Invoke(userId);
        await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = "/brains", ForceUseCurrentTab = true });
    }

    /// <summary>Signs in against the account service and returns the user id.</summary>
    private Task<Guid> SignInAsync(string email, string password) => throw new NotImplementedException("brains");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-page flex flex-col items-center justify-center h-screen");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "onsubmit", EventCallback.Factory.Create(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(4, "onsubmit", true);
        builder.AddMarkupContent(5, "<h1>Sign in</h1>");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "email");
        builder.AddAttribute(8, "placeholder", "E-mail");
        builder.AddAttribute(9, "value", _email);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _email = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "password");
        builder.AddAttribute(13, "placeholder", "Password");
        builder.AddAttribute(14, "value", _password);
        builder.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _password = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        if (_error != null)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "error");
            builder.AddContent(18, _error);
            builder.CloseElement();
        }
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "submit");
        builder.AddContent(21, "Sign in");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
