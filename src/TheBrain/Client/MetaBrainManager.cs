using TheBrain.Core;
using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>The user's meta brain (the BrainBox, the inbox of things to file away).</summary>
public class MetaBrainManager
{
    public const string AlreadyExistsError = "Attachment already exists";

    private readonly CoreConfiguration _configuration;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MetaBrainManager(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>A new, empty inbox: one thought, the one the inbox opens at, that new items are linked to.</summary>
    public static BrainFile NewInbox(Guid brainId) => new()
    {
        Id = brainId,
        Name = "BrainBox",
        Thoughts = [new Thought { Id = Guid.NewGuid(), Name = "BrainBox" }]
    };

    /// <summary>
    /// Adds a thought named after the file or folder to the inbox, linked to its first thought, and attaches the item to it: a file
    /// is copied into the brain, a folder is attached by its path. An item of the same name already
    /// in the inbox is refused with <see cref="AlreadyExistsError"/>.
    /// </summary>
    public async Task<AttachResult> AttachFileOrFolderToInboxAsync(Guid userId, string path)
    {
        var result = new AttachResult();
        var isFile = File.Exists(path);
        if (!isFile && !Directory.Exists(path))
        {
            result.Errors.Add("File or folder not found");
            return result;
        }

        var brainId = UserMetaBrainHelper.GetBrainId(userId);
        var folder = BrainFile.GetFolder(_configuration, userId, brainId);
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));

        await _gate.WaitAsync();
        try
        {
            var brain = BrainFile.Load(folder) ?? NewInbox(brainId);
            if (brain.Attachments.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                result.Errors.Add(AlreadyExistsError);
                return result;
            }

            var thought = new Thought { Id = Guid.NewGuid(), Name = isFile ? Path.GetFileNameWithoutExtension(name) : name };
            var attachment = new Attachment
            {
                Id = Guid.NewGuid(),
                BrainId = brainId,
                SourceId = thought.Id,
                SourceEntityType = Attachment.EntityType.File,
                Type = isFile ? AttachmentType.File : AttachmentType.Url,
                Name = name
            };
            if (isFile)
            {
                attachment.Location = attachment.Id + Path.GetExtension(name);
                Directory.CreateDirectory(folder);
                File.Copy(path, Path.Combine(folder, attachment.Location));
                attachment.FileModificationDateTime = File.GetLastWriteTimeUtc(path);
            }
            else
            {
                attachment.Location = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            }

            if (brain.Thoughts.FirstOrDefault(t => t.Kind == ThoughtKind.Normal) is { } home)
                brain.Links.Add(new Link { Id = Guid.NewGuid(), ThoughtIdA = home.Id, ThoughtIdB = thought.Id });
            brain.Thoughts.Add(thought);
            brain.Attachments.Add(attachment);
            brain.Save(folder);
        }
        catch (IOException ex)
        {
            result.Errors.Add(ex.Message);
        }
        finally
        {
            _gate.Release();
        }
        return result;
    }
}

public class AttachResult
{
    public List<string> Errors { get; } = new();

    public bool IsSuccess() => Errors.Count == 0;
}
