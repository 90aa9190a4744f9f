using System.Globalization;
using TheBrain.Core.Model;
using TheBrain.Core.Response;

namespace TheBrain.Client;

/// <summary>
/// An open brain: reads its thoughts, types, tags, links, pins and attachments and applies changes,
/// each saved to the brain's file at once.
/// </summary>
public class BrainContext
{
    private readonly object _gate = new();
    private readonly ExtendedBrainInfo _info;
    private readonly BrainFile _file;
    private readonly BrainData _data;
    private readonly List<UndoRedoItem> _undoItems = new();
    private readonly List<UndoRedoItem> _redoItems = new();

    /// <summary>Opens the brain stored in <see cref="ExtendedBrainInfo.FolderPath"/>; a folder without a brain starts an empty one.</summary>
    public BrainContext(ExtendedBrainInfo info)
    {
        _info = info;
        _file = BrainFile.Load(info.FolderPath) ?? new BrainFile { Id = info.Id, Name = info.Name, Status = info.BrainStatus };
        _data = _file.ToBrainData();
        BrainGraph = new BrainGraph(_data);
    }

    public ExtendedBrainInfo BrainInfo => _info;

    public BrainGraph BrainGraph { get; }

    public BrainSettings BrainSettings => _data.Settings;

    /// <summary>Raised when a thought or link is about to become the active one.</summary>
    public event EventHandler<ActivatingEventArgs>? ActivatingThought;

    public void ActivateThought(Guid thoughtId) =>
        ActivatingThought?.Invoke(this, new ActivatingEventArgs(EntityType.Thought, thoughtId));

    // Types

    public Task SetTypeAsync(Guid thoughtId, string typeName, bool autoCapitalize) =>
        SetSelectionTypeAsync([thoughtId], typeName, autoCapitalize);

    public Task SetTypeAsync(Guid thoughtId, Guid typeId) => SetSelectionTypeAsync([thoughtId], typeId);

    public Task ClearThoughtTypeAsync(Guid thoughtId) => ClearSelectionTypeAsync([thoughtId]);

    public Task SetSelectionTypeAsync(List<Guid> thoughtIds, string typeName, bool autoCapitalize) =>
        ChangeAsync("Set Type", thoughtIds, () =>
        {
            var type = FindOrCreate(ThoughtKind.Type, typeName, autoCapitalize);
            foreach (var thought in Find(thoughtIds))
                thought.TypeId = type.Id;
        });

    public Task SetSelectionTypeAsync(List<Guid> thoughtIds, Guid typeId) =>
        ChangeAsync("Set Type", thoughtIds, () =>
        {
            RequireKind(typeId, ThoughtKind.Type);
            foreach (var thought in Find(thoughtIds))
                thought.TypeId = typeId;
        });

    public Task ClearSelectionTypeAsync(List<Guid> thoughtIds) =>
        ChangeAsync("Clear Type", thoughtIds, () =>
        {
            foreach (var thought in Find(thoughtIds))
                thought.TypeId = null;
        });

    // Tags

    public Task SetTagAsync(Guid thoughtId, string tagName, bool autoCapitalize) =>
        SetSelectionTagAsync([thoughtId], tagName, autoCapitalize);

    public Task SetTagAsync(Guid thoughtId, Guid tagId) => SetSelectionTagAsync([thoughtId], tagId);

    public Task RemoveTagAsync(Guid thoughtId, Guid tagId) => RemoveSelectionTagAsync([thoughtId], tagId);

    public Task SetSelectionTagAsync(List<Guid> thoughtIds, string tagName, bool autoCapitalize) =>
        ChangeAsync("Add Tag", thoughtIds, () =>
        {
            var tag = FindOrCreate(ThoughtKind.Tag, tagName, autoCapitalize);
            AddTag(thoughtIds, tag.Id);
        });

    public Task SetSelectionTagAsync(List<Guid> thoughtIds, Guid tagId) =>
        ChangeAsync("Add Tag", thoughtIds, () =>
        {
            RequireKind(tagId, ThoughtKind.Tag);
            AddTag(thoughtIds, tagId);
        });

