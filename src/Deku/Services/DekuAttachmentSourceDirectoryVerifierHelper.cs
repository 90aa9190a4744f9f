using System.Collections.Concurrent;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared;

namespace Deku.Services;

/// <summary>Watches the folders that hold brain attachments.</summary>
public interface IAttachmentSourceDirectoryVerifierHelper
{
    Task StartAsync();
}

/// <summary>Checks the attachment folders of the brains; registered for the platform, resolved by type.</summary>
public class DekuAttachmentSourceDirectoryVerifier
{
}

/// <summary>
/// While a brain page is open, watches its brain's folder (<c>&lt;BrainDataDirectory&gt;/&lt;userId&gt;/&lt;brainId&gt;</c>)
/// for attachment files that are added, changed or removed outside the app.
/// </summary>
public class DekuAttachmentSourceDirectoryVerifierHelper : IAttachmentSourceDirectoryVerifierHelper
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuAttachmentSourceDirectoryVerifierHelper");
    private readonly CoreConfiguration _coreConfiguration;
    private readonly ConcurrentDictionary<IInteractionContext, (Guid BrainId, FileSystemWatcher Watcher)> _watchers = new();

    public DekuAttachmentSourceDirectoryVerifierHelper(CoreConfiguration coreConfiguration)
    {
        _coreConfiguration = coreConfiguration;
    }

    public bool IsStarted { get; private set; }

    public Task StartAsync()
    {
        Directory.CreateDirectory(_coreConfiguration.BrainDataDirectory);
        IsStarted = true;
        return Task.CompletedTask;
    }

    public Task BeginMonitoringBrainPageAsync(IInteractionContext brainPage)
    {
        var brain = brainPage.Brain;
        if (!IsStarted || brain == null) return Task.CompletedTask;
        if (_watchers.TryGetValue(brainPage, out var current) && current.BrainId == brain.Id) return Task.CompletedTask;

        StopMonitoringBrainPage(brainPage);
        var folder = Path.Combine(_coreConfiguration.BrainDataDirectory, brain.AccessContext.UserId.ToString(), brain.Id.ToString());
        if (!Directory.Exists(folder)) return Task.CompletedTask;

        var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
        watcher.Created += OnChanged;
        watcher.Changed += OnChanged;
        watcher.Deleted += OnChanged;
        watcher.Renamed += OnChanged;
        watcher.EnableRaisingEvents = true;
        _watchers[brainPage] = (brain.Id, watcher);
        return Task.CompletedTask;
    }

    public void StopMonitoringBrainPage(IInteractionContext brainPage)
    {
        if (_watchers.TryRemove(brainPage, out var entry)) entry.Watcher.Dispose();
    }

    /// <summary>After the brain view rendered: watch the brain it shows now.</summary>
    public Task HandlePlexRenderCompleteAsync(IInteractionContext brainPage, bool monitor) =>
        monitor ? BeginMonitoringBrainPageAsync(brainPage) : Task.CompletedTask;

    /// <summary>After the page switched or reloaded its brain: move the watch to that brain.</summary>
    public Task HandleBrainPageUpdatedAsync(IInteractionContext brainPage, bool monitor) =>
        monitor ? BeginMonitoringBrainPageAsync(brainPage) : Task.CompletedTask;

    private static void OnChanged(object sender, FileSystemEventArgs e)
    {
        logger.Info(LogMessage.Create($"Attachment folder change: {e.ChangeType} {e.FullPath}"));
    }
}
