namespace TheBrain.Core.Model
{
    /// <summary>The kind of a brain entity an event or action refers to.</summary>
    public enum EntityType
    {
        Thought,
        Link,
    }

    /// <summary>The entity kinds a type hierarchy is asked for.</summary>
    public enum EntityTypes
    {
        Thought,
        Link,
    }
}
