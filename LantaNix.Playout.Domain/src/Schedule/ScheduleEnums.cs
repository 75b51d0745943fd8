/*
 * Declares the schedule vocabulary. Values that share a number are aliases, so parsing an alias
 * gives the first-declared value: "Clip" parses to File, and "Stop" parses to Trim.
 */
namespace LantaNix.Playout.Domain.Schedule;

// Enums are stored by name; the first name of each value is the stored one, and the names
// after it are other spellings that callers use for the same value.

public enum AmbiguousLocalTimeOccurrence { Earlier, Later }

public enum InvalidLocalTimePolicy { Reject, ShiftForwardByTransitionGap }

public enum RundownVersionState { Draft, Published, Enabled = Published }

/// <summary>
/// Main, Clip, Media and Video all parse to File.
/// </summary>
public enum PlayoutEventKind { File, Live, Still, Slate, Filler, Command, Main = File, Clip = File, Media = File, Video = File }

public enum EventTriggerType
{
    Follow, HardTime, Manual, JoinInProgress, External,
    /// <summary>
    /// AfterPrevious and Soft are Follow; AnchoredTime and HardFromBlockStart are HardTime.
    /// </summary>
    AfterPrevious = Follow, Soft = Follow, AnchoredTime = HardTime, HardFromBlockStart = HardTime
}

/// <summary>
/// Cut is the only value, so every event's transition is a cut.
/// </summary>
public enum EventTransitionKind { Cut }

/// <summary>
/// Warning keeps the event running as Continue does, while Abort and Stop both mean Trim.
/// </summary>
public enum EventOverrunPolicy { Continue, Trim, Skip, TakeNext, Slate, Warning = Continue, Abort = Trim, Stop = Trim }

/// <summary>
/// StopAndSlate is the default for an event's missing source.
/// </summary>
public enum MissingSourcePolicy { Fallback, Skip, StopAndSlate, SkipToNextException = Skip, StopWithError = StopAndSlate }

/// <summary>
/// AllowDelay is also spelled ContinueAndReflowSubsequent.
/// </summary>
public enum HardTimeOverrunPolicy { TrimCurrent, TakeNext, AllowDelay, Truncate = TrimCurrent, ContinueAndReflowSubsequent = AllowDelay }

/// <summary>
/// HoldLastFrame and Freeze both mean HoldCurrent.
/// </summary>
public enum HardTimeUnderrunPolicy { Fill, Slate, HoldCurrent, HoldLastFrame = HoldCurrent, Freeze = HoldCurrent }

public enum ManualWaitPolicy { HoldCurrent, LoopSlate, ContinueSchedule }

public enum JoinInProgressPolicy { SeekToScheduleOffset, StartFromBeginning }

public enum BlockStartTrigger { Scheduled, ExternalMark, Auto = Scheduled, ArmedManual = ExternalMark }

/// <summary>
/// None is declared first, so the default value of this enum is None.
/// </summary>
public enum BlockHardEndPolicy
{
    None, Fill, Slate, TrimLast, AllowOverrun, Overflow,
    Pad = Fill, CutAtBlockEnd = TrimLast, VisibleOverflow = AllowOverrun
}

public enum ScheduleSourceKind
{
    MediaAssetRevision, LiveInput, FillerPolicy, ExternalCommand,
    /// <summary>
    /// Media and its five other spellings all resolve to MediaAssetRevision.
    /// </summary>
    Media = MediaAssetRevision, MediaAsset = MediaAssetRevision, MediaRevision = MediaAssetRevision,
    MediaFile = MediaAssetRevision, MediaItem = MediaAssetRevision, ApprovedMedia = MediaAssetRevision,
    Live = LiveInput
}

public enum ScheduleSourceReadiness
{
    Ready, Warning, Missing, Rejected, Quarantined, RightsBlocked, NotRequired, Offline, Invalid, Duplicate,
    ResidentOfflineCapable
}

public enum ScheduleIssueSeverity { Information, Warning, Blocking }

public enum ScheduleBoundaryDecision
{
    Follow, TakeNext, TrimPrevious, DelayHardTime, JoinAtScheduleOffset, FillGap, SlateGap, HoldPrevious
}

public enum ScheduleGapFillKind { Filler, Slate, HoldPrevious }

public enum ScheduleRuleKind { Slot, Fill }

public enum ScheduleRulePlacementKind { Slot, Fill }

/// <summary>
/// Filler and Fallback are other spellings of FillerLoop and EmptyDayFallback.
/// </summary>
public enum ExecutionActionKind { Primary, Slate, FillerLoop, EmptyDayFallback, Filler = FillerLoop, Fallback = EmptyDayFallback }

public enum ExecutionActionEndBehavior { Normal, HoldLastFrame }

public enum SecondaryEventKind { Logo, Text, Crawl, Clock, Squeeze, AgeRating, TextCard = Text }

/// <summary>
/// Warn is another spelling of ContinueWithoutLayer.
/// </summary>
public enum SecondaryFailurePolicy { ContinueWithoutLayer, FailParentEvent, Warn = ContinueWithoutLayer }

public enum SecondaryAnchor { TopLeft, Top, TopCenter, TopRight, BottomLeft, BottomRight }

public enum CrawlTextSourceKind { Static, File, Rss }
