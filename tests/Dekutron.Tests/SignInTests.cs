/*
 * Drives LoginPage in bunit circuits of the program: signing in, rejected entries, the password
 * reset by mailed code, and switching the form by location. Tests that change the current user
 * start a DekutronApp of their own; only the navigation test uses the shared app. SignInCircuit
 * builds each circuit: a bunit context whose missing services come from a scope of the app, with
 * both navigation managers set to the same start URL. After an action the tests check the app's
 * DekuStateManager, VulcanClientInfo, the AccountStore and the form's markup.
 */
using AccountService;
using Bunit;
using Deku.Services;
using Dekutron.Pages;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Dekutron.Tests;

[Collection(nameof(DekutronApp))]
public class SignInTests(SharedDekutronApp shared)
{
    [Fact]
    public async Task SigningInMakesTheAccountTheCurrentUserAndOpensTheBrainsList()
    {
        // An app of its own, because a successful sign-in changes the current user for the whole
        // program.
        using var app = new DekutronApp(null);
        var userId = Accounts(app).CreateAccount("ada@example.com", "analytical");
        // The tab manager for window 1 exists before sign-in so the wait below can see the brains
        // list open in it.
        var tabs = app.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(1, app.Services);
        await using var content = new SignInCircuit(app, "/login?poolView=true&windowId=1");
        var page = content.Render<LoginPage>();

        page.Find("input[name=email]").Input("ada@example.com");
        page.Find("input[name=password]").Input("analytical");
        await page.Find("form").SubmitAsync();

        // The signed-in account is stored as the last user in the app's settings and becomes the
        // client's user and account.
        Assert.Equal(userId, app.Services.GetRequiredService<DekuStateManager>().AppStateSettings.LastUserId);
        var clientInfo = app.Services.GetRequiredService<VulcanClientInfo>();
        Assert.Equal(userId, clientInfo.UserId);
        Assert.True(clientInfo.Account is { IsAuthenticated: true, Email: "ada@example.com" });
        await StartTests.WaitUntil(() => tabs.GetActiveTab() is { IsBrainsListPageTab: true });
    }

    [Theory]
    [InlineData("", "", "Enter your e-mail address and password.")]
    [InlineData("ada@example.com", "wrong", "The e-mail address or password is wrong.")]
    public async Task AnEmptyOrWrongEntryShowsItsErrorAndSignsNobodyIn(string email, string password, string error)
    {
        using var app = new DekutronApp(null);
        Accounts(app).CreateAccount("ada@example.com", "analytical");
        await using var content = new SignInCircuit(app, "/login?poolView=true&windowId=1");
        var page = content.Render<LoginPage>();

        page.Find("input[name=email]").Input(email);
        page.Find("input[name=password]").Input(password);
        await page.Find("form").SubmitAsync();

        Assert.Equal(error, page.Find("p.error").TextContent);
        // Nobody is signed in: no last user is stored and the client's user id stays Guid.Empty.
        Assert.Null(app.Services.GetRequiredService<DekuStateManager>().AppStateSettings.LastUserId);
        Assert.Equal(Guid.Empty, app.Services.GetRequiredService<VulcanClientInfo>().UserId);
    }

    [Fact]
    public async Task ForgotPasswordSendsACodeThatSetsANewPassword()
    {
        using var app = new DekutronApp(null);
        var accounts = Accounts(app);
        var userId = accounts.CreateAccount("ada@example.com", "forgotten");
        await using var content = new SignInCircuit(app, "/forgot-password?poolView=true&windowId=1");
        var page = content.Render<LoginPage>();

        page.Find("input[name=email]").Input("ada@example.com");
        await page.Find("form").SubmitAsync();
        // The reset mail is written as a text file named after the address in the store's
        // MailFolder.
        var mail = File.ReadAllText(Path.Combine(accounts.MailFolder, "ada@example.com.txt"));
        // The code is the first run of six digits in the mail.
        var code = System.Text.RegularExpressions.Regex.Match(mail, @"\d{6}").Value;
        page.Find("input[name=code]").Input(code);
        page.Find("input[name=password]").Input("remembered");
        await page.Find("form").SubmitAsync();

        // After the reset the form moves to /login and shows an info message.
        Assert.Contains("Your password has been changed", page.Find("p.info").TextContent);
        // The form is at /login now, so its "Forgot your password?" link shows the reset form again.
        var navigation = page.Services.GetRequiredService<NavigationManager>();
        Assert.EndsWith("/login", navigation.Uri);
        // Following the form link's href checks that the link leads back to the reset form.
        navigation.NavigateTo(page.Find("form a").GetAttribute("href")!);
        page.WaitForAssertion(() => Assert.Equal("Reset your password", page.Find("form h1").TextContent));
        // The new password signs in and the old one now returns null.
        Assert.Equal(userId, accounts.SignIn("ada@example.com", "remembered"));
        Assert.Null(accounts.SignIn("ada@example.com", "forgotten"));
    }

    [Fact]
    public async Task TheFormFollowsTheLocationBetweenSignInAndForgotPassword()
    {
        // The shared app is enough here, since nothing is submitted.
        await using var content = new SignInCircuit(shared, "/login?poolView=true&windowId=1");
        var page = content.Render<LoginPage>();
        var navigation = page.Services.GetRequiredService<NavigationManager>();

        // As the links "Forgot your password?" and "Back to sign in" move the view.
        navigation.NavigateTo("/forgot-password");
        page.WaitForAssertion(() => Assert.Equal("Reset your password", page.Find("form h1").TextContent));
        navigation.NavigateTo("/login");
        page.WaitForAssertion(() => Assert.Equal("Sign in", page.Find("form h1").TextContent));
    }

    private static AccountStore Accounts(DekutronApp app) =>
        new(app.Services.GetRequiredService<IConfiguration>()["AccountService:AccountsFile"]!);
}

/// <summary>A Blazor circuit of the started program as bunit renders it, with the program's services in a scope of its own.</summary>
internal sealed class SignInCircuit : IAsyncDisposable
{
    private readonly IServiceScope _scope;
    /// <summary>
    /// bunit renders the components; services it lacks are resolved from _scope.
    /// </summary>
    private readonly BunitContext _context = new();

    public SignInCircuit(DekutronApp app, string path)
    {
        _scope = app.Services.CreateScope();
        // Loose mode answers JS calls that have no setup with default results instead of failing
        // the render.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The JS wrappers are registered in the bunit container so they run on its JSInterop and
        // not on the app's.
        _context.Services.AddScoped<Venus.Services.VenusJS>();
        _context.Services.AddScoped<VulcanJS>();
        _context.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        var url = "http://localhost" + path;
        ((IHostEnvironmentNavigationManager)_scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", url);
        // bunit's own NavigationManager is moved to the URL so routed components render for that
        // path.
        _context.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
    }

    /// <summary>
    /// Resolves from the app's scope, not from bunit's container.
    /// </summary>
    public T Service<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public IRenderedComponent<T> Render<T>() where T : IComponent => _context.Render<T>();

    public async ValueTask DisposeAsync()
    {
        // The bunit context is disposed before the scope its fallback services come from.
        await _context.DisposeAsync();
        _scope.Dispose();
    }
}
