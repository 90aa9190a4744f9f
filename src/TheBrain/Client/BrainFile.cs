/*
 * Holds one brain's whole stored state as one JSON document and converts it to the model types the
 * rest of the code uses. Load and Save read and write brain.json in a brain's folder. ToInfo and
 * ToBrainData then build the list entry and the live model from the loaded object. ToBrainData
 * hands over the same lists rather than copies, so edits made through the model change what the
 * next Save writes.
 */
using System.Text.Json;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>
/// The stored form of one brain: &lt;BrainDataDirectory&gt;/&lt;userId&gt;/&lt;brainId&gt;/brain.json, with the
/// attachment files beside it under their <see cref="Attachment.Location"/>.
/// </summary>
public class BrainFile
{
    public const string FileName = "brain.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public BrainStatus Status { get; set; }
    public BrainSettings Settings { get; set; } = new();
    public List<Thought> Thoughts { get; set; } = new();
    public List<Link> Links { get; set; } = new();
    public List<Link> LinkTypes { get; set; } = new();
    public List<Attachment> Attachments { get; set; } = new();
    public List<Guid> Pins { get; set; } = new();
    public List<CalendarEvent> Events { get; set; } = new();

    public static string GetUserFolder(CoreConfiguration configuration, Guid userId) =>
        Path.Combine(configuration.BrainDataDirectory, userId.ToString());

    public static string GetFolder(CoreConfiguration configuration, Guid userId, Guid brainId) =>
        Path.Combine(GetUserFolder(configuration, userId), brainId.ToString());

    /// <summary>Reads the brain in <paramref name="folder"/>, or null when the folder holds none.</summary>
    public static BrainFile? Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        // A folder without brain.json yields null. A file that exists but holds invalid JSON makes
        // the deserializer throw.
        if (!File.Exists(path))
            return null;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<BrainFile>(stream, JsonOptions);
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        // Writes to brain.json.tmp and then renames it over the real file, so a write that fails
        // part-way leaves the previous brain.json as it was.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Every brain built here is reported with write access for the given user.
    /// </summary>
    public ExtendedBrainInfo ToInfo(Guid userId, string folder) => new()
    {
        Id = Id,
        Name = Name,
        BrainStatus = Status,
        AccessContext = new AccessContext { UserId = userId, AccessType = AccessType.Write },
        FolderPath = folder
    };

    /// <summary>The model view of this brain; its thoughts and links point back to it.</summary>
    public BrainData ToBrainData()
    {
        var data = new BrainData
        {
            Source = new BrainSource { Uuid = Id },
            Settings = Settings,
            Thoughts = Thoughts,
            Links = Links,
            LinkTypes = LinkTypes
        };
        // The back-references are set on every call. Calling ToBrainData twice leaves the
        // thoughts, links and link types pointing to the second BrainData.
        foreach (var thought in Thoughts)
            thought.Brain = data;
        foreach (var link in Links.Concat(LinkTypes))
            link.Brain = data;
        return data;
    }
}
