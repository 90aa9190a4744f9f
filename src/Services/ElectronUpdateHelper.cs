using Deku.Services;
using Deku.Services.Deployment;
using Deku.Services.Platform;
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.Net.Http.Json;
using System.Text.Json;
using TheBrain.Client;
using TheBrain.Client.Connectors;
using TheBrain.Core;
using TheBrain.Core.Model.Api;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Model;
using UpdateInfo = TheBrain.Core.Model.Api.UpdateInfo;

namespace Dekutron.Services;

/// <summary>
/// Electron-specific implementation of auto-update logic.
/// Uses electron-updater via ElectronNET API for downloading and installing updates.
/// </summary>
public class ElectronUpdateHelper : UpdateHelperBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronUpdateHelper");

    public ElectronUpdateHelper(
        DekuStateManager dekuStateManager,
        DekuUserManager dekuUserManager,
        IClientLogic clientLogic,
        IServerLogicConnectorFactory serverLogicConnectorFactory,
        ILocalizer localizer,
        VulcanClientInfo clientInfo,
        BackendPlatformInfo backendPlatformInfo,
        IDekuContainerLocator dekuContainerLocator,
        CoreConfiguration coreConfiguration,
        IBrowserLauncher browserLauncher,
        IPlatformApp platformApp)
        : base(dekuStateManager, dekuUserManager, clientLogic, serverLogicConnectorFactory,
               localizer, clientInfo, backendPlatformInfo, dekuContainerLocator,
               coreConfiguration, browserLauncher, platformApp)
    {
        // The base class decides when to download, so the updater must not start one on its own
        // after a check.
        Electron.AutoUpdater.AutoDownload = false;
        Electron.AutoUpdater.AutoInstallOnAppQuit = true;
        // Downgrades are allowed so that switching to a channel with an older build can still
        // install it.
        Electron.AutoUpdater.AllowDowngrade = true;

        // Detect the installation type
        // MSI detection is Windows-only (Win32 registry)
        if (BackendPlatformInfo.IsWindows && DetectMsiInstallation())
        {
            // The MSI check runs first because an MSI install is also a Windows install and would
            // otherwise be classed as NSIS.
            backendPlatformInfo.InstallerType = InstallerType.MSI;
            logger.Info(LogMessage.Create("MSI installation detected — in-app download disabled, will show 'Learn More' for updates"));
        }
        else if (BackendPlatformInfo.IsWindows)
        {
            backendPlatformInfo.InstallerType = InstallerType.NSIS;
        }
        else if (OperatingSystem.IsMacOS())
        {
            backendPlatformInfo.InstallerType = InstallerType.DMG;
        }
        else if (OperatingSystem.IsLinux())
        {
            // May still come out as Unknown when none of the Linux signals fire.
            backendPlatformInfo.InstallerType = DetectLinuxInstallerType();
        }
        else
        {
            backendPlatformInfo.InstallerType = InstallerType.Unknown;
        }

        logger.Info(LogMessage.Create("ElectronUpdateHelper initialized (InstallerType: {0})", backendPlatformInfo.InstallerType));
    }

    /// <summary>
    /// Detects whether running from an AppImage, a .deb or an .rpm package.
    ///
    /// (a) APPIMAGE env var → set by the AppImage runtime (AppRun) at startup.
    /// (b) thebrain*.list files under /var/lib/dpkg/info → the .deb package is installed.
    /// (c) <c>rpm -qf &lt;ProcessPath&gt;</c> → the running process is owned by an RPM.
    ///
    /// If no signal fires this returns Unknown rather than guessing.
    /// </summary>
    private static InstallerType DetectLinuxInstallerType()
    {
        // (a) Set only by the AppImage runtime.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (!string.IsNullOrEmpty(appImage))
        {
            return InstallerType.AppImage;
        }

        // (b) dpkg keeps the file list of each installed package in /var/lib/dpkg/info/*.list,
        // so a thebrain*.list there means the .deb package is installed.
        try
        {
            var dpkgInfoDir = "/var/lib/dpkg/info";
            // A missing directory or an unreadable one (caught below) just moves on to the rpm
            // probe.
            if (Directory.Exists(dpkgInfoDir) &&
                Directory.EnumerateFiles(dpkgInfoDir, "thebrain*.list").Any())
            {
                return InstallerType.Deb;
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create("Linux installer detection: dpkg info scan skipped ({0})", ex.Message));
        }

        // (c) `rpm -qf <binary>` is rpm's ownership query; a successful answer naming
        // TheBrain means an RPM owns the running process.
        try
        {
            // ProcessPath can be null, in which case the rpm probe is skipped entirely.
            var processPath = Environment.ProcessPath ?? string.Empty;
            if (!string.IsNullOrEmpty(processPath))
            {
                var psi = new System.Diagnostics.ProcessStartInfo("rpm")
                {
                    ArgumentList = { "-qf", processPath },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                using var rpmProcess = System.Diagnostics.Process.Start(psi);
                // The probe gets at most two seconds; if rpm hangs or is not installed, detection
                // falls through to Unknown instead of blocking construction.
                if (rpmProcess != null && rpmProcess.WaitForExit(2000) && rpmProcess.ExitCode == 0)
                {
                    // Output is read only after exit, which is enough for the single short line
                    // that rpm -qf prints.
                    var owner = rpmProcess.StandardOutput.ReadToEnd().Trim();
                    if (owner.StartsWith("TheBrain", StringComparison.OrdinalIgnoreCase))
                        return InstallerType.Rpm;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create("Linux installer detection: rpm probe skipped ({0})", ex.Message));
        }

        return InstallerType.Unknown;
    }

    /// <summary>
    /// Detects if the app was installed via MSI by checking Windows registry
    /// matching TheBrain DisplayName and version.
    /// </summary>
    private bool DetectMsiInstallation()
    {
        try
        {
            var currentVersion = _backendPlatformInfo.ApplicationVersion.ToString();
            var uninstallKeyPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var keyPath in uninstallKeyPaths)
            {
                using var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                if (uninstallKey == null)
                    continue;

                // Every program in both the 64-bit and 32-bit uninstall views is scanned; the
                // first entry that passes all checks wins.
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey == null)
                        continue;

                    var displayName = subKey.GetValue("DisplayName") as string;
                    if (string.IsNullOrEmpty(displayName))
                        continue;

                    // Must match app name
                    if (!displayName.StartsWith("TheBrain", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var windowsInstaller = subKey.GetValue("WindowsInstaller");
                    var displayVersion = subKey.GetValue("DisplayVersion") as string;

                    // WindowsInstaller=1 is required for MSI
                    if (windowsInstaller is not int windowsInstallerValue || windowsInstallerValue != 1)
                        continue;

                    // Version must be present and match
                    if (string.IsNullOrEmpty(displayVersion))
                        continue;

                    // Whole version parts only: "15.1" matches 15.1.0.0, not 15.10.0.0.
                    if ((currentVersion + ".").StartsWith(displayVersion + ".") || (displayVersion + ".").StartsWith(currentVersion + "."))
                    {
                        logger.Info(LogMessage.Create("MSI installation detected: {0} v{1}", displayName, displayVersion));
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any registry failure counts as "not MSI", so the app falls back to NSIS handling.
            logger.Warn(LogMessage.Create("Failed to check MSI installation status: {0}", ex.Message));
        }

        return false;
    }

    /// <summary>
    /// Only these installer types take a feed URL; MSI, Deb, Rpm and Unknown return false.
    /// </summary>
    protected override bool SupportsFeedUrl => _backendPlatformInfo.InstallerType switch
    {
        InstallerType.NSIS or InstallerType.DMG or InstallerType.Zip or InstallerType.AppImage => true,
        _ => false
    };

    protected override async Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel)
    {
        // Get feed URL from server response
        var feedUrl = updateInfo.FeedUrl;
        if (string.IsNullOrEmpty(feedUrl))
        {
            throw new Exception($"Server did not provide a feed URL for channel: {channel}");
        }

        // Set feed URL via the host IPC hook
        var setFeedPayload = JsonSerializer.Serialize(new { feedUrl });
        var setFeedResult = await HostHookHelper.CallAsync<object>(
            "autoupdate-setFeedURL",
            TimeSpan.FromSeconds(5),
            logger,
            setFeedPayload
        );

        var success = false;
        try
        {
            // The hook reply must be a JSON object with a boolean "success"; a missing property,
            // other shape or non-boolean value all leave success false and end in the throw below.
            if (setFeedResult is JsonElement element && element.TryGetProperty("success", out var successProp))
            {
                success = successProp.GetBoolean();
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create("Failed to read setFeedResult.success: {0}", ex.Message));
        }

        if (!success)
        {
            throw new Exception($"Failed to set feed URL for channel {channel}: {feedUrl}");
        }

        logger.Info(LogMessage.Create("Feed URL set successfully: {0}", feedUrl));

        // Check for updates to populate electron-updater internal state
        // (DownloadUpdateAsync requires CheckForUpdates to be called first)
        // Enable prerelease support for non-production channels
        Electron.AutoUpdater.AllowPrerelease = channel != DistributionChannel.PROD;

        // Completed by the progress events rather than the download call, so the first of success,
        // error or download fault wins and the later calls are ignored through TrySet.
        var downloadTcs = new TaskCompletionSource<bool>();

        // Handlers are attached before the check and download so no event is lost, and they are
        // always detached in the finally block so repeated calls do not stack them.
        Electron.AutoUpdater.OnDownloadProgress += OnDownloadProgress;
        Electron.AutoUpdater.OnUpdateDownloaded += OnUpdateDownloaded;
        Electron.AutoUpdater.OnError += OnError;

        try
        {
            logger.Info(LogMessage.Create("Calling CheckForUpdatesAsync for electron-updater internal state..."));
            var checkTask = Electron.AutoUpdater.CheckForUpdatesAsync();
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            // The check task keeps running after a timeout; only the wait is abandoned.
            var checkCompleted = await Task.WhenAny(checkTask, timeoutTask);
            if (checkCompleted != checkTask)
            {
                throw new Exception($"electron-updater check timed out. Feed URL: {feedUrl}");
            }
            var checkResult = await checkTask;

            if (checkResult?.UpdateInfo == null)
            {
                throw new Exception($"electron-updater found no update for channel: {channel}");
            }

            logger.Info(LogMessage.Create("electron-updater found version {0}, starting download...", checkResult.UpdateInfo.Version));

            // Fire DownloadUpdateAsync but don't await it directly; completion is detected
            // through the OnUpdateDownloaded/OnError events.
            _ = Electron.AutoUpdater.DownloadUpdateAsync().ContinueWith(
                t => { if (t.IsFaulted) downloadTcs.TrySetException(t.Exception.InnerException ?? t.Exception); });

            // The ten-minute limit covers the whole download; progress events do not extend it.
            var downloadTimeout = Task.Delay(TimeSpan.FromMinutes(10));
            var downloadCompleted = await Task.WhenAny(downloadTcs.Task, downloadTimeout);
            if (downloadCompleted != downloadTcs.Task)
            {
                throw new Exception("Update download timed out");
            }
            await downloadTcs.Task;
            return true;
        }
        finally
        {
            // Handlers must be removed even on timeout or error, since the updater events are
            // static and would otherwise fire into a finished call.
            Electron.AutoUpdater.OnDownloadProgress -= OnDownloadProgress;
            Electron.AutoUpdater.OnUpdateDownloaded -= OnUpdateDownloaded;
            Electron.AutoUpdater.OnError -= OnError;
        }

        void OnDownloadProgress(ProgressInfo progress)
        {
            // Progress percent is shown rounded to a whole number, for example 42.7 becomes "43".
            if (progress == null) return;

            var progressText = _localizer.Format("UpdateDialog.DownloadingProgress", progress.Percent.ToString("N0"));
            UpdateNotificationProgress(notificationId, _localizer["UpdateDialog.Downloading"], progressText);

            logger.Debug(LogMessage.Create("Download progress: {0}%", progress.Percent));
        }

        void OnUpdateDownloaded(ElectronNET.API.Entities.UpdateInfo info)
        {
            logger.Info(LogMessage.Create("Update downloaded: version {0}", info?.Version ?? "unknown"));
            downloadTcs.TrySetResult(true);
        }

        void OnError(string errorMessage)
        {
            logger.Error(LogMessage.Create("Download error: {0}", errorMessage));
            downloadTcs.TrySetException(new Exception(errorMessage));
        }
    }

    protected override async Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall)
    {
        logger.Info(LogMessage.Create("Applying update: calling QuitAndInstall..."));

        // Ensure user sees the restart message before quitting
        Electron.Notification.Show(new NotificationOptions("TheBrain", _localizer["UpdateDialog.Restarting"]) { Silent = true });
        // A short pause so the notification is posted before the process quits.
        await Task.Delay(200);

        // QuitAndInstall args: isSilent, isForceRunAfter
        // NSIS (Windows) uses isSilent=true for silent install. Other platforms ignore the silent parameter.
        Electron.AutoUpdater.QuitAndInstall(true, true);
        return true;
    }
}
