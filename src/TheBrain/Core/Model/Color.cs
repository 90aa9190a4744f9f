namespace TheBrain.Core.Model
{
    /// <summary>An RGBA colour of the brain model.</summary>
    public readonly record struct Color(byte R, byte G, byte B, byte A = 255);
}
