using System.Collections.Concurrent;
using LantaNix.Core.Abstractions.Events;

namespace LantaNix.Core.Services;

/// <summary>
/// In-process, type-based publish/subscribe.
/// Handlers are 
/// <b>synchronous</b>: <c>Publish</c> returns only after every subscriber has
/// run, which keeps UI state updates in the publisher's order. A handler that
/// throws is reported through the constructor callback
/// instead of tearing down the publisher or skipping the remaining
/// handlers — one broken observer must not break event delivery.
/// </summary>
public sealed class EventBus : IEventBus
{
    private readonly ConcurrentDictionary<Type, List<object>> _subscriptions = new();
    private readonly Action<Exception>? _onHandlerException;
    private readonly object _lock = new();

    public EventBus(Action<Exception>? onHandlerException = null)
    {
        _onHandlerException = onHandlerException;
    }

    public void Publish<T>(T @event) where T : IEvent
    {
        // A type that has never had a subscriber returns without taking the lock.
        if (!_subscriptions.TryGetValue(typeof(T), out var handlers)) return;

        // Snapshot under lock so handlers may subscribe/unsubscribe re-entrantly.
        List<object> snapshot;
        // Iterating a copy lets handlers subscribe or unsubscribe during Publish without breaking
        // the loop; such changes take effect on the next Publish.
        lock (_lock) snapshot = handlers.ToList();

        foreach (var handler in snapshot)
        {
            try
            {
                ((Action<T>)handler)(@event);
            }
            catch (Exception ex)
            {
                _onHandlerException?.Invoke(ex);
            }
        }
    }

    public IDisposable Subscribe<T>(Action<T> handler) where T : IEvent
    {
        // The list for a type is created once and never removed, so the captured list stays the
        // one that Unsubscribe edits.
        var handlers = _subscriptions.GetOrAdd(typeof(T), _ => new List<object>());
        lock (_lock) handlers.Add(handler);

        return new Subscription(() =>
        {
            lock (_lock) handlers.Remove(handler);
        });
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _onDispose;

        public Subscription(Action onDispose) => _onDispose = onDispose;

        /// <summary>
        /// Exchange makes Dispose idempotent and thread-safe: only the first call removes the
        /// handler.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
