namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Request to mark a single alert as acknowledged, with an optional comment.
/// </summary>
public sealed record AcknowledgePlayoutAlertRequest(
    string AlertId,
    string Comment);

/// <summary>
/// Updated alert with acknowledgment fields applied. Returns the full
/// alert row so the UI can refresh its list without a separate read.
/// </summary>
public sealed record AcknowledgePlayoutAlertResponse(PlayoutAlertDto Alert);
