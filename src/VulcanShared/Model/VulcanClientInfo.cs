using Venus.Model;

namespace VulcanShared.Model;

/// <summary>The running client: its id, the signed-in user and account, the user's settings and notifications.</summary>
public class VulcanClientInfo
{
    private readonly object _gate = new();
    private readonly List<VenusNotification> _notifications = new();
    private readonly Dictionary<string, List<KeyboardInputBinding>> _inputBindings = new();

    /// <summary>How long <see cref="ShowNotificationAndAutoDismissAsync"/> keeps a notification.</summary>
    private static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(5);

    /// <summary>Identifies this client process; per-client registries are keyed by it.</summary>
    public Guid ClientId { get; } = Guid.NewGuid();

    /// <summary>The signed-in user, or Guid.Empty when nobody is signed in.</summary>
    public Guid UserId { get; set; }

    public ClientAccount? Account { get; set; }

    public UserSettings UserSettings { get; set; } = new();

    /// <summary>Set when the native menu handles undo/redo, so the page does not handle them a second time.</summary>
    public bool NativeMenuOwnsSystemUndoRedo { get; set; }

    // Nothing in this shell edits key bindings or enters presentation mode; the menu keeps its default accelerators.
    public event EventHandler? KeyboardShortcutsChanged;

    public event EventHandler<bool>? PresentationModeChanged;

    public IReadOnlyList<VenusNotification> Notifications
    {
        get { lock (_gate) return _notifications.ToList(); }
    }

    /// <summary>Keyboard bindings by command id (a copy).</summary>
    public Dictionary<string, List<KeyboardInputBinding>> GetLoadedInputBindings()
    {
        lock (_gate)
            return _inputBindings.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
    }

    /// <summary>Raised when a notification is shown, updated or dismissed.</summary>
    public event Action? NotificationsChanged;

    /// <summary>Shows the notification; one with the same id (a progress report) is replaced.</summary>
    public void AddNotification(VenusNotification notification)
    {
        lock (_gate)
        {
            var index = _notifications.FindIndex(n => n.Id == notification.Id);
            if (index >= 0)
                _notifications[index] = notification;
            else
                _notifications.Add(notification);
        }
        NotificationsChanged?.Invoke();
    }

    public void DismissNotification(Guid id)
    {
        lock (_gate)
            _notifications.RemoveAll(n => n.Id == id);
        NotificationsChanged?.Invoke();
    }

    /// <summary>Shows the notification and removes it again after <see cref="AutoDismissDelay"/>.</summary>
    public async Task ShowNotificationAndAutoDismissAsync(VenusNotification notification)
    {
        AddNotification(notification);
        await Task.Delay(AutoDismissDelay);
        DismissNotification(notification.Id);
    }
}

/// <summary>The account of the signed-in user.</summary>
public class ClientAccount
{
    public string Email { get; set; } = "";
    public bool IsAuthenticated { get; set; }
}

public class UserSettings
{
    public bool TallTitleBar { get; set; }
    public WindowTheme DekuWindowTheme { get; set; } = WindowTheme.System;
    public bool AutoCapitalizeThoughtNameOnCreation { get; set; }
}

/// <summary>Colours of the desktop window's title bar.</summary>
public enum WindowTheme
{
    /// <summary>Follows the window's current visual mode.</summary>
    AppBackground,
    System,
    UseBrain,
    Theme,
    WelreLioLight,
    WelreLioDark
}

/// <summary>One key combination bound to a command.</summary>
public class KeyboardInputBinding
{
    /// <summary>The key as the browser names it (KeyboardEvent.key), e.g. "z", "F5", "ArrowLeft".</summary>
    public string Key { get; set; } = "";
    public bool Control { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    /// <summary>Cmd on macOS, the Windows key elsewhere.</summary>
    public bool Meta { get; set; }
}
