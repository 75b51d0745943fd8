using LantaNix.Playout.Domain;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Outcome of matching one imported row; only Matched carries resolved media, and the other states
/// explain why a row was not placed.
/// </summary>
public enum ImportRowState
{
    Matched,
    MediaNotFound,
    MediaAmbiguous,
    Ignored,
    InvalidTime,
    InvalidOrder,
    InvalidDuration,
    Reassigned,
    Continuation,
    // Names the importer's view model and row use for the same outcomes.
    Ready = Matched,
    InvalidStartTime = InvalidTime
}