    public Task RemoveSelectionTagAsync(List<Guid> thoughtIds, Guid tagId) =>
        ChangeAsync("Remove Tag", thoughtIds, () =>
        {
            foreach (var thought in Find(thoughtIds))
                thought.TagIds.Remove(tagId);
        });

    // Links

    public Task SetLinkTypeAsync(Guid linkId, Guid linkTypeId) =>
        ChangeAsync("Set Link Type", [linkId], () =>
        {
            var link = _data.Links.FirstOrDefault(l => l.Id == linkId)
                ?? throw new KeyNotFoundException($"Link {linkId} not found.");
            if (linkTypeId != Guid.Empty && _data.LinkTypes.All(t => t.Id != linkTypeId))
                throw new KeyNotFoundException($"Link type {linkTypeId} not found.");
            link.TypeId = linkTypeId;
        }, EntityType.Link);

    // Notes

    public Task SetNotesAsync(Guid thoughtId, string notes) =>
        ChangeAsync("Edit Notes", [thoughtId], () =>
        {
            var thought = _data.FindThought(thoughtId) ?? throw new KeyNotFoundException($"Thought {thoughtId} not found.");
            thought.Notes = notes;
        });

    // Reading

    /// <summary>The thought the brain opens at when no thought is named: its first normal thought.</summary>
    public Guid? GetHomeThoughtId()
    {
        lock (_gate)
            return _data.Thoughts.FirstOrDefault(t => t.Kind == ThoughtKind.Normal && !t.IsQuark)?.Id;
    }

    public Link? FindLink(Guid linkId)
    {
        lock (_gate)
            return _data.Links.FirstOrDefault(l => l.Id == linkId);
    }

    public CalendarEvent? FindCalendarEvent(Guid eventId)
    {
        lock (_gate)
            return _file.Events.FirstOrDefault(e => e.Id == eventId);
    }

    /// <summary>The thought with its tags and, when asked, the thoughts linked to it (at most <paramref name="maxLinked"/>).</summary>
    public Task<DataResponse<ThoughtGraph>> GetThoughtGraphAsync(Guid thoughtId, bool includeLinked = false, int? maxLinked = null)
    {
        lock (_gate)
        {
            var thought = _data.FindThought(thoughtId);
            var graph = new ThoughtGraph { ActiveThought = thought };
            if (thought != null)
            {
                graph.Tags = thought.TagIds.Select(_data.FindThought).OfType<Thought>().ToList();
                if (includeLinked)
                {
                    var linked = _data.Links
                        .Where(l => l.ThoughtIdA == thoughtId || l.ThoughtIdB == thoughtId)
                        .Select(l => _data.FindThought(l.ThoughtIdA == thoughtId ? l.ThoughtIdB : l.ThoughtIdA))
                        .OfType<Thought>();
                    graph.Linked = (maxLinked is { } max ? linked.Take(max) : linked).ToList();
                }
            }
            return Task.FromResult(new DataResponse<ThoughtGraph>(graph));
        }
    }

    public Task<ItemResponse<List<Thought>>> GetAllAvailableTagsAsync()
    {
        lock (_gate)
            return Task.FromResult(new ItemResponse<List<Thought>> { Item = OfKind(ThoughtKind.Tag).ToList() });
    }

    /// <summary>The thought types under an unnamed root, sub-types under the type they are typed with.</summary>
    public Task<ItemResponse<TreeNode<Thought>>> GetTypeHierarchyAsync(EntityTypes entityType, bool lite)
    {
        if (entityType != EntityTypes.Thought)
            throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Link type hierarchies are held by the brain data.");
        lock (_gate)
            return Task.FromResult(new ItemResponse<TreeNode<Thought>> { Item = BuildTree(ThoughtKind.Type) });
    }

    public Task<TypeTree<Thought>> GetThoughtTypeTreeAsync()
    {
        lock (_gate)
            return Task.FromResult(new TypeTree<Thought>(BuildTree(ThoughtKind.Type)));
    }

    public Task<TypeTree<Thought>> GetThoughtTagTreeAsync()
    {
        lock (_gate)
            return Task.FromResult(new TypeTree<Thought>(BuildTree(ThoughtKind.Tag)));
    }

