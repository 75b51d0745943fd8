namespace LantaNix.Core.Abstractions.Events;

/// <summary>
/// Marker of the events that <see cref="IEventBus"/> carries.
/// </summary>
public interface IEvent
{
}
