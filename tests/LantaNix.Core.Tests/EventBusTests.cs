/*
 * Shows EventBus handing a handler's exception to the callback given to its constructor while
 * delivery goes on, and unsubscribing through the handle Subscribe returns, where a second Dispose
 * throws nothing.
 */
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class EventBusTests
{
    [Fact]
    public void Publish_reaches_subscribers_in_order_and_survives_a_throwing_handler()
    {
        var errors = new List<Exception>();
        var bus = new EventBus(errors.Add);
        var seen = new List<string>();
        bus.Subscribe<ModuleStatusChangedEvent>(_ => throw new InvalidOperationException("broken"));
        var sub = bus.Subscribe<ModuleStatusChangedEvent>(e => seen.Add(e.NewStatus));

        bus.Publish(new ModuleStatusChangedEvent("m1", "Stopped", "Running"));
        sub.Dispose();
        sub.Dispose();
        bus.Publish(new ModuleStatusChangedEvent("m1", "Running", "Stopped"));

        Assert.Equal(new[] { "Running" }, seen);
        // Two errors, because the throwing handler stays subscribed and throws on both publishes,
        // while the disposed handler sees only the first.
        Assert.Equal(2, errors.Count);
    }
}
