using System.Collections.Concurrent;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace VulcanShared.Model;

/// <summary>Finds the brains stored on this device (one folder per brain, see <see cref="BrainFile"/>) and their attachments.</summary>
public class BrainProvider
{
    private readonly CoreConfiguration _configuration;
    private readonly ConcurrentDictionary<(Guid UserId, Guid BrainId), ExtendedBrainInfo> _cache = new();

    public BrainProvider(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>The brain, or null when the user has no such brain on this device.</summary>
    public Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId)
    {
        if (_cache.TryGetValue((userId, brainId), out var cached) && Directory.Exists(cached.FolderPath))
            return Task.FromResult<ExtendedBrainInfo?>(cached);

        var folder = BrainFile.GetFolder(_configuration, userId, brainId);
        var info = BrainFile.Load(folder)?.ToInfo(userId, folder);
        if (info != null)
            _cache[(userId, brainId)] = info;
        return Task.FromResult(info);
    }

    /// <summary>Re-reads every brain folder of the user, so brains that arrived since (remote ones included) are found.</summary>
    public Task PopulateCacheWithRemoteBrainsAsync(Guid userId)
    {
        var userFolder = BrainFile.GetUserFolder(_configuration, userId);
        foreach (var key in _cache.Keys.Where(k => k.UserId == userId))
            _cache.TryRemove(key, out _);
        if (!Directory.Exists(userFolder))
            return Task.CompletedTask;

        foreach (var folder in Directory.EnumerateDirectories(userFolder))
        {
            if (Guid.TryParse(Path.GetFileName(folder), out var brainId) && BrainFile.Load(folder) is { } brain)
                _cache[(userId, brainId)] = brain.ToInfo(userId, folder);
        }
        return Task.CompletedTask;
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
