/*
 * Holds the editable state behind two schedule editors in the playout workspace: one for a
 * schedule block and one for a schedule event. The toolkit turns each private field into a public
 * bindable property that raises change notifications, so views and commands can read and write the
 * values through bindings. The block fields cover name, category, target start and duration,
 * policies and trigger. The event fields add open flags for the editor and its delete
 * confirmation, plus a parent block id and several policy choices.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The generated SelectedScheduleBlock property raises its change events only when the new
    /// value differs from the current one.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleBlockItemViewModel? _selectedScheduleBlock;

    [ObservableProperty]
    private string _scheduleBlockName = string.Empty;

    [ObservableProperty]
    private string _scheduleBlockCategory = string.Empty;

    [ObservableProperty]
    private TimeSpan? _scheduleBlockTargetStart;

    /// <summary>
    /// The target duration is kept as raw text, not as a TimeSpan, so any parsing happens wherever
    /// this string is read. Start times, by contrast, are nullable TimeSpan values.
    /// </summary>
    [ObservableProperty]
    private string _scheduleBlockTargetDuration = string.Empty;

    [ObservableProperty]
    private ScheduleOption? _selectedBlockHardEndPolicy;

    [ObservableProperty]
    private string _scheduleBlockFillerPolicy = string.Empty;

    [ObservableProperty]
    private bool _scheduleBlockWaitsForMark;

    [ObservableProperty]
    private string _scheduleBlockTriggerName = string.Empty;

    [ObservableProperty]
    private bool _isScheduleEventEditorOpen;

    [ObservableProperty]
    private bool _isScheduleEventDeleteConfirmationOpen;

    [ObservableProperty]
    private PlayoutScheduleEventItemViewModel? _selectedScheduleEvent;

    [ObservableProperty]
    private string? _scheduleEventParentBlockId = string.Empty;

    [ObservableProperty]
    private string _scheduleEventTitle = string.Empty;

    /// <summary>
    /// Changing the kind, source id, duration or missing policy also raises notifications for
    /// ScheduleEventDurationWarning and HasScheduleEventDurationWarning. This makes bound views
    /// re-read the warning whenever any of these four inputs changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private ScheduleOption? _selectedEventKind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private string _scheduleEventSourceId = string.Empty;

    [ObservableProperty]
    private ScheduleOption? _selectedEventTrigger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private string _scheduleEventDuration = string.Empty;

    [ObservableProperty]
    private TimeSpan? _scheduleEventStart;

    [ObservableProperty]
    private TimeSpan? _scheduleEventManualDeadline;

    [ObservableProperty]
    private ScheduleOption? _selectedEventOccurrence;

    [ObservableProperty]
    private ScheduleOption? _selectedEventOverrunPolicy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private ScheduleOption? _selectedEventMissingPolicy;

    [ObservableProperty]
    private ScheduleOption? _selectedEventManualWaitPolicy;

    [ObservableProperty]
    private ScheduleOption? _selectedEventHardUnderrunPolicy;

    [ObservableProperty]
    private ScheduleOption? _selectedEventHardOverrunPolicy;

    [ObservableProperty]
    private ScheduleOption? _selectedEventJoinPolicy;

    /// <summary>
    /// Tags and notes are stored as single free-text strings and are empty by default.
    /// </summary>
    [ObservableProperty]
    private string _scheduleEventTags = string.Empty;

    [ObservableProperty]
    private string _scheduleEventNotes = string.Empty;
}
