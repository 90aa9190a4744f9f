using System.Collections.Concurrent;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace VulcanShared.Model;

/// <summary>Finds the brains stored on this device (one folder per brain, see <see cref="BrainFile"/>) and their attachments.</summary>
public class BrainProvider
{
    private readonly CoreConfiguration _configuration;
    private readonly IClientLogic _clientLogic;
    private readonly ConcurrentDictionary<(Guid UserId, Guid BrainId), ExtendedBrainInfo> _cache = new();

    public BrainProvider(CoreConfiguration configuration, IClientLogic clientLogic)
    {
        _configuration = configuration;
        _clientLogic = clientLogic;
    }

    /// <summary>
    /// The brain, or null when the user has no such brain on this device nor, as far as the last
    /// <see cref="PopulateCacheWithRemoteBrainsAsync"/> found, on the server (a <see cref="BrainStatus.Remote"/> brain).
    /// </summary>
    public Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId)
    {
        _cache.TryGetValue((userId, brainId), out var cached);
        if (cached != null && cached.BrainStatus != BrainStatus.Remote && Directory.Exists(cached.FolderPath))
            return Task.FromResult<ExtendedBrainInfo?>(cached);

        var folder = BrainFile.GetFolder(_configuration, userId, brainId);
        var info = BrainFile.Load(folder)?.ToInfo(userId, folder);
        if (info != null)
            _cache[(userId, brainId)] = info;
        return Task.FromResult(info ?? (cached?.BrainStatus == BrainStatus.Remote ? cached : null));
    }

    /// <summary>
    /// Re-reads every brain folder of the user, so brains that arrived since are found, and adds the brains the
    /// server keeps for the user that are not on this device, as <see cref="BrainStatus.Remote"/>.
    /// </summary>
    public async Task PopulateCacheWithRemoteBrainsAsync(Guid userId)
    {
        var userFolder = BrainFile.GetUserFolder(_configuration, userId);
        foreach (var key in _cache.Keys.Where(k => k.UserId == userId))
            _cache.TryRemove(key, out _);

        if (Directory.Exists(userFolder))
        {
            foreach (var folder in Directory.EnumerateDirectories(userFolder))
            {
                if (Guid.TryParse(Path.GetFileName(folder), out var brainId) && BrainFile.Load(folder) is { } brain)
                    _cache[(userId, brainId)] = brain.ToInfo(userId, folder);
            }
        }

        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
        foreach (var remote in await connector.GetBrainsAsync())
        {
            // A remote brain's folder is where it will be kept once it is fetched.
            _cache.TryAdd((userId, remote.Id), new ExtendedBrainInfo
            {
                Id = remote.Id,
                Name = remote.Name,
                BrainStatus = BrainStatus.Remote,
                AccessContext = new AccessContext { UserId = userId, AccessType = AccessType.Read },
                FolderPath = BrainFile.GetFolder(_configuration, userId, remote.Id)
            });
        }
    }

    /// <summary>The user's brains found by the last <see cref="PopulateCacheWithRemoteBrainsAsync"/>, by name.</summary>
    public List<ExtendedBrainInfo> GetUserBrains(Guid userId) =>
        _cache.Where(e => e.Key.UserId == userId).Select(e => e.Value).OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid attachmentId) =>
        FindAttachmentAsync(userId, brainId, a => a.Id == attachmentId);

    /// <summary>The attachment of <paramref name="sourceId"/> stored at <paramref name="path"/> (its location).</summary>
    public Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid sourceId, string? path) =>
        FindAttachmentAsync(userId, brainId, a => a.SourceId == sourceId && a.Location == path);

    /// <summary>The attachment an HTML note refers to by its file name.</summary>
    public Task<Attachment?> GetAttachmentForHtmlNoteImageRequestAsync(Guid userId, Guid brainId, string fileName) =>
        FindAttachmentAsync(userId, brainId, a => string.Equals(Path.GetFileName(a.Location), fileName, StringComparison.OrdinalIgnoreCase));

    public Task<Attachment?> GetIconAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid sourceId) =>
        FindAttachmentAsync(userId, brainId, a => a.SourceId == sourceId && a.SourceEntityType == Attachment.EntityType.IconAttachment);

    private Task<Attachment?> FindAttachmentAsync(Guid userId, Guid brainId, Func<Attachment, bool> match)
    {
        var brain = BrainFile.Load(BrainFile.GetFolder(_configuration, userId, brainId));
        return Task.FromResult(brain?.Attachments.FirstOrDefault(match));
    }
}
