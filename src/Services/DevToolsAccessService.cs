using System.Security.Cryptography;
using System.Text;
using TheBrain.Sys.Logging;

namespace Dekutron.Services;

/// <summary>
/// Time-limited access to the developer tools, unlocked by a password that belongs to the user's
/// e-mail address and the current (UTC) day.
/// </summary>
public class DevToolsAccessService
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.DevToolsAccessService");

    /// <summary>How long one unlock lasts.</summary>
    public static readonly TimeSpan AccessDuration = TimeSpan.FromHours(1);

    private DateTime _enabledUntilUtc = DateTime.MinValue;

    public bool IsDevToolsEnabled => DateTime.UtcNow < _enabledUntilUtc;

    /// <summary>Remaining access time as "HH:MM:SS"; "00:00:00" when access is off.</summary>
    public string TimeRemaining
    {
        get
        {
            var left = _enabledUntilUtc - DateTime.UtcNow;
            if (left < TimeSpan.Zero)
            {
                left = TimeSpan.Zero;
            }
            return $"{(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
        }
    }

    /// <summary>Unlocks the dev tools for AccessDuration when the password matches the e-mail's password of today.</summary>
    public bool TryEnableDevTools(string userEmail, string password)
    {
        if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }
        var expected = Encoding.UTF8.GetBytes(GeneratePassword(userEmail));
        var given = Encoding.UTF8.GetBytes(password.Trim().ToUpperInvariant());
        if (!CryptographicOperations.FixedTimeEquals(expected, given))
        {
            logger.Warn(LogMessage.Create("Dev tools access refused: wrong password"));
            return false;
        }
        _enabledUntilUtc = DateTime.UtcNow + AccessDuration;
        logger.Info(LogMessage.Create($"Dev tools access enabled until {_enabledUntilUtc:u}"));
        return true;
    }

    /// <summary>The password of an e-mail address for the current UTC day: 10 hex digits of a SHA-256 hash.</summary>
    public static string GeneratePassword(string userEmail)
    {
        var input = $"{userEmail.Trim().ToLowerInvariant()}|{DateTime.UtcNow:yyyy-MM-dd}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(hash, 0, 5);
    }
}
