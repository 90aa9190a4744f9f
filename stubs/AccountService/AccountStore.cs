// Stand-in for the cloud account service: signs in against accounts kept in a local JSON file, with salted password
// hashes; a password reset writes its code to a mail file beside the accounts file instead of sending an e-mail.

using System.Security.Cryptography;
using System.Text.Json;

namespace AccountService;

/// <summary>
/// The accounts of the sign-in stand-in, kept in one file (a JSON array). Passwords are stored as PBKDF2 hashes
/// with a salt of their own. An account gives a user id and nothing else: no licence, no entitlement.
/// </summary>
public class AccountStore
{
    private const int Iterations = 100_000;
    private static readonly TimeSpan ResetCodeLifetime = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Gate = new();

    private readonly string _accountsFile;

    public AccountStore(string accountsFile)
    {
        _accountsFile = accountsFile;
    }

    /// <summary>Where reset codes are "mailed": one file per address in this folder.</summary>
    public string MailFolder => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_accountsFile))!, "Mail");

    /// <summary>Adds an account and returns its new user id; an address that has one already is refused.</summary>
    public Guid CreateAccount(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new ArgumentException("An account needs an e-mail address and a password.");
        lock (Gate)
        {
            var accounts = Load();
            if (Find(accounts, email) != null)
                throw new InvalidOperationException($"{email} has an account already.");
            var account = new Account { Email = email.Trim(), UserId = Guid.NewGuid() };
            SetPassword(account, password);
            accounts.Add(account);
            Save(accounts);
            return account.UserId;
        }
    }

    /// <summary>The user id of the account when the password is its own, else null.</summary>
    public Guid? SignIn(string email, string password)
    {
        lock (Gate)
        {
            var account = Find(Load(), email);
            return account != null && Verify(password, account.PasswordSalt, account.PasswordHash) ? account.UserId : null;
        }
    }

    /// <summary>
    /// Starts a password reset: an account with this address gets a code, written to its mail file, that
    /// <see cref="ResetPassword"/> takes within the hour. An unknown address gets nothing, as a mail server would.
    /// </summary>
    public void RequestPasswordReset(string email)
    {
        lock (Gate)
        {
            var accounts = Load();
            var account = Find(accounts, email);
            if (account == null)
                return;
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            account.ResetCodeSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            account.ResetCodeHash = Hash(code, account.ResetCodeSalt);
            account.ResetCodeExpires = DateTime.UtcNow + ResetCodeLifetime;
            Save(accounts);

            Directory.CreateDirectory(MailFolder);
            var mail = Path.Combine(MailFolder, account.Email + ".txt");
            File.WriteAllText(mail, $"To: {account.Email}\nSubject: Reset your password\n\nYour reset code is {code}. It is valid for one hour.\n");
            Console.WriteLine($"account stand-in: the reset code for {account.Email} is in {mail}");
        }
    }

    /// <summary>Sets a new password when the code is the one last sent and still valid; returns whether it did.</summary>
    public bool ResetPassword(string email, string code, string newPassword)
    {
        if (string.IsNullOrEmpty(newPassword))
            return false;
        lock (Gate)
        {
            var accounts = Load();
            var account = Find(accounts, email);
            if (account?.ResetCodeHash == null || account.ResetCodeExpires < DateTime.UtcNow ||
                !Verify(code.Trim(), account.ResetCodeSalt!, account.ResetCodeHash))
                return false;
            SetPassword(account, newPassword);
            account.ResetCodeHash = null;
            account.ResetCodeSalt = null;
            account.ResetCodeExpires = null;
            Save(accounts);
            return true;
        }
    }

    private static Account? Find(List<Account> accounts, string email) =>
        accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    private static void SetPassword(Account account, string password)
    {
        account.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        account.PasswordHash = Hash(password, account.PasswordSalt);
    }

    private static string Hash(string secret, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(secret, Convert.FromBase64String(salt), Iterations, HashAlgorithmName.SHA256, 32));

    private static bool Verify(string secret, string salt, string hash) =>
        CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(Hash(secret, salt)), Convert.FromBase64String(hash));

    private List<Account> Load()
    {
        if (!File.Exists(_accountsFile))
            return new List<Account>();
        return JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_accountsFile), JsonOptions) ?? new List<Account>();
    }

    private void Save(List<Account> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_accountsFile))!);
        var temp = _accountsFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(accounts, JsonOptions));
        File.Move(temp, _accountsFile, true);
    }

    private sealed class Account
    {
        public string Email { get; set; } = "";
        public Guid UserId { get; set; }
        public string PasswordSalt { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string? ResetCodeSalt { get; set; }
        public string? ResetCodeHash { get; set; }
        public DateTime? ResetCodeExpires { get; set; }
    }
}
