using System;

namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Süreç stdout/stderr çıktısından bir satır.
/// </summary>
public sealed class ProcessOutputLine
{
    /// <summary>
    /// Timestamps here are meant to be UTC, unlike LogEntry.Timestamp, whose kind is not stated.
    /// </summary>
    public DateTime TimestampUtc { get; init; }
    public string Line { get; init; } = "";
}

/// <summary>
/// UI tabloya aktarılan process output log girdisi.
/// </summary>
public sealed class ProcessOutputEntry
{
    public DateTime TimestampUtc { get; set; }
    public string ModuleId { get; set; } = "";
    public string ModuleName { get; set; } = "";
    public string Line { get; set; } = "";
}

/// <summary>
/// Process output log sorgu parametreleri.
/// </summary>
public sealed class ProcessOutputQuery
{
    /// <summary>
    /// Null filters are expected to mean "no filter"; MaxLines defaults to a cap of 5000 lines.
    /// </summary>
    public string? ModuleId { get; set; }
    public string? SearchText { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int MaxLines { get; set; } = 5000;
}
