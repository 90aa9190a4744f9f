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

    /// <summary>
    /// Publishes <c>e2e:{command}</c> to the window's container, which runs it through its ICoreAppActions, and
    /// waits for the completion or error signalled for <paramref name="correlationId"/>; null when none came in time.
    /// </summary>
    public static async Task<CircuitMessage?> RunInWindowAsync(ICircuitMessageBus bus, string command, string payload,
        string correlationId, int windowId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var answer = new TaskCompletionSource<CircuitMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnMessage(object? sender, CircuitMessage message)
        {
            if (message.MessageType is not (CompletedMessageType or ErrorMessageType) || string.IsNullOrEmpty(message.Payload))
                return;
            using var doc = JsonDocument.Parse(message.Payload);
            if (doc.RootElement.TryGetProperty("correlationId", out var cid) && cid.GetString() == correlationId)
                answer.TrySetResult(message);
        }

        bus.OnMessage += OnMessage;
        try
        {
            bus.Publish($"e2e:{command}", payload, windowId, CircuitMessageSource.E2E);
            var finished = await Task.WhenAny(answer.Task, Task.Delay(timeout, cancellationToken));
            return finished == answer.Task ? answer.Task.Result : null;
        }
        finally
        {
            bus.OnMessage -= OnMessage;
        }
    }
}
