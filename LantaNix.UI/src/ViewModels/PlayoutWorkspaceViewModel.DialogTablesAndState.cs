/*
 * Holds the fixed lookup tables for the playout workspace view model: the dialog-open flags with
 * their readers, inline and nested confirmations, panel flags, gate-to-hint dependencies, built-in
 * categories and event triggers. It also has small checks that compare a captured state record
 * with the view model's current client, channel, date, draft and generation. Each check returns
 * true only while every captured field still matches, so a caller holding a captured state can
 * tell whether its context has moved on. The derived name tables are built from DialogFlags during
 * static initialization, so they depend on being declared after it in this file.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Parsed once when the type is initialized, so every use shares one Color value.
    /// </summary>
    public static readonly Color DefaultGroupColor = Color.Parse("#558FB4");

    /// <summary>
    /// Page errors stay up for 15 seconds and save status for 4 seconds; both are fixed TimeSpans
    /// that any instance can read.
    /// </summary>
    public static readonly TimeSpan PageErrorDisplay = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SaveStateDisplay = TimeSpan.FromSeconds(4);

    // Dialog bookkeeping data. `DialogFlags` lists every dialog open flag with
    // its reader; `InlineDialogFlags` are the inline confirmations (not modal
    // dialogs); `NestedConfirmationParents` maps a nested confirmation to the
    // dialog that holds it. `PanelOpenPropertyNames` lists the panel open flags.
    private static readonly (string Name, Func<PlayoutWorkspaceViewModel, bool> IsOpen)[] DialogFlags =
    [
        (nameof(IsChannelSetupOpen), static vm => vm.IsChannelSetupOpen),
        (nameof(IsGroupSetupOpen), static vm => vm.IsGroupSetupOpen),
        (nameof(IsChannelPlacementOpen), static vm => vm.IsChannelPlacementOpen),
        (nameof(IsChannelDeleteConfirmationOpen), static vm => vm.IsChannelDeleteConfirmationOpen),
        (nameof(IsGroupEditorOpen), static vm => vm.IsGroupEditorOpen),
        (nameof(IsGroupDeleteConfirmationOpen), static vm => vm.IsGroupDeleteConfirmationOpen),
        (nameof(IsScheduleBlockEditorOpen), static vm => vm.IsScheduleBlockEditorOpen),
        (nameof(IsScheduleBlockDeleteConfirmationOpen), static vm => vm.IsScheduleBlockDeleteConfirmationOpen),
        (nameof(IsScheduleEventEditorOpen), static vm => vm.IsScheduleEventEditorOpen),
        (nameof(IsScheduleQuickAddOpen), static vm => vm.IsScheduleQuickAddOpen),
        (nameof(IsScheduleCopyDayOpen), static vm => vm.IsScheduleCopyDayOpen),
        (nameof(IsScheduleTemplateOpen), static vm => vm.IsScheduleTemplateOpen),
        (nameof(IsScheduleEventDeleteConfirmationOpen), static vm => vm.IsScheduleEventDeleteConfirmationOpen),
        (nameof(IsSchedulePublishConfirmationOpen), static vm => vm.IsSchedulePublishConfirmationOpen),
        (nameof(IsProtectedEditConfirmationOpen), static vm => vm.IsProtectedEditConfirmationOpen),
        (nameof(IsScheduleBulkDeleteConfirmationOpen), static vm => vm.IsScheduleBulkDeleteConfirmationOpen),
        (nameof(IsScheduleDayDeleteConfirmationOpen), static vm => vm.IsScheduleDayDeleteConfirmationOpen),
        (nameof(IsScheduleImportOpen), static vm => vm.IsScheduleImportOpen),
        (nameof(IsScheduleRuleEditorOpen), static vm => vm.IsScheduleRuleEditorOpen),
        (nameof(IsScheduleRulePreviewOpen), static vm => vm.IsScheduleRulePreviewOpen),
        (nameof(IsScheduleRuleDeleteConfirmationOpen), static vm => vm.IsScheduleRuleDeleteConfirmationOpen),
        (nameof(IsScheduleTemplateDeleteConfirmationOpen), static vm => vm.IsScheduleTemplateDeleteConfirmationOpen),
        (nameof(IsBrandingPresetDeleteConfirmationOpen), static vm => vm.IsBrandingPresetDeleteConfirmationOpen),
        (nameof(IsMediaImportOpen), static vm => vm.IsMediaImportOpen),
        (nameof(IsMediaPickerOpen), static vm => vm.IsMediaPickerOpen),
        (nameof(IsMediaWatchFolderManagerOpen), static vm => vm.IsMediaWatchFolderManagerOpen),
        (nameof(IsMediaWatchFolderEditorOpen), static vm => vm.IsMediaWatchFolderEditorOpen),
        (nameof(IsMediaWatchFolderDeleteConfirmationOpen), static vm => vm.IsMediaWatchFolderDeleteConfirmationOpen),
        (nameof(IsMediaAssetEditorOpen), static vm => vm.IsMediaAssetEditorOpen),
        (nameof(IsMediaRelinkConfirmationOpen), static vm => vm.IsMediaRelinkConfirmationOpen),
        (nameof(IsMediaDeleteConfirmationOpen), static vm => vm.IsMediaDeleteConfirmationOpen),
        (nameof(IsLiveInputEditorOpen), static vm => vm.IsLiveInputEditorOpen),
        (nameof(IsLiveInputDeleteConfirmationOpen), static vm => vm.IsLiveInputDeleteConfirmationOpen),
        (nameof(IsOutputVariantEditorOpen), static vm => vm.IsOutputVariantEditorOpen),
        (nameof(IsOutputVariantDeleteConfirmationOpen), static vm => vm.IsOutputVariantDeleteConfirmationOpen),
        (nameof(IsOutputEndpointEditorOpen), static vm => vm.IsOutputEndpointEditorOpen),
        (nameof(IsOutputEndpointDeleteConfirmationOpen), static vm => vm.IsOutputEndpointDeleteConfirmationOpen),
        (nameof(IsChannelStartConfirmationOpen), static vm => vm.IsChannelStartConfirmationOpen),
        (nameof(IsChannelStopConfirmationOpen), static vm => vm.IsChannelStopConfirmationOpen),
        (nameof(IsChannelRestartConfirmationOpen), static vm => vm.IsChannelRestartConfirmationOpen),
        (nameof(IsTakeNextConfirmationOpen), static vm => vm.IsTakeNextConfirmationOpen),
        (nameof(IsAsRunNoteOpen), static vm => vm.IsAsRunNoteOpen),
        (nameof(IsDiagnosticsOpen), static vm => vm.IsDiagnosticsOpen),
        (nameof(IsSkipConfirmationOpen), static vm => vm.IsSkipConfirmationOpen),
        (nameof(IsAlertAcknowledgementOpen), static vm => vm.IsAlertAcknowledgementOpen),
        (nameof(IsKeyboardMapOpen), static vm => vm.IsKeyboardMapOpen),
        (nameof(IsFirstAirOpen), static vm => vm.IsFirstAirOpen),
        (nameof(IsDemoContentConfirmationOpen), static vm => vm.IsDemoContentConfirmationOpen),
        (nameof(IsDiscardEditsConfirmationOpen), static vm => vm.IsDiscardEditsConfirmationOpen),
        (nameof(IsGraphicsEditorOpen), static vm => vm.IsGraphicsEditorOpen),
        (nameof(IsGraphicsDeleteConfirmationOpen), static vm => vm.IsGraphicsDeleteConfirmationOpen),
        (nameof(IsRedundancyOpen), static vm => vm.IsRedundancyOpen),
        (nameof(IsChannelPairOpen), static vm => vm.IsChannelPairOpen),
        (nameof(IsChannelPairTransferConfirmationOpen), static vm => vm.IsChannelPairTransferConfirmationOpen),
        (nameof(IsSwitchoverConfirmationOpen), static vm => vm.IsSwitchoverConfirmationOpen),
        (nameof(IsReturnToPrimaryConfirmationOpen), static vm => vm.IsReturnToPrimaryConfirmationOpen),
        (nameof(IsHostShutdownConfirmationOpen), static vm => vm.IsHostShutdownConfirmationOpen),
    ];
    /// <summary>
    /// Both names also appear in DialogFlags, so this set marks a subset of tracked dialogs rather
    /// than adding new ones. Neither is a key in NestedConfirmationParents. Lookups are ordinal, so
    /// only the exact nameof strings match.
    /// </summary>
    private static readonly HashSet<string> InlineDialogFlags = new(StringComparer.Ordinal)
    {
        nameof(IsScheduleBulkDeleteConfirmationOpen),
        nameof(IsBrandingPresetDeleteConfirmationOpen),
    };
    /// <summary>
    /// Every key and every value here is also a name in DialogFlags. A confirmation has at most one
    /// parent, but one parent can hold several: IsRedundancyOpen is the parent of both the
    /// switchover and the return-to-primary confirmations. Rule deletion hangs off the rule
    /// preview, not the rule editor. Keys are matched ordinally and case-sensitively.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> NestedConfirmationParents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["IsGroupDeleteConfirmationOpen"] = nameof(IsGroupEditorOpen),
            ["IsChannelDeleteConfirmationOpen"] = nameof(IsChannelPlacementOpen),
            ["IsScheduleBlockDeleteConfirmationOpen"] = nameof(IsScheduleBlockEditorOpen),
            ["IsScheduleEventDeleteConfirmationOpen"] = nameof(IsScheduleEventEditorOpen),
            ["IsScheduleRuleDeleteConfirmationOpen"] = nameof(IsScheduleRulePreviewOpen),
            ["IsScheduleTemplateDeleteConfirmationOpen"] = nameof(IsScheduleTemplateOpen),
            ["IsMediaRelinkConfirmationOpen"] = nameof(IsMediaAssetEditorOpen),
            ["IsMediaWatchFolderDeleteConfirmationOpen"] = nameof(IsMediaWatchFolderEditorOpen),
            ["IsLiveInputDeleteConfirmationOpen"] = nameof(IsLiveInputEditorOpen),
            ["IsOutputVariantDeleteConfirmationOpen"] = nameof(IsOutputVariantEditorOpen),
            ["IsOutputEndpointDeleteConfirmationOpen"] = nameof(IsOutputEndpointEditorOpen),
            ["IsGraphicsDeleteConfirmationOpen"] = nameof(IsGraphicsEditorOpen),
            ["IsSwitchoverConfirmationOpen"] = nameof(IsRedundancyOpen),
            ["IsReturnToPrimaryConfirmationOpen"] = nameof(IsRedundancyOpen),
            ["IsHostShutdownConfirmationOpen"] = nameof(IsDiagnosticsOpen),
        };
    /// <summary>
    /// Built from DialogFlags during static initialization, so DialogFlags must stay above it in
    /// this file. Declared lower, DialogFlags would still be null here and the Select would throw.
    /// </summary>
    private static readonly HashSet<string> DialogFlagNames = new(
        DialogFlags.Select(static flag => flag.Name),
        StringComparer.Ordinal);
    /// <summary>
    /// A separate array copy of the same names, kept in DialogFlags order (IsChannelSetupOpen
    /// first, IsHostShutdownConfirmationOpen last). It relies on the same declaration-order rule as
    /// DialogFlagNames.
    /// </summary>
    internal static IReadOnlyList<string> DialogOpenPropertyNames { get; } =
        DialogFlags.Select(static flag => flag.Name).ToArray();
    /// <summary>
    /// None of these four names appears in DialogFlags, so panels are kept apart from the dialog
    /// list and from DialogFlagNames membership.
    /// </summary>
    internal static IReadOnlyList<string> PanelOpenPropertyNames { get; } =
    [
        nameof(IsScheduleLibraryOpen),
        nameof(IsSchedulePreviewOpen),
        nameof(IsScheduleChecksOpen),
        nameof(IsTodayGridOpen),
    ];

    // Maps each gate property to the hint properties that depend on it.
    private static readonly Dictionary<string, string[]> GateHints = new(StringComparer.Ordinal)
    {
        [nameof(IsMonitorMode)] =
        [
            nameof(ScheduleEditHint),
            nameof(AddGraphicsLayerHint),
            nameof(TakeNextHint),
            nameof(StartHint),
            nameof(SkipNextHint),
            nameof(HoldHint),
            nameof(ResumeHint),
            nameof(PublishScheduleHint),
        ],
        [nameof(CanPublishSchedule)] =
        [
            nameof(PublishScheduleHint),
        ],
        [nameof(CanConfigureLiveInputs)] =
        [
            nameof(AddLiveInputHint),
        ],
        [nameof(CanEditSchedule)] =
        [
            nameof(ScheduleEditHint),
            nameof(AddGraphicsLayerHint),
        ],
        [nameof(CanBeginTakeNext)] =
        [
            nameof(TakeNextHint),
        ],
        [nameof(CanBeginChannelStart)] =
        [
            nameof(StartHint),
        ],
        [nameof(CanBeginSkipNext)] =
        [
            nameof(SkipNextHint),
        ],
        [nameof(CanHoldChannel)] =
        [
            nameof(HoldHint),
        ],
        [nameof(CanResumeChannel)] =
        [
            nameof(ResumeHint),
        ],
        [nameof(HasScheduleProblemToVisit)] =
        [
            nameof(NextProblemHint),
        ],
        [nameof(ChannelRuntimeFramesText)] =
        [
            nameof(IsRuntimeFrameCountVisible),
        ],
        [nameof(ChannelRuntimeFallbackText)] =
        [
            nameof(IsRuntimeFallbackCountVisible),
        ],
        [nameof(OperatorLayout)] =
        [
            nameof(IsRuntimeFrameCountVisible),
            nameof(IsRuntimeFallbackCountVisible),
        ],
    };

    /// <summary>
    /// Each pair is a localization key plus English fallback text, the same two arguments
    /// Localization.Get takes in AbandonProtectedEdit. There are thirteen entries, with Other last.
    /// </summary>
    private static readonly (string Key, string Fallback)[] BuiltInCategoryKeys =
    [
        ("playoutCategoryProgramme", "Programme"),
        ("playoutCategoryNews", "News"),
        ("playoutCategorySport", "Sport"),
        ("playoutCategoryFilm", "Film"),
        ("playoutCategorySeries", "Series"),
        ("playoutCategoryChildren", "Children"),
        ("playoutCategoryMusic", "Music"),
        ("playoutCategoryAdvertising", "Advertising"),
        ("playoutCategoryTrailer", "Trailer"),
        ("playoutCategoryIdent", "Ident"),
        ("playoutCategoryJingle", "Jingle"),
        ("playoutCategoryWeather", "Weather"),
        ("playoutCategoryOther", "Other"),
    ];

    /// <summary>
    /// Five triggers, each built by Option from an identifier, a localization key and a fallback
    /// label, in the same key-plus-fallback pattern as the category table.
    /// </summary>
    private static readonly ScheduleOption[] AllEventTriggers =
    [
        Option("Follow", "playoutOptionAfterPrevious", "After previous"),
        Option("HardTime", "playoutOptionExactTime", "Exact time"),
        Option("Manual", "playoutOptionManualTake", "Manual take"),
        Option("JoinInProgress", "playoutOptionJoinInProgress", "Join in progress"),
        Option("External", "playoutOptionExternalTrigger", "External trigger"),
    ];

    /// <summary>
    /// All four checks must pass. The generation is compared by value: captured 7 against a current
    /// _brandingPreviewGeneration of 8 fails. Client and draft are compared by reference, so a new
    /// client object or a new draft object fails even when its contents are equal. When
    /// ActiveChannel is null, the channel check fails unless the captured Id is also null. The
    /// state is passed by ref and only read.
    /// </summary>
    private bool IsBrandingPreviewCurrent(ref PlayoutWorkspaceViewModel.BrandingPreviewState state) =>
        state.generation == _brandingPreviewGeneration
        && ReferenceEquals(state.client, _client)
        && state.channel.Id == ActiveChannel?.Id
        && ReferenceEquals(state.draft, CurrentScheduleDraft);

    /// <summary>
    /// Same staleness idea without a generation. The date is compared as text against
    /// ScheduleDateText, so a differently formatted string for the same day fails. A null captured
    /// channelId matches only while there is no active channel.
    /// </summary>
    private bool IsScheduleRequestCurrent(ref PlayoutWorkspaceViewModel.ScheduleRequestState state) =>
        ReferenceEquals(state.client, _client)
        && ReferenceEquals(state.draft, CurrentScheduleDraft)
        && state.channelId == ActiveChannel?.Id
        && state.date == ScheduleDateText;

    // Resolves a channel's display name from the cached workspace snapshot,
    // then from the channel groups, falling back to the id itself.
    private string ResolveChannelName(string id)
    {
        // With no cached snapshot, or no matching channel, or a matching channel whose Name is
        // null, this yields null and the group search runs.
        var fromCache = _lastWorkspaceSnapshot?.Channels.FirstOrDefault(channel => channel.Id == id)?.Name;
        // The id itself is the final fallback, so a non-null id always returns a non-null name.
        return fromCache ?? ChannelGroups.SelectMany(group => group.Channels).FirstOrDefault(channel => channel.Id == id)?.Name ?? id;
    }

    /// <summary>
    /// A row counts as being edited inline only when its Id equals InlineEditRowId.
    /// </summary>
    private bool IsInlineEditRow(PlayoutScheduleEventRowViewModel row) => row.Id == InlineEditRowId;

    /// <summary>
    /// An empty context is never current. The &amp;&amp; chain stops at the draft Id check, so
    /// Revision is read only after the current draft's Id has matched. Example: a captured revision
    /// of 12 fails once the draft reaches revision 13, even with the same channel, date and draft
    /// Id.
    /// </summary>
    private bool IsProtectedEditContextCurrent(ref PlayoutWorkspaceViewModel.ProtectedEditState state) =>
        state.context.HasValue
        && ActiveChannel?.Id == state.context.Value.Channel
        && ScheduleDateText == state.context.Value.Date
        && CurrentScheduleDraft?.Id == state.context.Value.Draft
        && CurrentScheduleDraft.Revision == state.context.Value.Revision;

    private void AbandonProtectedEdit(ref PlayoutWorkspaceViewModel.ProtectedEditState state)
    {
        // Cancelling comes first, so the setup error is the last thing set in this method.
        CancelProtectedEdit();
        // The message is looked up by key, and the English text is the fallback.
        SetSetupError(Localization.Get("playoutProtectedEditChanged", "The schedule has changed. Review it and repeat the edit."));
    }

    /// <summary>
    /// Positional record structs give value equality and lowercase members, which match the
    /// state.generation-style reads in the checks above.
    /// </summary>
    private record struct BrandingPreviewState(long generation, PlayoutHostClient? client, PlayoutChannelItemViewModel channel, PlayoutRundownVersionDto? draft);
    /// <summary>
    /// channelId is nullable, so a request captured with no active channel stays current only while
    /// none is active.
    /// </summary>
    private record struct ScheduleRequestState(PlayoutHostClient? client, PlayoutRundownVersionDto? draft, string? channelId, string date);
    /// <summary>
    /// A null context means no protected edit has been captured, and IsProtectedEditContextCurrent
    /// then returns false.
    /// </summary>
    private record struct ProtectedEditState((string Channel, string Date, string Draft, long Revision)? context);
}
