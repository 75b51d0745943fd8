using System.Security.Cryptography;
using System.IO.Compression;

using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Reporting;

/// <summary>Identifies one event of an execution plan on a channel.</summary>
public readonly record struct OperationsExportEventKey(string ChannelId, string ExecutionPlanId, string EventId);

/// <summary>Facts captured for one planned event.</summary>
public sealed record OperationsExportEventFacts(
    string Title,
    string? BlockId = null,
    string? BlockName = null,
    string? BlockCategory = null,
    IReadOnlyList<string>? Tags = null,
    string? Source = null,
    string? LayerState = null)
{
    /// <summary>Whether the block category counts as advertising.</summary>
    public bool IsAdvertising => BlockCategories.IsAdvertising(BlockCategory);
}

/// <summary>
/// One row of the operations export. Every value is a string.
/// </summary>
public sealed record OperationsExportRow(
    string BroadcastDate,
    string ChannelId,
    string Kind,
    string StartedAt,
    string EndedAt,
    string Reference,
    string Title,
    string Result,
    string Detail,
    string Actor,
    string CorrelationId,
    string AppliedGainDb = "",
    string PlannedAt = "",
    string Duration = "",
    string Block = "",
    string BlockCategory = "",
    string Tags = "",
    string Layers = "",
    string Source = "",
    string Note = "")
{
    /// <summary>Whether the block category counts as advertising.</summary>
    public bool IsAdvertising => BlockCategories.IsAdvertising(BlockCategory);
}
