/*
 * Holds the schedule-editing state of the playout workspace view model as observable fields. The
 * CommunityToolkit source generator turns each field into a public property that raises change
 * notifications for bindings. Two fields also re-notify computed properties declared elsewhere in
 * the class.
 */
using LantaNix.Core.Library;
using LantaNix.Core.Models;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Contracts;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Nullable so the bound value can be empty; it starts at 2.
    /// </summary>
    [ObservableProperty] private decimal? _scheduleEventRepeatCount = 2;
    [ObservableProperty] private bool _isSchedulePublishConfirmationOpen;
    [ObservableProperty] private bool _supportsExternalTriggers;
    [ObservableProperty] private bool _canUndoScheduleEdit;
    [ObservableProperty] private bool _canRedoScheduleEdit;
    [ObservableProperty] private bool _isScheduleLibraryOpen;
    [ObservableProperty] private bool _isSchedulePreviewOpen;
    /// <summary>
    /// Side panels start at 260 and 340 units wide.
    /// </summary>
    [ObservableProperty] private double _scheduleLibraryWidth = 260;
    [ObservableProperty] private double _schedulePreviewWidth = 340;
    [ObservableProperty] private bool _isScheduleToolbarCompact;
    /// <summary>
    /// Changing the stacked layout also re-raises ChannelWorkspaceVerticalScroll, so its bindings
    /// re-read that computed value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChannelWorkspaceVerticalScroll))]
    private bool _isScheduleWorkspaceStacked;
    [ObservableProperty] private bool _isScheduleDayDeleteConfirmationOpen;
    [ObservableProperty] private string _scheduleDayDeleteMessage = string.Empty;
    [ObservableProperty] private bool _isProtectedEditConfirmationOpen;
    [ObservableProperty] private string _protectedEditEventsText = string.Empty;
    [ObservableProperty] private int _selectedScheduleEventCount;
    [ObservableProperty] private bool _isScheduleBulkDeleteConfirmationOpen;
    [ObservableProperty] private PlayoutScheduleEventRowViewModel? _onAirScheduleRow;
    [ObservableProperty] private bool _isScheduleChecksOpen;
    /// <summary>
    /// Toggling trimming re-raises the trim hint and both duration-warning properties, which depend
    /// on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventTrimHint))]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private bool _isScheduleEventTrimmed;
    /// <summary>
    /// Both trim points start as all-zero timecode text.
    /// </summary>
    [ObservableProperty] private string _scheduleEventTrimIn = "00:00:00:00";
    [ObservableProperty] private string _scheduleEventTrimOut = "00:00:00:00";
    /// <summary>
    /// Starts with a no-changes message for the selected day.
    /// </summary>
    [ObservableProperty] private string _scheduleSaveStateText = "해당 일자 변경 없음";
    [ObservableProperty] private bool _isScheduleSaveStateVisible;
    [ObservableProperty] private bool _isScheduleCopyDayOpen;
    [ObservableProperty] private PlayoutNamedOption? _selectedScheduleCopySource;
    [ObservableProperty] private DateTime? _scheduleCopyPickedDate;
    /// <summary>
    /// All three copy options start enabled, so a day copy includes blocks, events and decoration
    /// unless the user unchecks them.
    /// </summary>
    [ObservableProperty] private bool _scheduleCopyBlocks = true;
    [ObservableProperty] private bool _scheduleCopyEvents = true;
    [ObservableProperty] private bool _scheduleCopyDecoration = true;
    [ObservableProperty] private string _scheduleCopyReportText = string.Empty;
}
