using System.Text.Json;

namespace VulcanShared.Services;

/// <summary>End-to-end test hooks: the answers to E2E commands go back over the circuit message bus.</summary>
public interface IE2ETestService
{
}

public class E2ETestService : IE2ETestService
{
    public const string CompletedMessageType = "e2e:completed";
    public const string ErrorMessageType = "e2e:error";

    /// <summary>Tells the waiting caller that the command with this correlation id ran.</summary>
    public static void SignalCompleted(ICircuitMessageBus bus, string correlationId)
        => bus.Publish(CompletedMessageType, JsonSerializer.Serialize(new { correlationId }), 0, CircuitMessageSource.Client);

    /// <summary>Tells the waiting caller that the command with this correlation id failed.</summary>
    public static void SignalError(ICircuitMessageBus bus, string correlationId, string error)
        => bus.Publish(ErrorMessageType, JsonSerializer.Serialize(new { correlationId, error }), 0, CircuitMessageSource.Client);
}
