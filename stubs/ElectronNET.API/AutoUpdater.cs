// Stand-in for the Electron host (Electron.NET API): the auto-updater, reading a local feed.
//
// The feed is the URL given through the "autoupdate-setFeedURL" host hook: a path or file:// URL of a JSON file,
// or of a folder holding "latest.json". The file names the latest version and its installer:
//
//     { "version": "2.1.0", "path": "Dekutron-2.1.0.AppImage" }
//
// "path" is absolute or relative to the feed file's folder. A version with a "-label" is a prerelease, offered only
// when AllowPrerelease is set. The app's version is the entry assembly's.

using System.Reflection;
using System.Text.Json;
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class AutoUpdater
{
    private readonly Host _host;
    private (string Version, string Installer)? _offered;
    private (string Version, string File)? _downloaded;

    internal AutoUpdater(Host host) => _host = host;

    public bool AutoDownload { get; set; } = true;
    public bool AutoInstallOnAppQuit { get; set; } = true;
    public bool AllowDowngrade { get; set; }
    public bool AllowPrerelease { get; set; }

    public event Action<ProgressInfo>? OnDownloadProgress;
    public event Action<UpdateInfo>? OnUpdateDownloaded;
    public event Action<string>? OnError;

    internal string? FeedUrl { get; set; }

    /// <summary>Reads the feed; its version is an update when newer than the app's (or just different, with AllowDowngrade).</summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var feedFile = FeedFile();
            using var feed = JsonDocument.Parse(await File.ReadAllTextAsync(feedFile));
            var version = feed.RootElement.GetProperty("version").GetString() ?? "";
            var installer = Path.GetFullPath(feed.RootElement.GetProperty("path").GetString() ?? "", Path.GetDirectoryName(feedFile)!);
            var appVersion = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
            var dash = version.IndexOf('-');
            var core = dash < 0 ? version : version[..dash];
            if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var offered))
            {
                throw new InvalidDataException($"the feed's version '{version}' is not a version");
            }
            var order = Normalize(offered).CompareTo(appVersion);
            var isUpdate = (dash < 0 || AllowPrerelease) && (order > 0 || (AllowDowngrade && order != 0));
            _offered = isUpdate ? (version, installer) : null;
            Host.Log($"update check: the feed offers {version}, the app is {appVersion}: {(isUpdate ? "an update" : "no update")}");
            if (isUpdate && AutoDownload)
            {
                _ = DownloadUpdateAsync();
            }
            return new UpdateCheckResult { UpdateInfo = isUpdate ? new UpdateInfo { Version = version } : null };
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
            throw;
        }
    }

    /// <summary>Copies the offered installer to a temp folder, raising progress, then OnUpdateDownloaded; returns the copy's path.</summary>
    public async Task<string> DownloadUpdateAsync()
    {
        try
        {
            var (version, installer) = _offered ?? throw new InvalidOperationException("no update to download: check for updates first");
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "electron-stand-in-updates")).FullName;
            var target = Path.Combine(folder, Path.GetFileName(installer));
            await using (var source = File.OpenRead(installer))
            await using (var copy = File.Create(target))
            {
                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await copy.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    OnDownloadProgress?.Invoke(new ProgressInfo { Percent = done * 100.0 / source.Length });
                }
                if (source.Length == 0)
                {
                    OnDownloadProgress?.Invoke(new ProgressInfo { Percent = 100 });
                }
            }
            _downloaded = (version, target);
            Host.Log($"update {version} downloaded to {target}");
            OnUpdateDownloaded?.Invoke(new UpdateInfo { Version = version });
            return target;
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
            throw;
        }
    }

    /// <summary>Records the request to install the downloaded update, then quits the app.</summary>
    public void QuitAndInstall(bool isSilent, bool isForceRunAfter)
    {
        if (_downloaded == null)
        {
            OnError?.Invoke("no update has been downloaded");
            return;
        }
        lock (_host.Gate)
        {
            _host.InstallRequest = new InstallRequest(_downloaded.Value.File, isSilent, isForceRunAfter);
        }
        Host.Log($"installs {_downloaded.Value.File} (silent: {isSilent}, run after: {isForceRunAfter}) and quits");
        _host.App.Quit();
    }

    /// <summary>Called as the app quits: a downloaded update is installed when AutoInstallOnAppQuit is set.</summary>
    internal void InstallOnQuit()
    {
        lock (_host.Gate)
        {
            if (!AutoInstallOnAppQuit || _downloaded == null || _host.InstallRequest != null)
            {
                return;
            }
            _host.InstallRequest = new InstallRequest(_downloaded.Value.File, true, false);
        }
        Host.Log($"installs {_downloaded.Value.File} as the app quits");
    }

    private string FeedFile()
    {
        var feed = FeedUrl ?? throw new InvalidOperationException("no feed URL has been set");
        var path = feed;
        if (Uri.TryCreate(feed, UriKind.Absolute, out var uri))
        {
            path = uri.IsFile ? uri.LocalPath : throw new InvalidOperationException($"the stand-in reads local feeds only, not {feed}");
        }
        return Directory.Exists(path) ? Path.Combine(path, "latest.json") : path;
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
