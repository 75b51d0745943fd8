using System;

namespace LantaNix.Core.Abstractions.Events;

/// <summary>
/// A simple in-process pub/sub bus. Backend publishes events; UI subscribes.
/// </summary>
public interface IEventBus
{
    /// <summary>
    /// Publish an event to all subscribers.
    /// </summary>
    void Publish<T>(T @event) where T : IEvent;

    /// <summary>
    /// Subscribe a handler for a specific event type.
    /// Returns an IDisposable that unsubscribes on Dispose().
    /// </summary>
    IDisposable Subscribe<T>(Action<T> handler) where T : IEvent;
}
