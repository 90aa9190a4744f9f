/*
 * Drives one form through three modes: sign in, request a reset code, then enter the code and a
 * new password. The mode is chosen from the current path and advanced by SubmitAsync. Field values
 * live in private strings that each input's oninput handler keeps current. The component listens
 * to LocationChanged from initialization until Dispose and re-runs the path check on each move.
 */
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace VulcanShared.Pages;

/// <summary>
/// The sign-in form. After a successful sign-in it reports the user id and opens the brains list. At
/// /forgot-password it asks for the address to send a reset code to, then for that code and a new password.
/// </summary>
public class LoginPage : ComponentBase, IDisposable
{
    [Inject] private IUserManager UserManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }

    private enum Mode { SignIn, RequestReset, Reset }

    private Mode _mode;
    private string? _modePath;
    private string _email = "";
    private string _password = "";
    private string _code = "";
    private string? _error;
    private string? _info;

    // Both routes show this one page, which stays while the location moves between them: the form follows the location.
    protected override void OnInitialized() => NavigationManager.LocationChanged += OnLocationChanged;

    /// <summary>
    /// LocationChanged can arrive off the renderer's dispatcher, so the work is marshalled through
    /// InvokeAsync. OnParametersSet is called directly because a location change gives the
    /// component no new parameters.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(() => { OnParametersSet(); StateHasChanged(); });

    public void Dispose() => NavigationManager.LocationChanged -= OnLocationChanged;

    protected override void OnParametersSet()
    {
        // The path tells which form, and only a change of path resets it.
        var path = NavigationManager.ToBaseRelativePath(NavigationManager.Uri).Split('?')[0].TrimEnd('/');
        // An unchanged path keeps typed values, messages and the Reset mode. For example,
        // "forgot-password?x=1" and "forgot-password/" both reduce to "forgot-password".
        if (path == _modePath)
            return;
        _modePath = path;
        // Any other path, including "login" and the empty root path, gives the sign-in form. Reset
        // is never chosen from the path, only after a code request.
        _mode = path.Equals("forgot-password", StringComparison.OrdinalIgnoreCase) ? Mode.RequestReset : Mode.SignIn;
        // The e-mail survives a path change, so it carries into the reset request.
        _password = "";
        _code = "";
        _error = null;
        _info = null;
    }

    private async Task SubmitAsync()
    {
        _error = null;
        switch (_mode)
        {
            case Mode.SignIn:
                await SignInAsync();
                break;
            case Mode.RequestReset:
                if (string.IsNullOrWhiteSpace(_email))
                {
                    _error = "Enter your e-mail address.";
                    return;
                }
                // Nothing returned is inspected. Every non-blank address moves on to the Reset
                // form with the same message.
                await UserManager.RequestPasswordResetAsync(_email.Trim());
                _mode = Mode.Reset;
                _info = "If an account has this address, a reset code has been sent to it.";
                break;
            case Mode.Reset:
                if (string.IsNullOrWhiteSpace(_code) || string.IsNullOrEmpty(_password))
                {
                    _error = "Enter the reset code and a new password.";
                    return;
                }
                // The address typed in the request step is reused here, because the Reset form has
                // no e-mail input.
                if (!await UserManager.ResetPasswordAsync(_email.Trim(), _code, _password))
                {
                    _error = "The reset code is wrong or has expired.";
                    return;
                }
                _mode = Mode.SignIn;
                _password = "";
                _code = "";
                _info = "Your password has been changed. Sign in with the new one.";
                // The location follows the form to /login (keeping this message), so its "Forgot your password?" link
                // leads to the reset form again.
                _modePath = "login";
                // Because _modePath is set first, the LocationChanged this triggers finds the path
                // unchanged, and OnParametersSet returns before it could clear _info.
                NavigationManager.NavigateTo("/login");
                break;
        }
    }

    private async Task SignInAsync()
    {
        _info = null;
        // A whitespace-only e-mail counts as missing. A password is only checked for being empty,
        // and it is sent untrimmed.
        if (string.IsNullOrWhiteSpace(_email) || string.IsNullOrEmpty(_password))
        {
            _error = "Enter your e-mail address and password.";
            return;
        }
        var userId = await UserManager.SignInAsync(_email.Trim(), _password);
        // A null id is the only failure read here. An exception from SignInAsync is not caught and
        // leaves the submit handler.
        if (userId == null)
        {
            _error = "The e-mail address or password is wrong.";
            return;
        }
        OnSuccessfulLogin?.Invoke(userId.Value);
        // If no handler is bound, invoking the default EventCallback does nothing.
        await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = "/brains", ForceUseCurrentTab = true });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-page flex flex-col items-center justify-center h-screen");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "onsubmit", EventCallback.Factory.Create(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(4, "onsubmit", true);
        builder.AddMarkupContent(5, _mode == Mode.SignIn ? "<h1>Sign in</h1>" : "<h1>Reset your password</h1>");
        if (_info != null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "info");
            builder.AddContent(8, _info);
            builder.CloseElement();
        }
        // SignIn shows e-mail and password, RequestReset only e-mail, and Reset code and new
        // password. Each input gets its own block of sequence numbers (10, 20, 30), so the diff
        // keeps them apart when some are absent.
        if (_mode != Mode.Reset)
            AddInput(builder, 10, "email", "email", "E-mail", _email, v => _email = v);
        if (_mode == Mode.Reset)
            AddInput(builder, 20, "code", "text", "Reset code", _code, v => _code = v);
        if (_mode != Mode.RequestReset)
            AddInput(builder, 30, "password", "password", _mode == Mode.Reset ? "New password" : "Password", _password, v => _password = v);
        if (_error != null)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "error");
            builder.AddContent(42, _error);
            builder.CloseElement();
        }
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "submit");
        builder.AddContent(45, _mode switch { Mode.SignIn => "Sign in", Mode.RequestReset => "Send reset code", _ => "Set new password" });
        builder.CloseElement();
        builder.OpenElement(46, "a");
        // Every mode except SignIn links to /login. Following the link changes the path, which
        // resets the form through OnLocationChanged.
        builder.AddAttribute(47, "href", _mode == Mode.SignIn ? "/forgot-password" : "/login");
        builder.AddContent(48, _mode == Mode.SignIn ? "Forgot your password?" : "Back to sign in");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers sequence through sequence+5, so callers must space their blocks at
    /// least six apart.
    /// </summary>
    private void AddInput(RenderTreeBuilder builder, int sequence, string name, string type, string placeholder, string value, Action<string> set)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "name", name);
        builder.AddAttribute(sequence + 2, "type", type);
        builder.AddAttribute(sequence + 3, "placeholder", placeholder);
        builder.AddAttribute(sequence + 4, "value", value);
        // A null event value is stored as an empty string, so the field strings never become null.
        builder.AddAttribute(sequence + 5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? "")));
        // As Blazor's own binding does: the browser's value is taken, so a render does not write an older one back.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }
}
