/*
 * Checks that CircuitMessageBus delivers every published message, in publish order, to each
 * OnMessage subscriber. This holds whether the message is passed as a CircuitMessage or built by
 * the string overloads.
 */
using VulcanShared.Services;

namespace Dekutron.Tests;

public class CircuitMessageBusTests
{
    [Fact]
    public void PublishedMessagesReachEverySubscriberWithTypePayloadWindowAndSource()
    {
        var bus = new CircuitMessageBus();
        var first = new List<CircuitMessage>();
        var second = new List<CircuitMessage>();
        bus.OnMessage += (_, m) => first.Add(m);
        bus.OnMessage += (_, m) => second.Add(m);

        bus.Publish(new CircuitMessage("deep-link", "/brain/1", 3, CircuitMessageSource.Server));
        bus.Publish("overlay-hiding", "search", 2, CircuitMessageSource.Client);
        // Published with only a type, the message gets a null payload, window id 0 and the Server
        // source, as the third expected tuple shows.
        bus.Publish("account-state-changed");

        Assert.Equal(2, bus.SubscriberCount);
        Assert.Equal(first, second);
        Assert.Collection(first,
            m => Assert.Equal(("deep-link", "/brain/1", 3, CircuitMessageSource.Server), (m.MessageType, m.Payload, m.WindowId, m.Source)),
            m => Assert.Equal(("overlay-hiding", "search", 2, CircuitMessageSource.Client), (m.MessageType, m.Payload, m.WindowId, m.Source)),
            m => Assert.Equal(("account-state-changed", (string?)null, 0, CircuitMessageSource.Server), (m.MessageType, m.Payload, m.WindowId, m.Source)));
    }
}
