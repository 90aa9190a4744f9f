// Stand-in for the Electron host (Electron.NET API): the host events a person causes (closing or focusing a
// window, clicking a notification, the machine sleeping and waking), and the state tests read.

using ElectronNET.API.Entities;

namespace ElectronNET.API;

public record WindowSnapshot(int Id, string Url, string Title, int X, int Y, int Width, int Height,
    bool Visible, bool Focused, bool Minimized, bool Maximized, bool FullScreen, bool AlwaysOnTop, bool TabBarHighlighted, bool DevToolsOpen = false);

/// <summary>A BrowserView; its bounds fill its window's width below the toolbar height.</summary>
public record ViewSnapshot(int Id, int WindowId, string Url, bool Shown, int X, int Y, int Width, int Height, bool DevToolsOpen = false);

public record PrintJob(string Printer, string Text, string PageSize, bool Landscape, int Copies);

public record InstallRequest(string InstallerPath, bool IsSilent, bool IsForceRunAfter);

public static class ElectronStandIn
{
    private static Host Host => Host.Current;

    /// <summary>The user closes a window (its close button): false when there is no such window.</summary>
    public static bool CloseWindow(int windowId)
    {
        var window = Find(windowId);
        window?.Close();
        return window != null;
    }

    /// <summary>The user clicks into a window: false when there is no such window.</summary>
    public static bool FocusWindow(int windowId)
    {
        var window = Find(windowId);
        window?.Focus();
        return window != null;
    }

    /// <summary>The machine goes to sleep.</summary>
    public static void Suspend() => Host.PowerMonitor.RaiseSuspend();

    /// <summary>The machine wakes up.</summary>
    public static void Resume() => Host.PowerMonitor.RaiseResume();

    /// <summary>The user clicks the latest notification with this title: false when none was shown.</summary>
    public static bool ClickNotification(string title)
    {
        NotificationOptions? notification;
        lock (Host.Gate)
        {
            notification = Host.Notifications.LastOrDefault(n => n.Title == title);
        }
        notification?.OnClick?.Invoke();
        return notification != null;
    }

    public static IReadOnlyList<WindowSnapshot> Windows
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.Windows.Select(w => new WindowSnapshot(w.Id, w.Url, w.Title, w.Bounds.X, w.Bounds.Y,
                    w.Bounds.Width, w.Bounds.Height, w.Visible, Host.Focused == w, w.Minimized, w.Maximized,
                    w.FullScreen, w.AlwaysOnTop, w.TabBarHighlighted, w.DevToolsOpen)).ToList();
            }
        }
    }

    public static IReadOnlyList<ViewSnapshot> Views
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.Views.Select(v =>
                {
                    var bounds = Host.FindWindow(v.WindowId)?.Bounds ?? new Rectangle();
                    var height = Math.Max(0, bounds.Height - Host.ToolbarHeight);
                    return new ViewSnapshot(v.Id, v.WindowId, v.Url, v.Shown, 0, Host.ToolbarHeight, bounds.Width, height, v.DevToolsOpen);
                }).ToList();
            }
        }
    }

    public static IReadOnlyList<NotificationOptions> Notifications
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.Notifications.ToList();
            }
        }
    }

    public static IReadOnlyList<PrintJob> PrintJobs
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.PrintJobs.ToList();
            }
        }
    }

    /// <summary>The URLs the shell opened in the browser and the paths it opened with their application, in order.</summary>
    public static IReadOnlyList<string> Opened
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.Opened.ToList();
            }
        }
    }

    /// <summary>The user moves the mouse to this point of the screen.</summary>
    public static void MoveCursor(int x, int y)
    {
        lock (Host.Gate)
        {
            Host.Cursor = new Point { X = x, Y = y };
        }
    }

    /// <summary>The drag overlay shown (its icon URL and glow colour), or null when none is.</summary>
    public static (string Image, string Color)? DragFeedback
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.DragFeedback;
            }
        }
    }

    /// <summary>The update install the app asked for (QuitAndInstall, or on quit), if any.</summary>
    public static InstallRequest? InstallRequest
    {
        get
        {
            lock (Host.Gate)
            {
                return Host.InstallRequest;
            }
        }
    }

    private static BrowserWindow? Find(int windowId)
    {
        lock (Host.Gate)
        {
            return Host.FindWindow(windowId);
        }
    }
}
