namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Request DTO for exporting Operations Planner playout rows for a channel
/// over a range of broadcast dates in the requested format.
/// </summary>
public sealed record ExportPlayoutOperationsRequest(
    string ChannelId,
    string FromBroadcastDate,
    string ToBroadcastDate,
    PlayoutExportFormat Format,
    bool AdvertisingOnly = false);

/// <summary>
/// Response from the ExportPlayoutOperationsAsync host method.
///
/// `Content` carries the exported text. `Truncated` marks an export whose
/// `Content` does not hold every row; `ContentBase64` may carry the payload
/// in encoded form.
///
/// `ItemCount`, `DeliveredCount` and `MissedCount` summarise the export,
/// `Blocks` lists per-block summaries and `PreviewRows` carries rows for a
/// preview table.
/// </summary>
public sealed record PlayoutOperationsExportResponse(
    string Content,
    string SuggestedFileName,
    int RowCount,
    string GeneratedAt,
    bool Truncated = false,
    string? ContentBase64 = null,
    int ItemCount = 0,
    int DeliveredCount = 0,
    int MissedCount = 0,
    PlayoutBlockSummaryDto[]? Blocks = null,
    PlayoutExportRowDto[]? PreviewRows = null);

/// <summary>
/// Request DTO for exporting a multi-day EPG XMLTV feed for a channel
/// over a range of broadcast dates.
/// </summary>
public sealed record ExportPlayoutEpgRequest(
    string ChannelId,
    string FromBroadcastDate,
    string ToBroadcastDate);

/// <summary>
/// Response from the ExportPlayoutEpgAsync host method.
/// </summary>
public sealed record PlayoutEpgExportResponse(
    string Content,
    string SuggestedFileName,
    int ProgrammeCount,
    string[] DaysWithoutPublishedSchedule,
    string GeneratedAt);

/// <summary>
/// Operator-supplied parameters for collecting an operator-facing playout support bundle.
///
/// `DestinationPath` is the path where the support bundle is saved.
///
/// `ChannelId` is optional. Omitting it requests a global bundle; supplying it scopes
/// the bundle to the requested channel.
///
///   - `AsRunLimit`: defaults to 200.
///   - `ClientLogDirectory`: optional directory holding the client's log files.
///   - `ClientVersion`: optional version description of the client.
/// </summary>
public sealed record CollectPlayoutSupportBundleRequest(
    string DestinationPath,
    string? ChannelId = null,
    int AsRunLimit = 200,
    string? ClientLogDirectory = null,
    string? ClientVersion = null);
