/*
 * Holds the bindable state for the playout workspace's schedule rule fields, rule preview, delete
 * confirmation, schedule strip, view switches and templates. The CommunityToolkit source generator
 * turns each attributed field into a public property that raises change notifications.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;
using LantaNix.Modules.BuiltIn;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using LantaNix.UI.Controls;
using LantaNix.UI.Diagnostics;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field produces a generated property named without the underscore
    /// and with a capital first letter, so _scheduleRuleCategory becomes ScheduleRuleCategory. Set
    /// the property rather than the field, or no change notification is raised.
    /// </summary>
    [ObservableProperty]
    private string _scheduleRuleCategory;

    [ObservableProperty]
    private string _scheduleRuleTag;

    /// <summary>
    /// Nullable, so the bound value can be empty, which is a separate state from TimeSpan.Zero.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _scheduleRuleStartTime;

    [ObservableProperty]
    private bool _scheduleRuleStartIsPromise;

    /// <summary>
    /// This and the following nullable decimals can hold no value, which is different from 0.
    /// </summary>
    [ObservableProperty]
    private decimal? _scheduleRuleCursor;

    [ObservableProperty]
    private bool _scheduleRuleRestartAtEnd;

    [ObservableProperty]
    private decimal? _scheduleRuleMinimumGapSeconds;

    [ObservableProperty]
    private decimal? _scheduleRuleMaximumItemsPerGap;

    /// <summary>
    /// There is one flag per weekday, seven in all, and each raises its own change notification.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleRuleMonday;

    [ObservableProperty]
    private bool _scheduleRuleTuesday;

    [ObservableProperty]
    private bool _scheduleRuleWednesday;

    [ObservableProperty]
    private bool _scheduleRuleThursday;

    [ObservableProperty]
    private bool _scheduleRuleFriday;

    [ObservableProperty]
    private bool _scheduleRuleSaturday;

    [ObservableProperty]
    private bool _scheduleRuleSunday;

    [ObservableProperty]
    private string _scheduleRulePreviewSummary;

    [ObservableProperty]
    private bool _isScheduleRulePreviewEmpty;

    [ObservableProperty]
    private string _scheduleRulePreviewTone;

    [ObservableProperty]
    private bool _canApplyScheduleRules;

    [ObservableProperty]
    private bool _isScheduleRuleDeleteConfirmationOpen;

    [ObservableProperty]
    private string _scheduleRuleDeleteMessage;

    /// <summary>
    /// Nullable, so null is a separate state from 0.0.
    /// </summary>
    [ObservableProperty]
    private double? _scheduleNowFraction;

    [ObservableProperty]
    private int _scheduleStripZoomHours;

    [ObservableProperty]
    private double _scheduleStripViewStart;

    [ObservableProperty]
    private bool _isTodayGridOpen;

    [ObservableProperty]
    private bool _hasTodayGrid;

    [ObservableProperty]
    private bool _isScheduleWeekView;

    [ObservableProperty]
    private bool _isScheduleRulesView;

    [ObservableProperty]
    private string _scheduleWeekRangeText;

    [ObservableProperty]
    private bool _isScheduleTemplateOpen;

    [ObservableProperty]
    private string _scheduleTemplateName;

    [ObservableProperty]
    private PlayoutScheduleTemplateViewModel _selectedScheduleTemplate;

    [ObservableProperty]
    private string _scheduleTemplateStatusText;
}
