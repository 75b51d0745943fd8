/*
 * Holds one workspace's health as counts, text keys and a timestamp, and AsOfNow downgrades a
 * snapshot older than StaleAfter to an Unknown severity with a Stale state, so a status that
 * stopped updating is not shown as current.
 */
using System;

namespace LantaNix.UI.ViewModels;

/// <summary>A point-in-time bounded status for one product area. UI reads these; it never inspects module internals.</summary>
public sealed record WorkspaceHealthSnapshot(
    WorkspaceKind Workspace,
    WorkspaceHealthSeverity Severity,
    WorkspaceOperationalState State,
    string CompactTextKey,
    string DetailTextKey,
    int ActiveCount,
    int ExpectedCount,
    int ConfiguredCount,
    int IntentionallyStoppedCount,
    int BlockedCount,
    int TransitionCount,
    int UnknownCount,
    int WarningCount,
    int ErrorCount,
    DateTimeOffset UpdatedAt,
    string? NavigateTarget)
{
    /// <summary>
    /// A snapshot whose UpdatedAt is 31 seconds before now is stale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    /// <summary>The status before anything has been reported.</summary>
    public static WorkspaceHealthSnapshot Unknown(WorkspaceKind workspace = WorkspaceKind.Transcoder) => new(
        workspace, WorkspaceHealthSeverity.Unknown, WorkspaceOperationalState.Unknown,
        "workspaceStatusUnknown", "workspaceStatusUnknownDetail",
        0, 0, 0, 0, 0, 0, 0, 0, 0, DateTimeOffset.UtcNow, null);

    /// <summary>
    /// The comparison is strict, so a snapshot exactly 30 seconds old still counts as fresh.
    /// </summary>
    public bool IsStaleAt(DateTimeOffset now) => now - UpdatedAt > StaleAfter;

    /// <summary>
    /// The stale copy keeps the counts, workspace, UpdatedAt and NavigateTarget, and changes only
    /// severity, state and both text keys. A fresh snapshot is returned as it is.
    /// </summary>
    public WorkspaceHealthSnapshot AsOfNow(DateTimeOffset now) => IsStaleAt(now)
        ? this with { Severity = WorkspaceHealthSeverity.Unknown, State = WorkspaceOperationalState.Stale, CompactTextKey = "workspaceStatusStale", DetailTextKey = "workspaceStatusStaleDetail" }
        : this;
}
