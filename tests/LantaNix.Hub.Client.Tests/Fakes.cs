/*
 * Test doubles for the hub client tests: RecordingLogger queues each log call as a level name and
 * a message, and RecordingEventBus queues each published event. Concurrent queues let background
 * tasks add entries while a test enumerates them.
 */
using System.Collections.Concurrent;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Hub.Client.Tests;

sealed class RecordingLogger : ILoggerService
{
    public readonly ConcurrentQueue<(string Level, string Message)> Entries = new();
    /// <summary>
    /// True when any entry at that level contains the text as a substring.
    /// </summary>
    public bool Has(string level, string text) => Entries.Any(e => e.Level == level && e.Message.Contains(text));

    /// <summary>
    /// Every method drops the source and any exception; Log is recorded under the name "Log"
    /// whatever its numeric level.
    /// </summary>
    public void Log(string source, int logLevel, string message, Exception? exception = null) => Entries.Enqueue(("Log", message));
    public void Trace(string source, string message) => Entries.Enqueue(("Trace", message));
    public void Debug(string source, string message) => Entries.Enqueue(("Debug", message));
    public void Info(string source, string message) => Entries.Enqueue(("Info", message));
    public void Warning(string source, string message) => Entries.Enqueue(("Warning", message));
    public void Error(string source, string message, Exception? exception = null) => Entries.Enqueue(("Error", message));
    public void Fatal(string source, string message, Exception? exception = null) => Entries.Enqueue(("Fatal", message));
    public void Error(string source, string message, Exception exception, object context) => Entries.Enqueue(("Error", message));
    public void Reconfigure() { }
}

sealed class RecordingEventBus : IEventBus
{
    public readonly ConcurrentQueue<IEvent> Published = new();
    public void Publish<T>(T @event) where T : IEvent => Published.Enqueue(@event);
    /// <summary>
    /// Subscribing throws, so this bus serves only code that publishes.
    /// </summary>
    public IDisposable Subscribe<T>(Action<T> handler) where T : IEvent => throw new NotSupportedException();
}
