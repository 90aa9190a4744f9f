using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TheBrain.Core.Model
{
    /// <summary>A link between two thoughts, or a link type (then held in <see cref="BrainData.LinkTypes"/>).</summary>
    public class Link
    {
        public Guid Id { get; set; }
        public Guid ThoughtIdA { get; set; }
        public Guid ThoughtIdB { get; set; }
        public string Name { get; set; } = "";

        /// <summary>The link's type; null or Guid.Empty when it has none.</summary>
        public Guid? TypeId { get; set; }
        public Color? Color { get; set; }
        public Color? CachedColor { get; set; }

        [JsonIgnore, IgnoreDataMember]
        public BrainData Brain { get; set; } = null!;

        [JsonIgnore, IgnoreDataMember]
        public string CleanedUpName => Regex.Replace(Name, @"\s+", " ").Trim();

        [JsonIgnore, IgnoreDataMember]
        public Link? Type => TypeId is not { } typeId || typeId == Guid.Empty ? null : Brain?.LinkTypes.FirstOrDefault(t => t.Id == typeId);
    }
}