    public Task<TypeTree<Link>> GetLinkTypeTreeAsync()
    {
        lock (_gate)
        {
            var root = new TreeNode<Link>(new Link { Brain = _data });
            root.Children.AddRange(_data.LinkTypes.Select(t => new TreeNode<Link>(t)));
            return Task.FromResult(new TypeTree<Link>(root));
        }
    }

    public Task<List<Thought>> GetPinsAsync()
    {
        lock (_gate)
            return Task.FromResult(_file.Pins.Select(_data.FindThought).OfType<Thought>().ToList());
    }

    /// <summary>The attachments of <paramref name="sourceId"/> of the given kind; metadata images only when asked.</summary>
    public Task<ItemResponse<List<Attachment>>> GetTopLevelAttachmentsAsync(Guid sourceId, Attachment.EntityType entityType, bool includeMetadataImages)
    {
        lock (_gate)
        {
            var items = _file.Attachments
                .Where(a => a.SourceId == sourceId && a.SourceEntityType == entityType)
                .Where(a => includeMetadataImages || a.Type != AttachmentType.MetadataImage)
                .ToList();
            return Task.FromResult(new ItemResponse<List<Attachment>> { Item = items });
        }
    }

    /// <summary>Opens the stored file of an attachment; null for an unknown attachment.</summary>
    public Task<AttachmentBlob?> ReadAttachmentFileAsync(Guid attachmentId)
    {
        Attachment? attachment;
        lock (_gate)
            attachment = _file.Attachments.FirstOrDefault(a => a.Id == attachmentId);
        if (attachment == null)
            return Task.FromResult<AttachmentBlob?>(null);

        var path = Path.Combine(_info.FolderPath, Path.GetFileName(attachment.Location));
        Stream? stream = attachment.Type != AttachmentType.Url && File.Exists(path) ? File.OpenRead(path) : null;
        return Task.FromResult<AttachmentBlob?>(new AttachmentBlob(stream));
    }

    /// <summary>The changes made in this session that can be undone and redone, the latest last.</summary>
    public Task<UndoRedoStack> GetUndoRedoStackAsync()
    {
        lock (_gate)
            return Task.FromResult(new UndoRedoStack(_undoItems.ToList(), _redoItems.ToList()));
    }

    /// <summary>Takes back the latest change and saves the brain; false when there is none.</summary>
    public Task<bool> UndoAsync() => StepAsync(_undoItems, _redoItems, undo: true);

    /// <summary>Makes the latest undone change again and saves the brain; false when there is none.</summary>
    public Task<bool> RedoAsync() => StepAsync(_redoItems, _undoItems, undo: false);

    private async Task<bool> StepAsync(List<UndoRedoItem> from, List<UndoRedoItem> to, bool undo)
    {
        UndoRedoItem item;
        lock (_gate)
        {
            if (from.Count == 0)
                return false;
            item = from[^1];
            from.RemoveAt(from.Count - 1);
            if (undo)
                item.Undo(_data);
            else
                item.Redo(_data);
            _file.Save(_info.FolderPath);
            to.Add(item);
        }
        await BrainGraph.RaiseDataEvictedAsync(new DataChangedEventArgs(item.EntityType, item.Ids));
        return true;
    }

    private async Task ChangeAsync(string actionName, List<Guid> ids, Action change, EntityType entityType = EntityType.Thought)
    {
        lock (_gate)
        {
            // What the change touches is kept as it was before and after, so it can be undone and redone.
            var before = EntityState.Capture(_data, ids);
            var thoughtCount = _data.Thoughts.Count;
            change();
            var created = _data.Thoughts.Skip(thoughtCount).ToList();
            var after = EntityState.Capture(_data, ids);
            _file.Save(_info.FolderPath);
            _undoItems.Add(new UndoRedoItem(actionName, entityType, ids, before, after, created));
            _redoItems.Clear();
        }
        await BrainGraph.RaiseDataEvictedAsync(new DataChangedEventArgs(entityType, ids));
    }

    private IEnumerable<Thought> OfKind(ThoughtKind kind) => _data.Thoughts.Where(t => t.Kind == kind && !t.IsQuark);

