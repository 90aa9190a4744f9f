using Microsoft.AspNetCore.Components;
using Dekutron.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Keza.View;
using TheBrain.Sys.Logging;
using Deku.Services;
using Deku.Services.Platform;
using VulcanShared.Model;
using Venus.Model;
using Venus.Services;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Threading.Channels;
using PrinterInfo = Venus.Model.PrinterInfo;

namespace Dekutron.Services;

/// <summary>
/// Deku bridge implementation for Electron host
/// Delegates to platform-specific services
/// </summary>
public class ElectronDekuBridge : IDekuBridge
{
    // Theme cache for system bar colors - per window (keyed by window ID)
    // Stores Keza.View.Theme converted from Deku theme via ThemeHelper.CreateKezaThemeFromDekuTheme()
    private readonly ConcurrentDictionary<int, Keza.View.Theme> _windowThemes = new();
    
    // Track dark mode state per window (keyed by window ID)
    private readonly ConcurrentDictionary<int, bool> _windowIsDark = new();
    
    /// <summary>
    /// Window-independent services; the bridge keeps no per-window state beyond the two theme and
    /// dark-mode caches.
    /// </summary>
    private readonly IClipboardService _clipboardService;
    private readonly ElectronPdfExporter _pdfExporter;
    private readonly VulcanClientInfo _clientInfo;
    private readonly ElectronTitleBarService _titleBarService;
    private readonly ElectronGlobalWebViewPoolManager _poolManager;
    private readonly ElectronWindowManager _windowManager;
    private readonly DevToolsAccessService _devToolsAccessService;
    private readonly ElectronWindowStateService _windowStateService;
    private readonly IDekuContainerLocator _dekuContainerLocator;
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(ElectronDekuBridge).FullName!);

    public ElectronDekuBridge(
        IClipboardService clipboardService,
        ElectronPdfExporter pdfExporter,
        VulcanClientInfo clientInfo,
        ElectronTitleBarService titleBarService,
        ElectronGlobalWebViewPoolManager poolManager,
        ElectronWindowManager windowManager,
        DevToolsAccessService devToolsAccessService,
        ElectronWindowStateService windowStateService,
        IDekuContainerLocator dekuContainerLocator)
    {
        _clipboardService = clipboardService;
        _pdfExporter = pdfExporter;
        _clientInfo = clientInfo;
        _titleBarService = titleBarService;
        _poolManager = poolManager;
        _windowManager = windowManager;
        _devToolsAccessService = devToolsAccessService;
        _windowStateService = windowStateService;
        _dekuContainerLocator = dekuContainerLocator;
    }

    public void ShowLicenseAgreement()
    {
        // Delegate to DekutronContainer's ShowEulaDialog method
        _dekuContainerLocator.Current?.ShowEulaDialog(true);
    }

    public void UpdateTitleBar(string title)
    {
        // Update main window title (set window title directly)
        if (!string.IsNullOrEmpty(title))
        {
            // Treats the first valid window as the main one, so with several windows only that
            // window's title changes.
            var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
            mainWindow?.SetTitle(title);
        }
    }

    public void TitleBarSettingsChanged()
    {
        // Snapshot the window list so windows opening or closing during the loop do not disturb
        // the enumeration.
        var mainWindows = ElectronWindowManager.ValidBrowserWindows.ToList();
        
        // Update each window's theme overlay colors to match title bar background
        if (OperatingSystem.IsWindows())
        {
            // Height is read once because it depends only on the user setting, not on the window.
            var titleBarHeight = GetTitleBarHeight();
            foreach (var mainWindow in mainWindows)
            {
                // Get the theme for this specific window
                _windowThemes.TryGetValue(mainWindow.Id, out var windowTheme);
                // A window with no cached theme passes null, which falls through to the fixed or
                // dark-mode colours.
                var (titleBarBgColor, titleBarSymbolColor) = GetTitleBarColors(windowTheme, mainWindow.Id);
                // Fire and forget: windows update in parallel and failures are not observed here.
                _ = _titleBarService.SetTitleBarOverlayAsync(titleBarBgColor, titleBarSymbolColor, titleBarHeight, mainWindow);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var (trafficX, trafficY) = GetTrafficLightPosition();
            foreach (var mainWindow in mainWindows)
            {
                // Traffic light offsets are the same for every window, so no per-window theme
                // lookup is needed on macOS.
                _ = _titleBarService.SetWindowButtonPositionAsync(trafficX, trafficY, mainWindow);
            }
        }

        // Notify the browser (Blazor) side about title bar height change for Z-order management
        var toolbarHeight = GetToolbarHeight();
        // Runs on every platform, including those that skip both branches above.
        _poolManager.SetToolbarHeightAsync(toolbarHeight);
    }

    /// <summary>
    /// Get the Deku/Keza toolbar height based on user's TallTitleBar setting
    /// </summary>
    private int GetToolbarHeight()
    {
        // TallTitleBar = true → 48px (matches BrainTab height), false → 32px (matches KezaTabs height)
        return _clientInfo.UserSettings.TallTitleBar ? 48 : 32;
    }

    public void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor)
    {
    }

    public async Task SetSystemBarsAsync(Keza.View.Theme? theme = null, int windowId = 0)
    {
        // If windowId is specified, update only that window
        if (windowId > 0)
        {
            // A windowId that matches no valid window does nothing and caches nothing.
            var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
            if (window != null)
            {
                await UpdateWindowSystemBarsAsync(window, theme);
            }
        }
        else
        {
            // Update all windows using their cached themes or the provided theme
            var allWindows = ElectronWindowManager.ValidBrowserWindows.ToList();
            foreach (var window in allWindows)
            {
                // A cached theme wins over the supplied one, so a new theme passed without a
                // windowId never replaces an existing cache entry.
                _windowThemes.TryGetValue(window.Id, out var windowTheme);
                // Use cached theme if available, otherwise use provided theme
                await UpdateWindowSystemBarsAsync(window, windowTheme ?? theme);
            }
        }
    }

    /// <summary>
    /// Caches the theme before applying it, so later TitleBarSettingsChanged calls reuse it even if
    /// the overlay call fails.
    /// </summary>
    private async Task UpdateWindowSystemBarsAsync(BrowserWindow window, Keza.View.Theme? theme)
    {
        // Cache theme for this window
        _windowThemes[window.Id] = theme!;

        // Platforms other than Windows and macOS only get the cache update.
        if (OperatingSystem.IsWindows())
        {
            // Update title bar colors based on window's theme
            var (titleBarBgColor, titleBarSymbolColor) = GetTitleBarColors(theme, window.Id);
            var titleBarHeight = GetTitleBarHeight();
            await _titleBarService.SetTitleBarOverlayAsync(titleBarBgColor, titleBarSymbolColor, titleBarHeight, window);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Adjust traffic lights position based on title bar height setting
            var (trafficX, trafficY) = GetTrafficLightPosition();
            await _titleBarService.SetWindowButtonPositionAsync(trafficX, trafficY, window);
        }
    }

    /// <summary>
    /// Gets the title bar height based on TallTitleBar setting
    /// </summary>
    private int GetTitleBarHeight()
    {
        // 31px inside total: 32px compact toolbar - 1px border at top
        // 47px inside total: 48px tall toolbar - 1px border at top
        return _clientInfo.UserSettings.TallTitleBar 
            ? 47 
            : 31;
    }

    /// <summary>
    /// Gets traffic light (window button) position offset based on title bar height setting
    /// </summary>
    private (int x, int y) GetTrafficLightPosition()
    {
        // Default height: trafficY = 7
        // Tall height (TallTitleBar = true): trafficY = 15
        return _clientInfo.UserSettings.TallTitleBar ? (8, 15) : (8, 7);
    }

    /// <summary>
    /// Gets the current title bar background color for the focused window (for cursor glow color)
    /// </summary>
    public async Task<string> GetCurrentTitleBarColorAsync()
    {
        // With no focused window, id 0 finds no cached theme and skips the per-window dark-mode
        // check, so the fixed dark colours come back.
        var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
        var windowId = focusedWindow?.Id ?? 0;
        _windowThemes.TryGetValue(windowId, out var windowTheme);
        var (bgColor, _) = GetTitleBarColors(windowTheme, windowId);
        return bgColor;
    }

    public void SetWindowDarkMode(int windowId, bool isDark)
    {
        // Track dark mode state for this window
        _windowIsDark[windowId] = isDark;
    }

    /// <summary>
    /// Determines title bar colors based on the selected platform title bar style,
    /// not the background-elevation logic used by SetSystemBarsAsync.
    /// </summary>
    private (string bgColor, string symbolColor) GetTitleBarColors(Keza.View.Theme? theme, int windowId = 0)
    {
        // Fixed colors matching app.css tokens
        const string darkBg = "#05080e";      // --app-background-color
        // Literal copies of the app.css tokens; keep them in step with the stylesheet.
        const string darkSymbol = "#727f98";  // --app-secondary-accent-color
        const string lightBg = "#e7e5eb";     // --app-background-color (light)
        const string lightSymbol = "#626a7b"; // --app-secondary-accent-color (light)

        // The user's title bar style decides which branch applies; the theme argument is used only
        // by the Theme style.
        var windowTheme = _clientInfo.UserSettings.DekuWindowTheme;

        // Theme: Based on website visual theme
        if (windowTheme == WindowTheme.Theme && theme is not null)
        {
            // The background is lifted to the first surface level rather than used raw, while the
            // text colour is used unchanged.
            var (sr, sg, sb) = OklchColorUtils.CalculateSurface1(
                theme.BackgroundColor.Red,
                theme.BackgroundColor.Green,
                theme.BackgroundColor.Blue);
            var bgHex = OklchColorUtils.RgbToHex(sr, sg, sb);
            var fgHex = OklchColorUtils.RgbToHex(
                theme.TextColor.Red,
                theme.TextColor.Green,
                theme.TextColor.Blue);
            return (bgHex, fgHex);
        }

        // WelreLioLight: Applies WelreLio light tokens independent of app background context
        if (windowTheme == WindowTheme.WelreLioLight)
        {
            // Light and dark styles ignore both the theme and the window's dark-mode state.
            return (lightBg, lightSymbol);
        }

        // WelreLioDark: Applies WelreLio dark tokens independent of app background context
        if (windowTheme == WindowTheme.WelreLioDark)
        {
            return (darkBg, darkSymbol);
        }

        // AppBackground: Follows the window's current visual mode
        if (windowId > 0 &&
            _windowIsDark.TryGetValue(windowId, out var isDarkForWindow) && !isDarkForWindow)
        {
            // Only a window explicitly marked light gets light colours; unknown windows and id 0
            // default to dark.
            return (lightBg, lightSymbol);
        }

        return (darkBg, darkSymbol);
    }

    /// <summary>
    /// The native drag and drop members below are no-ops for this host.
    /// </summary>
    public Task StartNativeFileDragAsync(string path, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task StartNativeFolderDragAsync(string path, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task<string?> GetDropTargetAtPositionAsync(double clientX, double clientY)
    {
        // No drop target is ever reported.
        return Task.FromResult((string?)null);
    }

    public Task HandleNativeDropAsync(string dropDataJson, string? targetInfoJson)
    {
        return Task.CompletedTask;
    }

    public Task<bool> HasImageInClipboardAsync()
    {
        return _clipboardService.HasImageAsync();
    }

    public Task<byte[]?> GetClipboardImageAsync()
    {
        return _clipboardService.GetImageAsync();
    }

    // WebView2/WebKit2GTK Custom Format Methods for Clipboard

    /// <summary>
    /// Sets clipboard data with a specific custom format
    /// </summary>
    public Task<bool> SetClipboardDataAsync(string formatId, byte[] data)
    {
        return _clipboardService.SetDataAsync(formatId, data);
    }

    /// <summary>
    /// Sets all clipboard formats simultaneously (custom format, HTML and plain text)
    /// </summary>
    public async Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string? html = null)
    {
        try
        {
            // The service takes text and html first, in a different order from this method's
            // parameters.
            return await _clipboardService.SetAllFormatsAsync(text, html, formatId, data);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard all formats: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Checks if clipboard contains the specified format
    /// </summary>
    public Task<bool> ClipboardContainsFormatAsync(string formatId)
    {
        return _clipboardService.ContainsFormatAsync(formatId);
    }

    /// <summary>
    /// Gets clipboard data for the specified format
    /// </summary>
    public Task<byte[]?> GetClipboardDataAsync(string formatId)
    {
        return _clipboardService.GetDataAsync(formatId);
    }

    // File Clipboard Methods

    public async Task<bool> HasFilesInClipboardAsync()
    {
        return await _clipboardService.HasFilesAsync();
    }

    public async Task<ClipboardFileInfo[]?> GetClipboardFilesAsync()
    {
        var filePaths = await _clipboardService.GetFilePathsAsync();
        
        // An empty list is reported as null, so callers only need a null check.
        if (filePaths == null || filePaths.Length == 0)
        {
            return null;
        }
        
        var fileInfos = new List<ClipboardFileInfo>();
        foreach (var path in filePaths)
        {
            // A path that no longer exists is reported as a file, not a folder.
            var isDirectory = Directory.Exists(path);
            fileInfos.Add(new ClipboardFileInfo(path, isDirectory));
        }
        
        return fileInfos.ToArray();
    }

    // Export Methods

    public Task<string?> ExportNotesToPdfAsync(string htmlContent, string fileName, NoteExportOptions options, IProgress<NoteExportProgress>? progress = null)
    {
        return _pdfExporter.ExportAsync(htmlContent, fileName, options, progress);
    }

    public async Task<string?> SaveTextToFileAsync(string content, string fileName, string fileExtension)
    {
        try
        {
            // The dialog attaches to the focused window; with none focused the save is abandoned
            // and null returned.
            var mainWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            if (mainWindow == null)
            {
                Logger.Error(LogMessage.Create("No window available for save dialog"));
                return null;
            }

            // Get appropriate filter name based on extension
            var ext = fileExtension.ToUpperInvariant();
            // Matching uses the upper-cased extension, so "md" and "MD" give the same filter name;
            // unknown ones become, for example, "PDF Files".
            var filterName = ext switch
            {
                "HTML" => "HTML Files",
                "HTM" => "HTML Files",
                "MD" => "Markdown Files",
                "TXT" => "Text Files",
                "JSON" => "JSON Files",
                "XML" => "XML Files",
                "CSS" => "CSS Files",
                "JS" => "JavaScript Files",
                _ => $"{fileExtension.ToUpperInvariant()} Files"
            };

            var saveDialogOptions = new SaveDialogOptions
            {
                Title = $"Save {filterName.Replace(" Files", "")}",
                DefaultPath = $"{fileName}.{fileExtension}",
                Filters = new FileFilter[]
                {
                    new FileFilter
                    {
                        Name = filterName,
                        Extensions = new[] { fileExtension }
                    }
                }
            };

            // Dialog cancellation comes back as an empty path, not an exception.
            var savePath = await Electron.Dialog.ShowSaveDialogAsync(mainWindow, saveDialogOptions);

            if (string.IsNullOrEmpty(savePath))
            {
                return null; // User cancelled
            }

            // Write the file
            await File.WriteAllTextAsync(savePath, content, Encoding.UTF8);

            // Write errors are caught below and reported as null, the same result as a cancel.
            Logger.Info(LogMessage.Create($"File saved successfully to: {savePath}"));
            return savePath;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to save file: {ex.Message}"));
            return null;
        }
    }

    // Dev Tools Access Methods

    /// <summary>
    /// Checks if dev tools access is currently enabled
    /// </summary>
    public bool IsDevToolsAccessEnabled => _devToolsAccessService.IsDevToolsEnabled;

    /// <summary>
    /// Gets time remaining for dev tools access in HH:MM:SS format
    /// </summary>
    public string DevToolsTimeRemaining => _devToolsAccessService.TimeRemaining;

    public bool TryEnableDevToolsAccess(string userEmail, string password)
    {
        return _devToolsAccessService.TryEnableDevTools(userEmail, password);
    }

    public string GenerateDevToolsPassword(string userEmail)
    {
        return DevToolsAccessService.GeneratePassword(userEmail);
    }

    /// <summary>
    /// Opens the main Deku window's dev tools via the native hook handler.
    /// Routes through Overseer's HostHooks handler which uses ElectronNET's
    /// Menu.OpenDevTools() — proven to work (the menu bar uses the same path).
    /// Direct webContents.OpenDevTools() doesn't work on Deku's localhost BrowserView.
    /// </summary>
    public async Task OpenMainWindowDevToolsAsync()
    {
        // Target the focused window. If none, send null to let Overseer use the focused window.
        var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
        // A null id is serialised as null, leaving the choice of window to the host hook.
        var targetWindowId = focusedWindow?.Id;

        var requestData = new { targetWindowId };
        var json = JsonSerializer.Serialize(requestData);
        await HostHookHelper.CallAsync<DevToolsResult>("devtools-openMainWindow", Logger, json);
    }

    /// <summary>
    /// Opens dev tools for the active BrowserView (tab 0 is Deku, tab 1 is web page).
    /// Routed through Overseer's HostHooks handler for proven window.webContents access.
    /// </summary>
    public async Task OpenActiveTabDevToolsAsync()
    {
        var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
        if (focusedWindow == null)
            return;

        // Get the active BrowserView for the focused window
        var windowPoolManager = _poolManager.GetWindowPoolManager(focusedWindow.Id);
        // No pool manager or no active slot means there is no view to inspect, so nothing is sent.
        var activeSlot = windowPoolManager?.GetActiveSlot();
        if (activeSlot == null)
            return;

        var requestData = new { browserViewId = activeSlot.BrowserViewId };
        var json = JsonSerializer.Serialize(requestData);
        await HostHookHelper.CallAsync<DevToolsResult>("devtools-openBrowserView", Logger, json);
    }

    /// <summary>
    /// Debug method to manually test lightweight window creation from JavaScript console
    /// </summary>
    public async Task TestLightweightWindowAsync()
    {
        var windowId = await _windowManager.CreateLightweightWindowAsync(
            "LightweightTestComponent",
            new Dictionary<string, object?>
            {
                { "Message", "Hello from Debug menu!" }
            },
            new LightweightWindowOptions
            {
                Width = 350,
                Height = 200,
                Frameless = false,
                Transparent = false,
                AlwaysOnTop = true,
                Resizable = false,
                Closable = true,
                Focusable = true,
                SkipTaskbar = false
            });

        // The returned window is not tracked here; it stays open until the user closes it.
        Logger.Info(LogMessage.Create($"Created test lightweight window {windowId}"));
    }

    /// <summary>
    /// Focuses the main WebView
    /// </summary>
    public Task FocusWebViewAsync()
    {
        // Focuses the first valid window, which is not necessarily the one that made the call.
        var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
        mainWindow?.Focus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a URL in the user's default external browser (Chrome, Firefox, Safari, etc.)
    /// </summary>
    public async Task<bool> OpenUrlExternallyAsync(string url)
    {
        // Only blank input is rejected; any other string goes to the shell unchecked, and true
        // only means the call returned.
        if (string.IsNullOrWhiteSpace(url))
            return false;

        await Electron.Shell.OpenExternalAsync(url);
        return true;
    }

    // Hard Print Methods

    public async Task<PrinterInfo[]> GetPrintersAsync()
    {
        try
        {
            var mainWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            if (mainWindow == null)
            {
                Logger.Error(LogMessage.Create("No window available for getting printers"));
                return Array.Empty<PrinterInfo>();
            }

            // Printers are listed through the focused window's web contents, so none are returned
            // when no window has focus.
            var printers = await mainWindow.WebContents.GetPrintersAsync();

            if (printers == null || printers.Length == 0)
            {
                return Array.Empty<PrinterInfo>();
            }

            // Map Electron PrinterInfo to our PrinterInfo
            return printers.Select(p => new PrinterInfo
            {
                Name = p.Name ?? "",
                DisplayName = string.IsNullOrEmpty(p.DisplayName) ? (p.Name ?? "") : p.DisplayName,
                IsDefault = p.IsDefault
            }).ToArray();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to get printers: {ex.Message}"));
            return Array.Empty<PrinterInfo>();
        }
    }

    /// <summary>
    /// Errors and a false or null result from the host all come back as false; only the error text
    /// is logged.
    /// </summary>
    public async Task<bool> PrintNotesAsync(string htmlContent, NotePrintOptions options)
    {
        try
        {
            // Print dialogs can take a significant amount of time to appear
            // especially when sent from a modal dialog context
            // Set timeout to 60 seconds
            var printTimeout = TimeSpan.FromSeconds(60);
            
            // Serialize options as JSON to pass to Node.js
            var optionsJson = JsonSerializer.Serialize(new
            {
                printerName = options.PrinterName,
                pageSize = options.PageSize ?? "Letter",
                landscape = options.Landscape,
                marginTop = options.MarginTop,
                marginRight = options.MarginRight,
                marginBottom = options.MarginBottom,
                marginLeft = options.MarginLeft,
                scale = options.Scale,
                printBackground = options.PrintBackground,
                color = options.Color,
                copies = options.Copies
            });

            // The longer timeout lets the print dialog appear from a modal context without the
            // call failing.
            var result = await HostHookHelper.CallAsync<PrintResult>("print-notes", printTimeout, Logger, htmlContent, optionsJson);

            if (result?.Success == true)
            {
                Logger.Info(LogMessage.Create("Print job submitted successfully"));
                return true;
            }
            else if (!string.IsNullOrEmpty(result?.Error))
            {
                Logger.Error(LogMessage.Create($"Print error: {result.Error}"));
            }

            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to print: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Opens the lightweight splash window for preview purposes.
    /// Only used when --splash-preview command line argument is present.
    /// </summary>
    public async Task OpenSplashWindowAsync()
    {
        // Resolve splash.html — prefer Hydra's .electron/ dir (always available) then fall back to AppContext.BaseDirectory
        var hydraPath = Path.Combine(AppContext.BaseDirectory, ".electron", "splash.html");
        var localPath = Path.Combine(AppContext.BaseDirectory, "splash.html");

        // The .electron copy wins when both files exist.
        var splashPath = new[] { hydraPath, localPath }.FirstOrDefault(File.Exists);

        if (splashPath == null)
        {
            Logger.Error(LogMessage.Create($"OpenSplashWindow: splash.html not found (looked in: {hydraPath}, {localPath})"));
            return;
        }

        var windowOptions = new BrowserWindowOptions
        {
            Width = 800,
            Height = 600,
            Center = true,
            Transparent = true,
            Frame = false,
            Resizable = false,
            AlwaysOnTop = true,
            Show = true,
            Title = "WelreLio Splash (preview)",
            IsRunningBlazor = false
        };

        // The window starts on localhost and is then pointed at the splash file through its file
        // URI.
        var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");
        await window.WebContents.LoadURLAsync(new Uri(splashPath).AbsoluteUri);
        window.Show();
    }

    public async Task ToggleAlwaysOnTopAsync()
    {
        var window = await ElectronWindowManager.GetFocusedWindowAsync();
        if (window != null)
        {
            // Reads the live state rather than a cached one, so the toggle stays correct if
            // something else changed it.
            var isOnTop = await window.IsAlwaysOnTopAsync();
            var newState = !isOnTop;
            window.SetAlwaysOnTop(newState);

            // Persist to window state
            _windowStateService.SetAlwaysOnTop(window.Id, newState);
            // Persisting right away keeps the new state across restarts.
            _windowManager.PersistApplicationState();
        }
    }

    /// <summary>
    /// Helper class for dev tools command results
    /// </summary>
    private class DevToolsResult
    {
        /// <summary>
        /// Shape of the JSON reply from the host hook; property names must match it.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Helper class for print results from Node.js
    /// </summary>
    private class PrintResult
    {
        /// <summary>
        /// Shape of the print reply from the host; Error is logged only when Success is not true.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
}
