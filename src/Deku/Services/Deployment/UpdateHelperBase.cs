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
/// apply it. An automatic check only downloads; the user starts the apply (interactive update).
/// </summary>
public abstract class UpdateHelperBase : IUpdateHelper
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.UpdateHelperBase");
    private readonly DekuStateManager _dekuStateManager;
    private readonly VulcanClientInfo _clientInfo;
    private readonly IPlatformApp _platformApp;
    protected readonly ILocalizer _localizer;
    protected readonly BackendPlatformInfo _backendPlatformInfo;
    private int _running;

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
        _platformApp = platformApp;
    }

    public event EventHandler? OnUpdateFailed;
    public event EventHandler? OnApplyUpdateRejected;
    public event Action? OnUpdateTriggered;

    /// <summary>Whether this installer type downloads from a feed URL.</summary>
    protected virtual bool SupportsFeedUrl => false;

    protected abstract Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel);
    protected abstract Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall);

    public void BeginInteractiveUpdate()
    {
        OnUpdateTriggered?.Invoke();
        RunAsync(interactive: true).EnableExceptionLogging("UpdateHelperBase.BeginInteractiveUpdate");
    }

    public void HandleAutomaticUpdateCheck()
    {
        RunAsync(interactive: false).EnableExceptionLogging("UpdateHelperBase.HandleAutomaticUpdateCheck");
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

    private async Task RunAsync(bool interactive)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            var settings = _dekuStateManager.AppStateSettings;
            var isExeInstall = _backendPlatformInfo.InstallerType == InstallerType.NSIS;
            Version.TryParse(settings.PendingUpdateVersion, out var version);

            if (version == null || version <= _backendPlatformInfo.ApplicationVersion)
            {
                const DistributionChannel channel = DistributionChannel.PROD;
                var found = await CheckForUpdateAsync(channel);
                if (found == null || !SupportsFeedUrl)
                {
                    if (interactive) OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                    return;
                }
                var notificationId = Guid.NewGuid();
                UpdateNotificationProgress(notificationId, _localizer["UpdateDialog.Downloading"], "");
                if (!await DownloadUpdateAsync(found.Value.Info, found.Value.Version, isExeInstall, notificationId, channel))
                    throw new InvalidOperationException($"Download of version {found.Value.Version} failed");
                version = found.Value.Version;
                settings.PendingUpdateVersion = version.ToString();
                await settings.FlushAsync();
            }

            if (!interactive) return;
            // An app that was not installed by its installer cannot replace itself.
            if (!_platformApp.IsPackaged)
            {
                logger.Info(LogMessage.Create($"Update {version} not applied: the app is not packaged"));
                OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                return;
            }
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
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>Asks the update service for the newest version of the channel; null when this one is current.</summary>
    private Task<(UpdateInfo Info, Version Version)?> CheckForUpdateAsync(DistributionChannel channel) =>
        throw new NotImplementedException("platform");
}