    private List<Thought> Find(IEnumerable<Guid> ids) => ids.Select(_data.FindThought).OfType<Thought>().ToList();

    private void RequireKind(Guid id, ThoughtKind kind)
    {
        if (_data.FindThought(id) is not { } thought || thought.Kind != kind)
            throw new KeyNotFoundException($"{kind} {id} not found.");
    }

    private void AddTag(IEnumerable<Guid> thoughtIds, Guid tagId)
    {
        foreach (var thought in Find(thoughtIds))
        {
            if (!thought.TagIds.Contains(tagId))
                thought.TagIds.Add(tagId);
        }
    }

    /// <summary>The type or tag of that name (ignoring case), created when there is none.</summary>
    private Thought FindOrCreate(ThoughtKind kind, string name, bool autoCapitalize)
    {
        name = name.Trim();
        if (autoCapitalize && name.Length > 0)
            name = char.ToUpper(name[0], CultureInfo.CurrentCulture) + name[1..];

        var existing = OfKind(kind).FirstOrDefault(t => string.Equals(t.CleanedUpName, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
            return existing;

        var created = new Thought { Id = Guid.NewGuid(), Name = name, Kind = kind, Brain = _data };
        _data.Thoughts.Add(created);
        return created;
    }

    private TreeNode<Thought> BuildTree(ThoughtKind kind)
    {
        var root = new TreeNode<Thought>(new Thought { Kind = kind, Brain = _data });
        var items = OfKind(kind).ToList();
        var nodes = items.ToDictionary(t => t.Id, t => new TreeNode<Thought>(t));
        foreach (var item in items)
        {
            // A type (or tag) typed with another one of its kind sits under it; a cycle would hide both, so
            // only a parent that does not lead back to the item counts.
            var parent = item.TypeId is { } typeId && typeId != item.Id && nodes.TryGetValue(typeId, out var p) && !LeadsTo(typeId, item.Id, nodes) ? p : root;
            parent.Children.Add(nodes[item.Id]);
        }
        return root;
    }

    private static bool LeadsTo(Guid from, Guid target, Dictionary<Guid, TreeNode<Thought>> nodes)
    {
        var seen = new HashSet<Guid>();
        for (Guid? id = from; id is { } current && nodes.TryGetValue(current, out var node) && seen.Add(current); id = node.Value.TypeId)
        {
            if (id == target)
                return true;
        }
        return false;
    }
}

/// <summary>The thoughts of an open brain.</summary>
public class BrainGraph
{
    private readonly BrainData _data;

    public BrainGraph(BrainData data)
    {
        _data = data;
    }

    /// <summary>Raised after brain data changed, so views drop what they derived from it.</summary>
    public event Func<object, DataChangedEventArgs, Task>? DataEvicted;

    /// <summary>
    /// The thoughts with the given ids, in their order. A missing id is skipped when
    /// <paramref name="skipMissing"/>, otherwise it throws. Placeholders are left out unless asked for,
    /// repeated ids give one thought when <paramref name="distinct"/>, and <paramref name="filter"/>
    /// (when set) picks among the rest.
    /// </summary>
    public List<Thought> GetThoughts(IEnumerable<Guid> thoughtIds, bool skipMissing, bool includeQuarks = false,
        bool distinct = true, Func<Thought, bool>? filter = null)
    {
        var result = new List<Thought>();
        foreach (var id in distinct ? thoughtIds.Distinct() : thoughtIds)
        {
            var thought = _data.FindThought(id);
            if (thought == null)
            {
                if (skipMissing)
                    continue;
                throw new KeyNotFoundException($"Thought {id} not found.");
            }
            if ((includeQuarks || !thought.IsQuark) && (filter == null || filter(thought)))
                result.Add(thought);
        }
        return result;
    }

    internal async Task RaiseDataEvictedAsync(DataChangedEventArgs args)
    {
        if (DataEvicted is not { } handlers)
            return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<object, DataChangedEventArgs, Task>>())
            await handler(this, args);
    }
}

public class ActivatingEventArgs : EventArgs
{
    public ActivatingEventArgs(EntityType entityType, Guid id)
    {
        EntityType = entityType;
        Id = id;
    }

