using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TheBrain.Core.Model
{
    public enum ThoughtKind
    {
        Normal,
        Type,
        Tag,
    }

    /// <summary>A thought of a brain: a normal thought, a type or a tag.</summary>
    public class Thought
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public ThoughtKind Kind { get; set; }

        /// <summary>A placeholder thought that stands for something not (yet) loaded; menus leave it out.</summary>
        public bool IsQuark { get; set; }

        /// <summary>The thought's type; null or Guid.Empty when it has none.</summary>
        public Guid? TypeId { get; set; }
        public List<Guid> TagIds { get; set; } = new();
        public Color? Color { get; set; }
        public Color? CachedBackgroundColor { get; set; }
        public Color? CachedForegroundColor { get; set; }
        public ImageRequest IconImageRequest { get; set; }

        /// <summary>The thought's notes, as plain text.</summary>
        public string Notes { get; set; } = "";

        /// <summary>The brain the thought belongs to; set by whoever loads it.</summary>
        [JsonIgnore, IgnoreDataMember]
        public BrainData Brain { get; set; } = null!;

        /// <summary>The name with runs of white space (line breaks included) made one space.</summary>
        [JsonIgnore, IgnoreDataMember]
        public string CleanedUpName => Regex.Replace(Name, @"\s+", " ").Trim();

        [JsonIgnore, IgnoreDataMember]
        public bool IsTag => Kind == ThoughtKind.Tag;

        [JsonIgnore, IgnoreDataMember]
        public Thought? Type => TypeId is not { } typeId || typeId == Guid.Empty ? null : Brain?.FindThought(typeId);

        /// <summary>The types of the brain, those this thought can be given.</summary>
        public Task<List<Thought>> GetTypes() =>
            Task.FromResult(Brain.Thoughts.Where(t => t.Kind == ThoughtKind.Type).ToList());

        /// <summary>The tags this thought carries.</summary>
        public Task<List<Thought>> GetTags() =>
            Task.FromResult(TagIds.Select(Brain.FindThought).OfType<Thought>().ToList());
    }
}
