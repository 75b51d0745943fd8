using System;

namespace LantaNix.Core.Abstractions.Events;

/// <summary>
/// Hub bağlantı durumu değiştiğinde publish edilir.
/// </summary>
public sealed record HubConnectionChangedEvent(bool IsConnected) : IEvent;

/// <summary>
/// Bir log mesajı üretildiğinde publish edilir.
/// </summary>
public sealed record LogMessageEvent(string Source, int Level, string Message, Exception? Exception = null) : IEvent;

/// <summary>
/// Modül durumu değiştiğinde publish edilir.
/// </summary>
public sealed record ModuleStatusChangedEvent(string ModuleId, string OldStatus, string NewStatus) : IEvent;

/// <summary>
/// Süreç çöktüğünde veya hata durumlarında publish edilir.
/// </summary>
public sealed record ProcessErrorEvent(string ModuleId, string Reason) : IEvent;
