using System.Net.Http.Json;
using Deku.Services.Platform;
using TheBrain.Client;
using TheBrain.Client.Connectors;
using TheBrain.Core;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus.Model;
using VulcanShared.Model;
using UpdateInfo = TheBrain.Core.Model.Api.UpdateInfo;

namespace Deku.Services.Deployment;

/// <summary>Release channel an update comes from.</summary>
public enum DistributionChannel
{
    PROD,
    BETA,
    INTERNAL
}

/// <summary>
/// Update workflow: look for a newer version on the channel, download it (platform part), keep it as pending and
/// apply it. An automatic check only downloads; an interactive update offers the downloaded version in the current
/// container's update dialog, and applies it when the user chooses Update.
/// </summary>
public abstract class UpdateHelperBase : IUpdateHelper
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.UpdateHelperBase");
    private readonly DekuStateManager _dekuStateManager;
    private readonly VulcanClientInfo _clientInfo;
    private readonly CoreConfiguration _coreConfiguration;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    protected readonly ILocalizer _localizer;
    protected readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly IDekuContainerLocator _dekuContainerLocator;
    private int _running;
    /// <summary>The version this run downloaded: the updater installs only that one.</summary>
    private Version? _downloadedVersion;

    protected UpdateHelperBase(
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
    {
        _dekuStateManager = dekuStateManager;
        _localizer = localizer;
        _clientInfo = clientInfo;
        _backendPlatformInfo = backendPlatformInfo;
        _coreConfiguration = coreConfiguration;
        _dekuContainerLocator = dekuContainerLocator;
    }

    public event EventHandler? OnUpdateFailed;
    public event EventHandler? OnApplyUpdateRejected;
    public event Action? OnUpdateTriggered;

    /// <summary>Whether this installer type downloads from a feed URL.</summary>
    protected virtual bool SupportsFeedUrl => false;

    protected abstract Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel);
    protected abstract Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall);

    public void BeginInteractiveUpdate(bool isUserInitiated = false)
    {
        RunAsync(interactive: true, isUserInitiated).EnableExceptionLogging("UpdateHelperBase.BeginInteractiveUpdate");
    }

    public void HandleAutomaticUpdateCheck()
    {
        RunAsync(interactive: false, isUserInitiated: false).EnableExceptionLogging("UpdateHelperBase.HandleAutomaticUpdateCheck");
    }

    /// <summary>Shows or updates the notification that reports the download.</summary>
    protected void UpdateNotificationProgress(Guid notificationId, string title, string text)
    {
        _clientInfo.AddNotification(new VenusNotification(NotificationType.Information, notificationId)
        {
            Title = title,
            Description = text
        });
    }

    private async Task RunAsync(bool interactive, bool isUserInitiated)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        Guid? notificationId = null;
        try
        {
            var settings = _dekuStateManager.AppStateSettings;
            var isExeInstall = _backendPlatformInfo.InstallerType == InstallerType.NSIS;
            var version = _downloadedVersion;

            if (version == null)
            {
                // A version left pending by an earlier run (installed since, or downloaded by that run only) is
                // looked for again; it is pending once more when this run has downloaded it.
                settings.PendingUpdateVersion = null;
                const DistributionChannel channel = DistributionChannel.PROD;
                var found = await CheckForUpdateAsync(channel);
                if (found == null)
                {
                    if (isUserInitiated)
                    {
                        _clientInfo.AddNotification(new VenusNotification(NotificationType.Information, Guid.NewGuid())
                        {
                            Title = _localizer["UpdateDialog.UpToDateTitle"],
                            Description = _localizer["UpdateDialog.UpToDate"]
                        });
                    }
                    if (interactive) OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                    return;
                }
                if (!SupportsFeedUrl)
                {
                    logger.Info(LogMessage.Create($"Version {found.Value.Version} is out; this installer type ({_backendPlatformInfo.InstallerType}) does not update itself"));
                    if (interactive) OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                    return;
                }
                notificationId = Guid.NewGuid();
                UpdateNotificationProgress(notificationId.Value, _localizer["UpdateDialog.Downloading"], "");
                if (!await DownloadUpdateAsync(found.Value.Info, found.Value.Version, isExeInstall, notificationId.Value, channel))
                    throw new InvalidOperationException($"Download of version {found.Value.Version} failed");
                version = _downloadedVersion = found.Value.Version;
                settings.PendingUpdateVersion = version.ToString();
                await settings.FlushAsync();
            }

            if (!interactive) return;
            var container = _dekuContainerLocator.Current;
            if (container == null)
            {
                // No container to offer it in (the loading page at the start): the next container's render offers it.
                OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Later (or Cancel) leaves it pending: the updater installs it when the app quits.
            container.ShowUpdateDialog(version, _localizer["UpdateDialog.Title"], _localizer["UpdateDialog.Message"], _localizer["UpdateDialog.Update"],
                isUserInitiated, isPaidUpdate: false, () => ApplyAsync(version, isExeInstall),
                () => { OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Update failed: {ex.Message}"));
            // The download's notification says that it failed.
            if (notificationId != null) UpdateNotificationProgress(notificationId.Value, _localizer["UpdateDialog.Failed"], ex.Message);
            OnUpdateFailed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>The user chose Update: the container shows the pending-update page and the version is installed.</summary>
    private async Task ApplyAsync(Version version, bool isExeInstall)
    {
        try
        {
            OnUpdateTriggered?.Invoke();
            var settings = _dekuStateManager.AppStateSettings;
            settings.PendingUpdateVersion = null;
            await settings.FlushAsync();
            if (!await ApplyUpdateAsync(version, isExeInstall))
                throw new InvalidOperationException($"Applying version {version} failed");
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Update failed: {ex.Message}"));
            OnUpdateFailed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Asks the update service for the newest version of the channel; null when this one is current.</summary>
    private async Task<(UpdateInfo Info, Version Version)?> CheckForUpdateAsync(DistributionChannel channel)
    {
        var serviceUrl = _coreConfiguration.UpdateServiceUrl;
        if (string.IsNullOrEmpty(serviceUrl)) return null;
        using var response = await http.GetAsync($"{serviceUrl}?channel={channel}");
        // No release on the channel.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<UpdateServiceAnswer>();
        if (answer == null || !Version.TryParse(answer.Version, out var latest))
            throw new InvalidOperationException($"The update service gave no version for channel {channel}");
        logger.Info(LogMessage.Create($"Channel {channel}: version {latest}, this is {_backendPlatformInfo.ApplicationVersion}"));
        if (latest <= _backendPlatformInfo.ApplicationVersion) return null;
        return (new UpdateInfo { FeedUrl = answer.FeedUrl }, latest);
    }

    /// <summary>The update service's answer: the channel's latest version and the feed it downloads from.</summary>
    private sealed class UpdateServiceAnswer
    {
        public string? Version { get; set; }
        public string? FeedUrl { get; set; }
    }
}
