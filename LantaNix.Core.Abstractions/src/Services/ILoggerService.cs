/*
 * Writes log entries tagged with a source name. Entries go either through Log with a numeric level
 * or through one method per level, and Error and Fatal can carry an exception.
 */
using System;

namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Structured log service.
/// </summary>
public interface ILoggerService
{
    void Log(string source, int logLevel, string message, Exception? exception = null);
    void Trace(string source, string message);
    void Debug(string source, string message);
    void Info(string source, string message);
    void Warning(string source, string message);
    void Error(string source, string message, Exception? exception = null);
    void Fatal(string source, string message, Exception? exception = null);
    /// <summary>
    /// Error overload that takes a required exception and also carries an extra context object.
    /// </summary>
    void Error(string source, string message, Exception exception, object context);

    /// <summary>Rebuild the logging pipeline from current settings.</summary>
    void Reconfigure();
}
