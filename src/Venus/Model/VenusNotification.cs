namespace Venus.Model;

public enum NotificationType
{
    Information,
    Warning,
    Error
}

/// <summary>A notification shown in the app; the id lets the same notification be found or replaced again.</summary>
public class VenusNotification
{
    public VenusNotification(NotificationType type, Guid id)
    {
        Type = type;
        Id = id;
    }

    public NotificationType Type { get; }
    public Guid Id { get; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
}
