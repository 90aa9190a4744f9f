using System.Collections.Concurrent;
using TheBrain.Core.Model;

namespace VulcanShared.Util;

/// <summary>What a temporary download id stands for: a file on disk or a brain attachment.</summary>
public class DownloadTarget
{
    public string? Path { get; init; }
    public Attachment? Attachment { get; init; }
}

/// <summary>Temporary ids under which a client's files are offered at /file-download and /file-display.</summary>
public class FileDownloadManager
{
    private readonly ConcurrentDictionary<(Guid ClientId, Guid TempId), DownloadTarget> _targets = new();

    /// <summary>Registers a target and returns the temporary id to request it by.</summary>
    public Guid AddDownloadTarget(Guid clientId, DownloadTarget target)
    {
        var tempId = Guid.NewGuid();
        _targets[(clientId, tempId)] = target;
        return tempId;
    }

    public DownloadTarget? GetDownloadTarget(Guid clientId, Guid tempId) =>
        _targets.TryGetValue((clientId, tempId), out var target) ? target : null;
}
