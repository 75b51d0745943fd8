using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Structured log output settings.
/// </summary>
public sealed class LogsSettings
{
    /// <summary>Directory where log files are written.</summary>
    public string Path { get; set; } = "";

    /// <summary>Minimum level to write: Trace | Debug | Information | Warning | Error | Fatal.</summary>
    public string MinLevel { get; set; } = "Information";

    /// <summary>
    /// Days to keep log files.
    /// </summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>Maximum number of log entries shown in the UI console at once.</summary>
    public int DisplayLimit { get; set; } = 200;

    /// <summary>Colorize [ERR], [OK], [WARNING] tags in UI console lines.</summary>
    public bool EnableOutputHighlighting { get; set; }

    /// <summary>Keywords that trigger the [WARNING] highlight tag in UI console lines.</summary>
    public List<string> WarningPatterns { get; set; } = new();

    /// <summary>
    /// Unrecognised JSON keys are held here and written back on save rather than lost.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }
}
