using TheBrain.Core.Response;

namespace TheBrain.Core.Model
{
    /// <summary>Where a brain comes from; <see cref="Uuid"/> is the brain's id.</summary>
    public class BrainSource
    {
        public Guid Uuid { get; set; }
    }

    /// <summary>
    /// The loaded content of one brain, which its thoughts and links point back to: settings,
    /// thoughts (types and tags among them), links and link types.
    /// </summary>
    public class BrainData
    {
        public BrainSource Source { get; set; } = new();
        public BrainSettings Settings { get; set; } = new();
        public List<Thought> Thoughts { get; set; } = new();
        public List<Link> Links { get; set; } = new();
        public List<Link> LinkTypes { get; set; } = new();

        public Thought? FindThought(Guid id) => Thoughts.FirstOrDefault(t => t.Id == id);

        /// <summary>
        /// The link types under an unnamed root (the lite form holds no more than that). Only link
        /// type hierarchies live here; thought types are asked of the brain context.
        /// </summary>
        public Task<ItemResponse<TreeNode<Link>>> GetTypeHierarchyAsync(EntityTypes entityType, bool lite)
        {
            if (entityType != EntityTypes.Link)
            {
                throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Only link type hierarchies are held by the brain data.");
            }

            var root = new TreeNode<Link>(new Link { Brain = this });
            root.Children.AddRange(LinkTypes.Select(t => new TreeNode<Link>(t)));
            return Task.FromResult(new ItemResponse<TreeNode<Link>> { Item = root });
        }
    }
}
