using AccountService;
using Microsoft.Extensions.Configuration;
using TheBrain.Core;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>The signed-in user's account state on this device.</summary>
public interface IUserManager
{
    /// <summary>Signs in with the account service; on success the account's user becomes the current one. Returns its id, or null.</summary>
    Task<Guid?> SignInAsync(string email, string password);

    /// <summary>Asks the account service to send a password reset code to the address.</summary>
    Task RequestPasswordResetAsync(string email);

    /// <summary>Sets a new password with the code that was sent; returns whether the code was taken.</summary>
    Task<bool> ResetPasswordAsync(string email, string code, string newPassword);
}

/// <summary>
/// Signs in through the account service, which cannot be had here: the stand-in in stubs/AccountService keeps the
/// accounts in the file named by AccountService:AccountsFile.
/// </summary>
public class DekuUserManager : IUserManager
{
    private readonly AccountStore _accounts;
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;

    public DekuUserManager(IConfiguration configuration, CoreConfiguration coreConfiguration, VulcanClientInfo clientInfo, EventBus eventBus)
    {
        _accounts = new AccountStore(configuration["AccountService:AccountsFile"]
            ?? Path.Combine(coreConfiguration.ApplicationDataDirectory, "AccountService", "accounts.json"));
        _clientInfo = clientInfo;
        _eventBus = eventBus;
    }

    /// <summary>Whether the user's brains may be synced with the server.</summary>
    public bool AllowSync { get; set; }

    public async Task<Guid?> SignInAsync(string email, string password)
    {
        var userId = _accounts.SignIn(email, password);
        if (userId is not { } newUserId)
            return null;

        var oldUserId = _clientInfo.UserId;
        _clientInfo.UserId = newUserId;
        _clientInfo.Account = new ClientAccount { Email = email.Trim(), IsAuthenticated = true };
        // A signed-in account's brains are kept on the server too.
        AllowSync = true;
        await _eventBus.RaiseAccountChangedAsync(_clientInfo.ClientId, new AccountChangedEventArgs { OldUserId = oldUserId, NewUserId = newUserId });
        return newUserId;
    }

    public Task RequestPasswordResetAsync(string email)
    {
        _accounts.RequestPasswordReset(email);
        return Task.CompletedTask;
    }

    public Task<bool> ResetPasswordAsync(string email, string code, string newPassword) =>
        Task.FromResult(_accounts.ResetPassword(email, code, newPassword));
}
