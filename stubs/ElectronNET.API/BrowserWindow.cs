// Stand-in for the Electron host (Electron.NET API): windows, their web contents and the window manager,
// kept in memory. Methods change the window's state and raise the events Electron would.

using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class WindowManager
{
    private readonly Host _host;

    internal WindowManager(Host host) => _host = host;

    /// <summary>The windows that are open (not closed or destroyed).</summary>
    public IReadOnlyCollection<BrowserWindow> BrowserWindows
    {
        get
        {
            lock (_host.Gate)
            {
                return _host.Windows.ToList();
            }
        }
    }

    /// <summary>
    /// Opens a window and loads loadUrl in it; "http://localhost" (no port) means the app's own server, as in
    /// Electron.NET. Without X and Y, or with Center, the window is centred on the primary work area.
    /// </summary>
    public async Task<BrowserWindow> CreateWindowAsync(BrowserWindowOptions options, string loadUrl)
    {
        var width = Math.Max(options.Width, options.MinWidth);
        var height = options.Height;
        var area = Host.WorkArea;
        var center = options.Center || options.X == null || options.Y == null;
        var bounds = new Rectangle
        {
            X = center ? area.X + (area.Width - width) / 2 : options.X!.Value,
            Y = center ? area.Y + (area.Height - height) / 2 : options.Y!.Value,
            Width = width,
            Height = height
        };
        BrowserWindow window;
        lock (_host.Gate)
        {
            window = new BrowserWindow(_host, _host.NextWindowId(), options, bounds);
            _host.Windows.Add(window);
        }
        await window.WebContents.LoadURLAsync(ServerRelative(loadUrl));
        if (options.Show)
        {
            if (options.Focusable)
            {
                window.Show();
            }
            else
            {
                window.ShowInactive();
            }
        }
        return window;
    }

    private static string ServerRelative(string url)
    {
        if (Host.ServerUrl == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "localhost"
            || url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        return Host.ServerUrl.TrimEnd('/') + uri.PathAndQuery;
    }
}

public class BrowserWindow
{
    private readonly Host _host;

    internal BrowserWindow(Host host, int id, BrowserWindowOptions options, Rectangle bounds)
    {
        _host = host;
        Id = id;
        Options = options;
        Title = options.Title ?? "";
        Bounds = bounds;
        NormalBounds = bounds.Copy();
        AlwaysOnTop = options.AlwaysOnTop;
        WebContents = new WebContents(host, this);
    }

    public int Id { get; }

    public WebContents WebContents { get; }

    public event Action? OnMoved;
    public event Action? OnResize;
    public event Action? OnClose;

    internal BrowserWindowOptions Options { get; }
    internal string Title { get; set; }
    internal string Url { get; set; } = "";
    internal Rectangle Bounds { get; set; }
    /// <summary>The bounds the window has, or goes back to, when neither maximized nor full screen.</summary>
    internal Rectangle NormalBounds { get; set; }
    internal bool Visible { get; set; }
    internal bool Minimized { get; set; }
    internal bool Maximized { get; set; }
    internal bool FullScreen { get; set; }
    internal bool AlwaysOnTop { get; set; }
    internal bool IsDestroyed { get; set; }
    internal bool TabBarHighlighted { get; set; }
    internal bool DevToolsOpen { get; set; }
    internal long ZOrder { get; set; }

    public void Show()
    {
        lock (_host.Gate)
        {
            Visible = true;
            if (Options.Focusable && !IsDestroyed)
            {
                _host.SetFocus(this);
            }
        }
    }

    public void ShowInactive()
    {
        lock (_host.Gate)
        {
            Visible = true;
        }
    }

    public void Focus()
    {
        lock (_host.Gate)
        {
            if (!IsDestroyed && Options.Focusable)
            {
                _host.SetFocus(this);
            }
        }
    }

    public void SetTitle(string title)
    {
        lock (_host.Gate)
        {
            Title = title;
        }
    }

    public void SetAlwaysOnTop(bool flag)
    {
        lock (_host.Gate)
        {
            AlwaysOnTop = flag;
        }
    }

    public Task<bool> IsAlwaysOnTopAsync() => Read(() => AlwaysOnTop);

    public Task<bool> IsFocusedAsync() => Read(() => _host.Focused == this);

    public Task<bool> IsMaximizedAsync() => Read(() => Maximized);

    public Task<bool> IsMinimizedAsync() => Read(() => Minimized);

    public Task<Rectangle> GetBoundsAsync() => Read(() => Bounds.Copy());

    public void Minimize()
    {
        lock (_host.Gate)
        {
            if (Minimized || IsDestroyed)
            {
                return;
            }
            Minimized = true;
            if (_host.Focused == this)
            {
                _host.SetFocus(null);
            }
            // This method, like the other state changes, only queues an entry in PendingEvents.
            // Unlike Electron.NET, this stub's BrowserWindow has no OnMinimize, OnRestore,
            // OnMaximize or full-screen events.
            _host.PendingEvents.Add(("minimize", Id));
        }
    }

    public void Restore()
    {
        lock (_host.Gate)
        {
            if (!Minimized || IsDestroyed)
            {
                return;
            }
            Minimized = false;
            Visible = true;
            _host.PendingEvents.Add(("restore", Id));
        }
    }

    public void Maximize() => ChangeBounds(() =>
    {
        if (Maximized)
        {
            return null;
        }
        Maximized = true;
        _host.PendingEvents.Add(("maximize", Id));
        return FullScreen ? null : Host.WorkArea;
    });

    public void Unmaximize() => ChangeBounds(() =>
    {
        if (!Maximized)
        {
            return null;
        }
        Maximized = false;
        _host.PendingEvents.Add(("unmaximize", Id));
        return FullScreen ? null : NormalBounds.Copy();
    });

    public void SetFullScreen(bool flag) => ChangeBounds(() =>
    {
        if (FullScreen == flag)
        {
            return null;
        }
        FullScreen = flag;
        _host.PendingEvents.Add((flag ? "enter-full-screen" : "leave-full-screen", Id));
        return flag ? Host.DisplayBounds : Maximized ? Host.WorkArea : NormalBounds.Copy();
    });

    /// <summary>Sets the bounds; on a maximized or full-screen window they become the bounds it restores to.</summary>
    public void SetBounds(Rectangle bounds) => ChangeBounds(() =>
    {
        NormalBounds = new Rectangle { X = bounds.X, Y = bounds.Y, Width = Math.Max(bounds.Width, Options.MinWidth), Height = bounds.Height };
        return Maximized || FullScreen ? null : NormalBounds.Copy();
    });

    public void SetPosition(int x, int y) => ChangeBounds(() =>
    {
        NormalBounds = new Rectangle { X = x, Y = y, Width = NormalBounds.Width, Height = NormalBounds.Height };
        return Maximized || FullScreen ? null : NormalBounds.Copy();
    });

    public void Close() => _host.CloseWindow(this, raiseClose: true);

    /// <summary>Closes the window at once: no close event, as in Electron.</summary>
    public void Destroy() => _host.CloseWindow(this, raiseClose: false);

    internal void RaiseClose() => OnClose?.Invoke();

    private Task<T> Read<T>(Func<T> read)
    {
        lock (_host.Gate)
        {
            // This stub answers from in-memory state with an already completed task, whereas
            // Electron.NET gets the answer from the Electron process.
            return Task.FromResult(read());
        }
    }

    /// <summary>Runs a state change that may give new bounds, then raises OnMoved and OnResize as they apply.</summary>
    private void ChangeBounds(Func<Rectangle?> change)
    {
        bool moved, resized;
        lock (_host.Gate)
        {
            if (IsDestroyed)
            {
                return;
            }
            var old = Bounds;
            var next = change();
            if (next == null)
            {
                return;
            }
            Bounds = next;
            moved = next.X != old.X || next.Y != old.Y;
            resized = next.Width != old.Width || next.Height != old.Height;
        }
        if (moved)
        {
            OnMoved?.Invoke();
        }
        if (resized)
        {
            OnResize?.Invoke();
        }
    }
}

public class WebContents
{
    private readonly Host _host;
    private readonly BrowserWindow _window;

    internal WebContents(Host host, BrowserWindow window)
    {
        _host = host;
        _window = window;
    }

    public Task<string> GetUrl()
    {
        lock (_host.Gate)
        {
            return Task.FromResult(_window.Url);
        }
    }

    public Task LoadURLAsync(string url)
    {
        lock (_host.Gate)
        {
            // This stub only records the URL and completes at once, with no page load and no load
            // events, whereas Electron completes the load after the page has finished loading.
            _window.Url = url;
        }
        Host.Log($"window {_window.Id} loads {url}");
        return Task.CompletedTask;
    }

    public Task<PrinterInfo[]> GetPrintersAsync()
    {
        lock (_host.Gate)
        {
            // This stub takes the printers from the host's own list, whereas Electron asks the
            // operating system.
            return Task.FromResult(_host.Printers
                .Select(p => new PrinterInfo { Name = p.Name, DisplayName = p.DisplayName, IsDefault = p.IsDefault })
                .ToArray());
        }
    }
}
