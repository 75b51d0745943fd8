/*
 * Holds the observable state that views bind to for the playout workspace: the operator layout and
 * key map, how stale the runtime data is, the active channel, and the schedule's date, version,
 * readiness, draft and published versions, day segments, selection and editor dialogs. Each field
 * is marked [ObservableProperty], so the CommunityToolkit source generator creates a matching
 * public property that raises change notifications. Code elsewhere in the class must assign those
 * generated properties, not the fields, for bound views to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Controls;
using System;
using System.Collections.Generic;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private PlayoutOperatorLayout operatorLayout = PlayoutOperatorLayout.Empty;

    /// <summary>
    /// Starts as an empty collection instead of null, so bindings can enumerate it before any key
    /// map is loaded.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PlayoutKeyMapEntry> keyboardMapEntries = [];

    [ObservableProperty]
    private bool isRuntimeStale;

    [ObservableProperty]
    private string runtimeStaleText = "Dane ramowki sa swieze.";

    [ObservableProperty]
    private PlayoutChannelItemViewModel? activeChannel;

    [ObservableProperty]
    private string scheduleDateText = string.Empty;

    /// <summary>
    /// Nullable, so the picker can show no date at all. It is a separate field from the text form
    /// above.
    /// </summary>
    [ObservableProperty]
    private DateTime? scheduleDatePickerValue;

    [ObservableProperty]
    private string scheduleStateText = "Ramowka nieaktywna";

    [ObservableProperty]
    private string scheduleVersionText = string.Empty;

    [ObservableProperty]
    private string scheduleReadinessText = "Ramowka nie zostala jeszcze opublikowana.";

    [ObservableProperty]
    private string scheduleReadinessShortText = "-";

    [ObservableProperty]
    private string scheduleReadinessCountText = string.Empty;

    [ObservableProperty]
    private string scheduleReadinessTone = "neutral";

    [ObservableProperty]
    private string scheduleNowText = "Na antenie: -";

    [ObservableProperty]
    private string scheduleNextText = "Nastepne: -";

    [ObservableProperty]
    private bool hasSchedule;

    [ObservableProperty]
    private bool hasScheduleDraft;

    [ObservableProperty]
    private bool hasPublishedSchedule;

    [ObservableProperty]
    private bool hasScheduleBlockingIssues;

    /// <summary>
    /// Both counts start at zero.
    /// </summary>
    [ObservableProperty]
    private int scheduleBlockingCount;

    [ObservableProperty]
    private int scheduleWarningCount;

    [ObservableProperty]
    private PlayoutRundownVersionDto? currentScheduleDraft;

    [ObservableProperty]
    private PlayoutRundownVersionDto? currentPublishedSchedule;

    [ObservableProperty]
    private bool hasScheduleHorizons;

    [ObservableProperty]
    private string scheduleFirstRiskText = string.Empty;

    [ObservableProperty]
    private bool hasScheduleFirstRisk;

    /// <summary>
    /// Starts empty in the same way as the key map entries, so views can enumerate it before any
    /// segments are set.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ScheduleDaySegment> scheduleDaySegments = [];

    [ObservableProperty]
    private bool hasScheduleDaySegments;

    /// <summary>
    /// The selection is kept both as an event id and as a row view model.
    /// </summary>
    [ObservableProperty]
    private string? selectedScheduleEventId;

    [ObservableProperty]
    private PlayoutScheduleRowViewModel? selectedScheduleRow;

    [ObservableProperty]
    private bool isScheduleBlockEditorOpen;

    [ObservableProperty]
    private bool isScheduleBlockDeleteConfirmationOpen;
}
