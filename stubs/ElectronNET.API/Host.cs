// Stand-in for the Electron host (Electron.NET API): the host's state in memory. Electron's static members,
// the host hooks and ElectronStandIn all work on the one current Host.

using ElectronNET.API.Entities;
using Microsoft.Extensions.Hosting;

namespace ElectronNET.API;

internal sealed class BrowserViewState
{
    public int Id { get; init; }
    public int WindowId { get; set; }
    public int SlotId { get; init; }
    public string Url { get; set; } = "";
    public bool Shown { get; set; }
    public bool DevToolsOpen { get; set; }
}

internal sealed class Host
{
    internal static Host Current { get; set; } = new();

    /// <summary>Set when the web host starts; Quit stops it. Kept across ElectronStandIn.Reset.</summary>
    internal static IHostApplicationLifetime? Lifetime { get; set; }

    /// <summary>The address the web server listens on, once it does.</summary>
    internal static string? ServerUrl { get; set; }

    /// <summary>One primary display of 1920x1080 whose work area leaves 40 px for a task bar.</summary>
    internal static Rectangle DisplayBounds => new() { X = 0, Y = 0, Width = 1920, Height = 1080 };
    internal static Rectangle WorkArea => new() { X = 0, Y = 0, Width = 1920, Height = 1040 };

    internal readonly object Gate = new();

    internal readonly App App;
    internal readonly WindowManager WindowManager;
    internal readonly Menu Menu;
    internal readonly Dialog Dialog;
    internal readonly Shell Shell;
    internal readonly Notification Notification;
    internal readonly Screen Screen;
    internal readonly PowerMonitor PowerMonitor;
    internal readonly AutoUpdater AutoUpdater;
    internal readonly HostHook HostHook;

    internal readonly List<BrowserWindow> Windows = [];
    internal BrowserWindow? Focused;
    internal readonly List<(string Event, int WindowId)> PendingEvents = [];
    internal readonly List<BrowserViewState> Views = [];
    internal int ToolbarHeight;
    internal Point Cursor = new() { X = 960, Y = 520 };
    internal (string Image, string Color)? DragFeedback;

    /// <summary>The clipboard: bytes by MIME type (text as UTF-8, images as PNG), in the order written.</summary>
    internal readonly Dictionary<string, byte[]> Clipboard = [];

    internal MenuItem[] ApplicationMenu = [];
    internal readonly List<NotificationOptions> Notifications = [];
    internal readonly List<PrinterInfo> Printers = [new() { Name = "stand-in-printer", DisplayName = "Stand-in Printer", IsDefault = true }];
    internal readonly List<PrintJob> PrintJobs = [];
    internal readonly List<string> OpenedUrls = [];
    internal InstallRequest? InstallRequest;
    internal bool Quitting;

    private int _nextWindowId = 1;
    private int _nextViewId = 1;
    private long _zOrder;

    internal Host()
    {
        App = new App(this);
        WindowManager = new WindowManager(this);
        Menu = new Menu(this);
        Dialog = new Dialog();
        Shell = new Shell();
        Notification = new Notification(this);
        Screen = new Screen();
        PowerMonitor = new PowerMonitor();
        AutoUpdater = new AutoUpdater(this);
        HostHook = new HostHook(this);
    }

    internal static void Log(string message) => Console.WriteLine($"electron stand-in: {message}");

    internal int NextWindowId() => _nextWindowId++;

    internal int NextViewId() => _nextViewId++;

    internal BrowserWindow? FindWindow(int id) => Windows.FirstOrDefault(w => w.Id == id);

    internal BrowserViewState? FindView(int id) => Views.FirstOrDefault(v => v.Id == id);

    /// <summary>Moves the focus to a window (or to none), queueing blur and focus events. Call under Gate.</summary>
    internal void SetFocus(BrowserWindow? window)
    {
        if (Focused == window)
        {
            return;
        }
        if (Focused != null)
        {
            PendingEvents.Add(("blur", Focused.Id));
        }
        Focused = window;
        if (window != null)
        {
            window.ZOrder = ++_zOrder;
            PendingEvents.Add(("focus", window.Id));
        }
    }

    /// <summary>
    /// Closes a window: raises its close event (not when destroyed), drops it from the host, and raises the
    /// app's WindowAllClosed when it was the last one and the app is not quitting.
    /// </summary>
    internal void CloseWindow(BrowserWindow window, bool raiseClose)
    {
        if (window.IsDestroyed)
        {
            return;
        }
        if (raiseClose)
        {
            window.RaiseClose();
        }
        bool last;
        lock (Gate)
        {
            if (window.IsDestroyed)
            {
                return;
            }
            window.IsDestroyed = true;
            if (Focused == window)
            {
                SetFocus(null);
            }
            Windows.Remove(window);
            last = Windows.Count == 0 && !Quitting;
        }
        Log($"window {window.Id} {(raiseClose ? "closed" : "destroyed")}");
        if (last)
        {
            App.RaiseWindowAllClosed();
        }
    }
}
