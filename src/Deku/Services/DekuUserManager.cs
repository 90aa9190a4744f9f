namespace Deku.Services;

/// <summary>The signed-in user's account state on this device.</summary>
public interface IUserManager
{
}

public class DekuUserManager : IUserManager
{
    /// <summary>Whether the user's brains may be synced with the server.</summary>
    public bool AllowSync { get; set; }
}
