namespace TheBrain.Core.Model
{
    /// <summary>Settings of one brain.</summary>
    public class BrainSettings
    {
        public BrainColors Colors { get; set; } = new();
    }

    /// <summary>The default colours a brain draws thoughts and links with.</summary>
    public class BrainColors
    {
        public Color ThoughtBackground { get; set; } = new(0, 0, 0);
        public Color ThoughtText { get; set; } = new(255, 255, 255);
        public Color ThoughtNormal { get; set; } = new(255, 255, 255);
        public Color LinkNormal { get; set; } = new(128, 128, 128);
    }

    /// <summary>One brain setting a tab overrides, by name.</summary>
    public class BrainSetting
    {
        public string Name { get; set; } = "";
        public string? Value { get; set; }
    }
}
