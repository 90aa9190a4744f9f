using TheBrain.Sys.Logging;

namespace VulcanShared.Services;

/// <summary>Who published a circuit message; receivers filter on it.</summary>
public enum CircuitMessageSource
{
    Server,
    Client,
    ClientHost,
    Container,
    ContentView,
    DekuContainer,
    E2E,
    Electron,
    JavaScript,
    MainWindow,
    WindowTabManager
}

public class CircuitMessage
{
    public CircuitMessage(string messageType, string? payload, int windowId, CircuitMessageSource source)
    {
        MessageType = messageType;
        Payload = payload;
        WindowId = windowId;
        Source = source;
    }

    public string MessageType { get; }
    public string? Payload { get; }

    /// <summary>Target window; 0 means every window.</summary>
    public int WindowId { get; }

    public CircuitMessageSource Source { get; }

    /// <summary>Tab the message is meant for, when only one tab's circuit should act on it.</summary>
    public Guid? TargetTabId { get; init; }
}

public interface ICircuitMessageBus
{
    event EventHandler<CircuitMessage>? OnMessage;
    int SubscriberCount { get; }
    void Publish(CircuitMessage message);
    void Publish(string messageType, string? payload = null, int windowId = 0, CircuitMessageSource source = CircuitMessageSource.Server);
}

/// <summary>
/// Process-wide bus that carries messages between the Blazor circuits (window toolbars, content views)
/// and the host services. Every subscriber gets every message and filters by window, tab and source.
/// </summary>
public class CircuitMessageBus : ICircuitMessageBus
{
    private static readonly ILogger logger = LogManager.GetLogger("CircuitMessageBus");
    private readonly object _gate = new();
    private EventHandler<CircuitMessage>? _handlers;

    public event EventHandler<CircuitMessage>? OnMessage
    {
        add { lock (_gate) _handlers += value; }
        remove { lock (_gate) _handlers -= value; }
    }

    public int SubscriberCount
    {
        get { lock (_gate) return _handlers?.GetInvocationList().Length ?? 0; }
    }

    /// <summary>Message types whose delivery is not written to the info log (frequent ones).</summary>
    public ISet<string> SuppressedLogMessageTypes { get; } = new HashSet<string>
    {
        "menu-state-update", "undo-redo-labels-update", "navigation-state-update", "editable-has-text-update"
    };

    public void Publish(string messageType, string? payload = null, int windowId = 0, CircuitMessageSource source = CircuitMessageSource.Server)
        => Publish(new CircuitMessage(messageType, payload, windowId, source));

    public void Publish(CircuitMessage message)
    {
        EventHandler<CircuitMessage>? handlers;
        lock (_gate) handlers = _handlers;
        if (handlers == null)
            return;

        if (!SuppressedLogMessageTypes.Contains(message.MessageType))
            logger.Info(LogMessage.Create($"Publish {message.MessageType} from {message.Source} to window {message.WindowId} ({handlers.GetInvocationList().Length} subscribers)"));

        // One failing subscriber must not keep the message from the others.
        foreach (EventHandler<CircuitMessage> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, message);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Subscriber failed on {message.MessageType}: {ex.Message}"));
            }
        }
    }
}
