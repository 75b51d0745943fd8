/*
 * Shared host contract vocabulary: enumerations for startup phase, operational state, health
 * severity and IPC request kind, plus constant groups for edition names, demo content counts,
 * export formats, the HLS index window and the transport protocol. Nothing here holds state or has
 * behaviour, so there is no call order to keep; the only rules are the values themselves. Enum
 * members take integer values from their position, starting at zero, and every const is copied
 * into each assembly that reads it at compile time, so changing either means rebuilding every
 * consumer together.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// default(HostStartupPhase) is ProcessStarted, since it is member zero; a phase inserted anywhere
/// but the end renumbers every phase after it.
/// </summary>
public enum HostStartupPhase { ProcessStarted, AcquiringSingleInstance, StartingIpc, VerifyingMediaRuntime, InitializingDatabase, Ready, Failed, ShuttingDown, DiagnosticSafeState }
/// <summary>Product edition names: Full is the complete product; Free is the
/// reduced edition.</summary>
public static class PlayoutEditions
{
    /// <summary>
    /// Edition names are exact, case-sensitive strings: "full" does not equal Full under the
    /// default string equality.
    /// </summary>
    public const string Full = "Full";
    public const string Free = "Free";
}
/// <summary>
/// An uninitialised value reads as Starting, member zero, and Degraded is value 5, placed after
/// ShuttingDown, so any numeric ordering of these states is positional only.
/// </summary>
public enum HostOperationalState { Starting, Ready, Safe, Failed, ShuttingDown, Degraded }
/// <summary>
/// Normal is 0 and Unknown is 4, so a numeric maximum over severities ranks Unknown above Critical
/// (3).
/// </summary>
public enum HealthSeverity { Normal, Info, Warning, Critical, Unknown }
/// <summary>
/// Handshake is value 0 and each member takes the next integer in order, so new kinds keep existing
/// numbers only when appended at the end. Several members differ only by case, for example
/// SwitchToStandby and switchToStandby, ReturnToPrimary and returnToPrimary; they are distinct
/// values, and any lookup by name must stay case-sensitive to tell them apart.
/// </summary>
public enum IpcRequestKind
{
    Handshake, GetSnapshot, Ping, GetWorkspace, CreateChannel, CreateGroup, MoveChannel,
    UpdateChannel, DeleteChannel, UpdateGroup, DeleteGroup, ReorderChannel, ReorderGroup,
    GetSchedule, CreateSchedule, SaveScheduleDraft, ValidateSchedule, PublishSchedule, CreateNextScheduleDraft,
    GetMediaLibrary, UpdateMediaAsset, RefreshMediaAvailability, RelinkMedia, EnqueueMediaFiles,
    CreateMediaWatchFolder, UpdateMediaWatchFolder, DeleteMediaWatchFolder,
    RunMediaQualityControl, EnqueueMediaQualityControl, CancelMediaQualityControl,
    GetLiveInputs, CreateLiveInput, UpdateLiveInput, DeleteLiveInput, ProbeLiveInput,
    SetLiveInputSecret, ClearLiveInputSecret,
    SetOutputEndpointSecret, ClearOutputEndpointSecret,
    GetOutputCapabilities, GetOutputs,
    GetOutputPreflight,
    CreateOutputVariant,
    UpdateOutputVariant, DeleteOutputVariant,
    CreateOutputEndpoint, UpdateOutputEndpoint, DeleteOutputEndpoint,
    ValidateChannel, StartChannel, StopChannel, HoldChannel, ResumeChannel, TakeNext,
    GetChannelRuntime,
    GetOperations, GetOperationsOverview, AcknowledgeAlert, SkipAction, UnlockProtectedScheduleEdit, ExportOperations, ExportEpg,
    GetScheduleRules, SaveScheduleRule, DeleteScheduleRule, GenerateSchedule,
    CreateDatabaseBackup, RestoreDatabaseBackup, RenderBrandingPreview, ReturnToLive,
    ListGraphicsPresets, SaveGraphicsPreset, DeleteGraphicsPreset, ListSystemFonts,
    CopyScheduleDay,
    GetScheduleTemplates, SaveScheduleTemplate, ApplyScheduleTemplate, DeleteScheduleTemplate,
    GetScheduleWeek,
    DeleteMediaAssets, GenerateChannelSlate,
    GetRedundancy, SaveRedundancy, SetRedundancyKey, ClearRedundancyKey,
    SwitchToStandby, ReturnToPrimary,
    GetWebMonitor, SaveWebMonitor, SetWebMonitorToken, ClearWebMonitorToken,
    CollectSupportBundle,
    AnnotateAsRunEntry,
    ListMediaCategories,
    FillChannelWithDemoContent, DeleteScheduleDay,
    ShutdownHost,
    GetChannelPairContext, BindChannelPair, PeerPrepareChannelBinding, PeerCommitChannelBinding, PeerAbortChannelBinding, GetChannelBindingStatus,
    SetLiveInputAuthentication, ClearLiveInputAuthentication, CreateLiveInputForm, UpdateLiveInputForm,
    GetFirstAirSrtPreflight,
    GetChannelTransferStatus,
    GetUpdateReadiness,
    GetLiveInputSaveContext, GetLiveInputSaveOutcome,
    GetChannelTransferRunStatus, GetChannelTransferSourceRunStatus, GetChannelTransferCommandStatus, RequestChannelOwnershipTransfer,
    ExecuteChannelTransferTargetStep, GetChannelTransferTargetAdmission,
    GetChannelOwnershipContext, GetChannelPairOwnership,
    AbortChannelBinding, AcceptLiveTransfer, AcknowledgeOperatorMessage, AdConfigure, AdCueClip,
    AdRejectClip, ApplyChannelBinding, ApproveOutputMixerMapping, Arm, AudioConfigure, AudioMeterSubscribe,
    Authenticate, BrandingConfigure, ChannelSettings, ClearNext, CommandStart, CommitChannelBinding,
    CrawlConfigure, CrawlCue, CreditCancel, CreditCatalogue, CreditCommit, CreditConfigure, CreditConfirm,
    CreditCue, CreditImport, CreditLearn, CreditPreview, CreditRemove, CreditReplace, CreditSchedule, Cue,
    DeleteAutomation, DeleteDeckControl, DeleteOutput, DeletePlayoutBundle, DeletePluginRegistration,
    DeleteProtectedSchedule, DeleteResource, DeleteRuntimeProfile, DeleteSecret, DeleteValidationRule,
    DeployPlayoutBundle, Diagnostics, DiagnosticsExport, DigitalMediaConfigure, DigitalMediaImport,
    DigitalMediaLoad, DigitalMediaProbe, DigitalMediaRefresh, DigitalMediaScan, Export, FailoverConfigure,
    GetAudioMeters, GetAuditLog, GetCapabilities, GetDiagnostics, GetDirectorBoards, GetEntitlements,
    GetHostStatus, GetLicenseStatus, GetMultiViewerPresets, GetOperatorMessages, GetOutputRouting,
    GetPlayoutChannelOwnershipContext, GetPlayoutLog, GetRedundancyStatus, GetRemotePeerStatus, Halt,
    HostSettings, Import, InsertChannel, InsertGroup, ListChannelRuntimes, ListChannels, ListSchedules,
    ListWorkers, LiveInputCatalogue, LiveInputClear, LiveInputConfigure, LiveInputOverride, LiveInputProbe,
    LiveInputReturn, LiveInputStart, LiveInputStop, LoadMedia, MulticastDestinationAdd,
    MulticastDestinationConfiguration, MulticastDestinationRemove, MulticastDestinationUpdate,
    OutputConfigure, Pause, PowerDown, PrepareChannelBinding, PresentationConfigure, Reachability, Reconcile,
    Recover, Register, ReleaseLiveTransfer, Remove, Replace, ReplacePlan, RequestLiveTransfer, ResetFailover,
    Resume, ResumePlayoutChannel, RetentionConfigure, RollbackPlayoutBundle, SaveAutomation, SaveDeckControl,
    SaveLiveInput, SaveOutput, SavePluginRegistration, SaveProtectedSchedule, SaveResource,
    SaveRuntimeProfile, SaveSecret, SaveValidationRule, ScheduleConfigure, ScteConfigure, ScteMarkerIngress,
    ScteMarkerQueue, Shutdown, SlateConfigure, SlateCue, SlateCut, Snapshot, SpeakerConfigure, SpeakerCue,
    SpeakerMeterSubscribe, StagedPlan, StartScheduleRun, StorageConfigure, Take, TestOutput, TriggerFailover,
    WebPageConfigure, WebPageCue, convertPlaylist, convertPlaylistFile, extractHoldoverDisclosures,
    extractReport, pairRemoteDevice, returnToPrimary, revokeRemoteDevice, stabilizeOnStandby,
    startAutomation, stopAutomation, switchToStandby, takeOver
}

/// <summary>Counts of the demo content: fifteen sample clips, three channel logos
/// and five blocks.</summary>
public static class PlayoutDemoContent
{
    public const int ClipCount = 15;
    public const int LogoCount = 3;
    public const int BlockCount = 5;
}
/// <summary>How an export is rendered.</summary>
public enum PlayoutExportFormat { Csv, Json, Xlsx }

/// <summary>How large an HLS index may be: 3..60 segments, with 10 the default
/// (one minute at the fixed segment length).</summary>
public static class PlayoutHlsWindow
{
    /// <summary>
    /// With SegmentSeconds fixed at 6, the window spans 3 × 6 = 18 seconds at minimum, 10 × 6 = 60
    /// seconds by default and 60 × 6 = 360 seconds at most.
    /// </summary>
    public const int MinimumSegments = 3;
    public const int MaximumSegments = 60;
    public const int DefaultSegments = 10;
    /// <summary>The fixed segment length in seconds.</summary>
    public const int SegmentSeconds = 6;
}
public static class PlayoutProtocol
{
    /// <summary>
    /// Together with MinimumReadableVersion these bound versions 1 through 49; raising
    /// CurrentVersion leaves the lower bound where it is.
    /// </summary>
    public const int CurrentVersion = 49;
    public const int MinimumReadableVersion = 1;
    /// <summary>
    /// 16 * 1024 * 1024 is 16,777,216 bytes (16 MiB), a compile-time product well inside int range.
    /// </summary>
    public const int MaximumFrameBytes = 16 * 1024 * 1024;
    public const string DefaultPipeName = "lantanix-playout-v1";
    /// <summary>The fixed control port for the redundancy link, part of the
    /// protocol rather than a configurable value.</summary>
    public const int DefaultRedundancyPort = 8787;
}
