namespace LantaNix.Playout.Domain.Channels;

// Enums are stored by name; the first name of each value is the stored one, and the names
// after it are other spellings that callers use for the same value.

public enum VideoScanModeSetting
{
    Progressive, TopFieldFirst, BottomFieldFirst,
    InterlacedTopFieldFirst = TopFieldFirst, InterlacedBottomFieldFirst = BottomFieldFirst
}

public enum ChannelHdrMode { Sdr }

public enum PlayoutRecoveryPolicy { ResumeCurrent, JoinSchedule, SlateAndWait, Resume = ResumeCurrent, ResumeWithDisclosedGap = SlateAndWait }

public enum PlayoutAutoStartPolicy { Never, AfterCleanRestart, AlwaysIfWasOnAir }

public enum MovingPreviewPolicy { Off, LowBitrate, EverythingAtOnce }

public enum PlayoutChannelState
{
    Idle, Validating, Ready, Arming, OnAir, Degraded, Recovering, Stopping, Failed,
    Committed, Starting, PlayingProgram, PlayingSlate, PlaylistProgramme,
    BlackSecurity, Guarded, Holding, Paused, RecoveryContinued, Suspended,
    Added = Idle, Running = OnAir, Recovery = Recovering, Faulted = Failed,
    Configured = Idle, ValidationFailed = Idle, Stopped = Idle, Preparing = Arming, Interrupted = Failed
}