    public EntityType EntityType { get; }
    public Guid Id { get; }
}

public class DataChangedEventArgs : EventArgs
{
    public DataChangedEventArgs(EntityType entityType, IReadOnlyList<Guid> ids)
    {
        EntityType = entityType;
        Ids = ids;
    }

    public EntityType EntityType { get; }
    public IReadOnlyList<Guid> Ids { get; }
}

public class DataResponse<T>
{
    public DataResponse(T data)
    {
        Data = data;
    }

    public T Data { get; }
}

public class ThoughtGraph
{
    public Thought? ActiveThought { get; init; }
    public List<Thought> Tags { get; set; } = new();
    public List<Thought> Linked { get; set; } = new();
}

/// <summary>A tree of types or tags under an unnamed root.</summary>
public class TypeTree<T>
{
    public TypeTree(TreeNode<T> rootNode)
    {
        RootNode = rootNode;
    }

    public TreeNode<T> RootNode { get; }
}

/// <summary>
/// One change of the brain: its name, and the state of the thoughts and links it touched before and after it, with
/// the types or tags it created.
/// </summary>
public class UndoRedoItem
{
    private readonly List<EntityState> _before;
    private readonly List<EntityState> _after;
    private readonly List<Thought> _created;

    internal UndoRedoItem(string actionName, EntityType entityType, List<Guid> ids, List<EntityState> before,
        List<EntityState> after, List<Thought> created)
    {
        ActionName = actionName;
        EntityType = entityType;
        Ids = ids;
        _before = before;
        _after = after;
        _created = created;
    }

    public string ActionName { get; }

    public EntityType EntityType { get; }

    public IReadOnlyList<Guid> Ids { get; }

    internal void Undo(BrainData data)
    {
        _before.ForEach(s => s.Apply());
        data.Thoughts.RemoveAll(_created.Contains);
    }

    internal void Redo(BrainData data)
    {
        data.Thoughts.AddRange(_created.Where(t => !data.Thoughts.Contains(t)));
        _after.ForEach(s => s.Apply());
    }
}

/// <summary>The changeable values of one thought (type, tags, notes) or link (type) at one moment.</summary>
internal sealed class EntityState
{
    private readonly Thought? _thought;
    private readonly Link? _link;
    private readonly Guid? _typeId;
    private readonly List<Guid> _tagIds = [];
    private readonly string _notes = "";

    private EntityState(Thought thought)
    {
        _thought = thought;
        _typeId = thought.TypeId;
        _tagIds = thought.TagIds.ToList();
        _notes = thought.Notes;
    }

    private EntityState(Link link)
    {
        _link = link;
        _typeId = link.TypeId;
    }

    public static List<EntityState> Capture(BrainData data, IEnumerable<Guid> ids)
    {
        var states = new List<EntityState>();
        foreach (var id in ids)
        {
            if (data.FindThought(id) is { } thought)
                states.Add(new EntityState(thought));
            else if (data.Links.FirstOrDefault(l => l.Id == id) is { } link)
                states.Add(new EntityState(link));
        }
        return states;
    }

    public void Apply()
    {
        if (_thought != null)
        {
            _thought.TypeId = _typeId;
            _thought.TagIds = _tagIds.ToList();
            _thought.Notes = _notes;
        }
        else if (_link != null)
        {
            _link.TypeId = _typeId;
        }
    }
}

public class UndoRedoStack
{
    public UndoRedoStack(List<UndoRedoItem> undoItems, List<UndoRedoItem> redoItems)
    {
        UndoItems = undoItems;
        RedoItems = redoItems;
    }

    public List<UndoRedoItem> UndoItems { get; }
    public List<UndoRedoItem> RedoItems { get; }
}

/// <summary>The stored file of an attachment; <see cref="BlobExists"/> is false when the file is not on this device.</summary>
public sealed class AttachmentBlob : IAsyncDisposable
{
    public AttachmentBlob(Stream? stream)
    {
        Stream = stream;
    }

    public Stream? Stream { get; }

    public bool BlobExists => Stream != null;

    public ValueTask DisposeAsync() => Stream?.DisposeAsync() ?? ValueTask.CompletedTask;
}
