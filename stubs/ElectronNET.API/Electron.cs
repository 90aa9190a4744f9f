// Stand-in for the Electron host (Electron.NET API): the static entry point and the small host modules
// (app, menu, dialogs, shell, notifications, screen, power monitor), played in-process.

using System.Reflection;
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public static class Electron
{
    public static App App => Host.Current.App;
    public static WindowManager WindowManager => Host.Current.WindowManager;
    public static Menu Menu => Host.Current.Menu;
    public static Dialog Dialog => Host.Current.Dialog;
    public static Shell Shell => Host.Current.Shell;
    public static Notification Notification => Host.Current.Notification;
    public static Screen Screen => Host.Current.Screen;
    public static PowerMonitor PowerMonitor => Host.Current.PowerMonitor;
    public static AutoUpdater AutoUpdater => Host.Current.AutoUpdater;
    public static HostHook HostHook => Host.Current.HostHook;
}

public class App
{
    private readonly Host _host;

    internal App(Host host) => _host = host;

    public string Name { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "Electron";

    /// <summary>Raised when the last window closes, unless the app is quitting.</summary>
    public event Action? WindowAllClosed;

    public event Func<QuitEventArgs, Task>? WillQuit;

    public void Quit() => _ = QuitAsync();

    /// <summary>
    /// Closes every window (each raises its close event), awaits the WillQuit handlers, installs a downloaded
    /// update when the updater says so, then stops the web host. A second call while quitting does nothing.
    /// </summary>
    public async Task QuitAsync()
    {
        List<BrowserWindow> windows;
        lock (_host.Gate)
        {
            if (_host.Quitting)
            {
                return;
            }
            _host.Quitting = true;
            windows = _host.Windows.ToList();
        }
        Host.Log("the app quits");
        foreach (var window in windows)
        {
            _host.CloseWindow(window, raiseClose: true);
        }
        foreach (var handler in WillQuit?.GetInvocationList().Cast<Func<QuitEventArgs, Task>>() ?? [])
        {
            try
            {
                await handler(new QuitEventArgs());
            }
            catch (Exception ex)
            {
                Host.Log($"a will-quit handler failed: {ex.Message}");
            }
        }
        _host.AutoUpdater.InstallOnQuit();
        Host.Lifetime?.StopApplication();
    }

    internal void RaiseWindowAllClosed() => WindowAllClosed?.Invoke();
}

public class Menu
{
    private readonly Host _host;

    internal Menu(Host host) => _host = host;

    public void SetApplicationMenu(MenuItem[] menuItems)
    {
        lock (_host.Gate)
        {
            _host.ApplicationMenu = menuItems;
        }
    }
}

/// <summary>Dialogs answer as a user who accepts what is proposed.</summary>
public class Dialog
{
    internal Dialog()
    {
    }

    /// <summary>Answers the default path (a relative one is taken in the Documents folder), or "" when there is none.</summary>
    public Task<string> ShowSaveDialogAsync(BrowserWindow browserWindow, SaveDialogOptions options)
    {
        var path = "";
        if (!string.IsNullOrEmpty(options.DefaultPath))
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var baseFolder = Directory.Exists(documents) ? documents : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var full = Path.GetFullPath(options.DefaultPath, baseFolder);
            path = Directory.Exists(Path.GetDirectoryName(full)) ? full : "";
        }
        Host.Log($"save dialog '{options.Title}' answers '{path}'");
        return Task.FromResult(path);
    }

    /// <summary>Answers the default path when it exists as what is asked for (a folder or a file), else cancels (empty).</summary>
    public Task<string[]> ShowOpenDialogAsync(BrowserWindow browserWindow, OpenDialogOptions options)
    {
        var wantsFolder = options.Properties?.Contains(OpenDialogProperty.openDirectory) == true;
        var path = options.DefaultPath;
        var exists = !string.IsNullOrEmpty(path) && (wantsFolder ? Directory.Exists(path) : File.Exists(path));
        string[] result = exists ? [Path.GetFullPath(path!)] : [];
        Host.Log($"open dialog answers {(exists ? $"'{result[0]}'" : "cancel")}");
        return Task.FromResult(result);
    }
}

/// <summary>The desktop's shell: the stand-in writes what it would open to the console.</summary>
public class Shell
{
    internal Shell()
    {
    }

    /// <summary>Returns "" (no error).</summary>
    public Task<string> OpenExternalAsync(string url)
    {
        Host.Log($"opens {url} in the browser");
        lock (Host.Current.Gate)
        {
            Host.Current.OpenedUrls.Add(url);
        }
        return Task.FromResult("");
    }

    /// <summary>Returns "" for a path that exists, else an error text.</summary>
    public Task<string> OpenPathAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return Task.FromResult($"Failed to open path: {path} does not exist");
        }
        Host.Log($"opens {path}");
        return Task.FromResult("");
    }
}

public class Notification
{
    private readonly Host _host;

    internal Notification(Host host) => _host = host;

    public Task<bool> IsSupportedAsync() => Task.FromResult(true);

    /// <summary>Keeps the notification; ElectronStandIn.ClickNotification clicks it.</summary>
    public void Show(NotificationOptions options)
    {
        lock (_host.Gate)
        {
            _host.Notifications.Add(options);
        }
        Host.Log($"notification '{options.Title}': {options.Body}");
    }
}

public class Screen
{
    internal Screen()
    {
    }

    public Task<Display> GetPrimaryDisplayAsync() => Task.FromResult(Primary());

    public Task<Display[]> GetAllDisplaysAsync() => Task.FromResult(new[] { Primary() });

    private static Display Primary()
    {
        var area = Host.WorkArea;
        return new Display { WorkArea = area, WorkAreaSize = new Size { Width = area.Width, Height = area.Height } };
    }
}

public class PowerMonitor
{
    internal PowerMonitor()
    {
    }

    public event Action? OnSuspend;
    public event Action? OnResume;

    internal void RaiseSuspend() => OnSuspend?.Invoke();

    internal void RaiseResume() => OnResume?.Invoke();
}
