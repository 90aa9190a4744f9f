// Stand-in for the brain sync server: the server-side brains are folders under a local folder named by a setting,
// <folder>/<userId>/<brainId>/ holding brain.json and its files, as the app keeps them on the device.

using System.Text.Json;

namespace SyncServer;

/// <summary>A brain the server keeps for a user.</summary>
public record ServerBrain(Guid Id, string Name, DateTime LastChangedUtc);

/// <summary>
/// The server side of sync: lists a user's brains, hands out a copy of one (download) and takes a device's copy
/// (upload). A brain is a folder whose brain.json names it.
/// </summary>
public class ServerBrainStore
{
    public const string BrainFileName = "brain.json";
    public const string ThumbnailFileName = "thumbnail.png";

    private readonly string _folder;

    public ServerBrainStore(string folder)
    {
        _folder = folder;
    }

    public IReadOnlyList<ServerBrain> ListBrains(Guid userId)
    {
        var userFolder = Path.Combine(_folder, userId.ToString());
        if (!Directory.Exists(userFolder))
            return [];
        var brains = new List<ServerBrain>();
        foreach (var folder in Directory.EnumerateDirectories(userFolder))
        {
            var file = Path.Combine(folder, BrainFileName);
            if (Guid.TryParse(Path.GetFileName(folder), out var id) && File.Exists(file))
                brains.Add(new ServerBrain(id, ReadName(file), File.GetLastWriteTimeUtc(file)));
        }
        return brains;
    }

    /// <summary>When the server's copy last changed, or null when the server has no such brain.</summary>
    public DateTime? GetLastChangedUtc(Guid userId, Guid brainId)
    {
        var file = Path.Combine(BrainFolder(userId, brainId), BrainFileName);
        return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null;
    }

    /// <summary>Copies the server's brain into <paramref name="targetFolder"/>; false when the server has no such brain.</summary>
    public bool Download(Guid userId, Guid brainId, string targetFolder)
    {
        var source = BrainFolder(userId, brainId);
        if (!File.Exists(Path.Combine(source, BrainFileName)))
            return false;
        CopyFolder(source, targetFolder);
        return true;
    }

    /// <summary>Makes the device's copy in <paramref name="sourceFolder"/> the server's copy.</summary>
    public void Upload(Guid userId, Guid brainId, string sourceFolder)
    {
        if (!File.Exists(Path.Combine(sourceFolder, BrainFileName)))
            throw new FileNotFoundException("The folder holds no brain.", Path.Combine(sourceFolder, BrainFileName));
        CopyFolder(sourceFolder, BrainFolder(userId, brainId));
    }

    /// <summary>The brain's thumbnail file on the server, or null when it has none.</summary>
    public string? GetThumbnailPath(Guid userId, Guid brainId)
    {
        var path = Path.Combine(BrainFolder(userId, brainId), ThumbnailFileName);
        return File.Exists(path) ? path : null;
    }

    private string BrainFolder(Guid userId, Guid brainId) => Path.Combine(_folder, userId.ToString(), brainId.ToString());

    private static string ReadName(string file)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(file));
        return document.RootElement.TryGetProperty("Name", out var name) ? name.GetString() ?? "" : "";
    }

    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }
}
