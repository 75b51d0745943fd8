/*
 * Holds the bindable state for several schedule tools of the playout workspace: the copy report,
 * the import dialog with its column mapping, inline row editing, quick add and the schedule rule
 * editor. Every member is a partial property whose body the CommunityToolkit source generator
 * writes. A set raises PropertyChanging and PropertyChanged only when the new value differs from
 * the current one. The rest of the class reads and writes these values, and bound views refresh
 * through those notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Services;
using LantaNix.Core.Services.EasyAutomation;
using LantaNix.Core.Services.EasyAutomation.Block;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain.Validation;
using LantaNix.Playout.Media.Interchange;
using LantaNix.Playout.Rendering.Compilation;
using LantaNix.Playout.Rendering.DryRun;
using LantaNix.Playout.Rendering.Planning;
using LantaNix.Playout.Rendering.Requests;
using LantaNix.UI.Models;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    public partial string ScheduleCopyReportTone { get; set; }

    [ObservableProperty]
    public partial bool HasScheduleCopyReport { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportFrameRate { get; set; }

    [ObservableProperty]
    public partial bool IsScheduleImportOpen { get; set; }

    [ObservableProperty]
    public partial string ScheduleImportFileName { get; set; }

    [ObservableProperty]
    public partial string ScheduleImportBlockName { get; set; }

    /// <summary>
    /// Nullable, so the import form can hold no default duration at all rather than a forced zero.
    /// </summary>
    [ObservableProperty]
    public partial decimal? ScheduleImportDefaultDurationSeconds { get; set; }

    [ObservableProperty]
    public partial bool ScheduleImportHardTimes { get; set; }

    [ObservableProperty]
    public partial string ScheduleImportSummaryText { get; set; }

    [ObservableProperty]
    public partial string ScheduleImportSummaryTone { get; set; }

    /// <summary>
    /// A new error text also raises PropertyChanged for HasScheduleImportError, so anything bound
    /// to that name re-reads it whenever the text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScheduleImportError))]
    public partial string ScheduleImportErrorText { get; set; }

    [ObservableProperty]
    public partial bool HasScheduleImportSheet { get; set; }

    /// <summary>
    /// Each column choice is a PlayoutNamedOption, the same option type used for the import frame
    /// rate and the rule kind.
    /// </summary>
    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportStartColumn { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportTitleColumn { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportMediaColumn { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportDurationColumn { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedImportExternalIdColumn { get; set; }

    /// <summary>
    /// The row being edited is held as a single id string next to one edit text, so at most one row
    /// can be in inline edit at a time.
    /// </summary>
    [ObservableProperty]
    public partial string InlineEditRowId { get; set; }

    [ObservableProperty]
    public partial string ScheduleInlineEditText { get; set; }

    [ObservableProperty]
    public partial bool IsScheduleQuickAddOpen { get; set; }

    [ObservableProperty]
    public partial string ScheduleQuickAddSearch { get; set; }

    [ObservableProperty]
    public partial PlayoutMediaItemViewModel SelectedScheduleQuickAddItem { get; set; }

    [ObservableProperty]
    public partial string ScheduleQuickAddDurationText { get; set; }

    [ObservableProperty]
    public partial string ScheduleQuickAddBlockName { get; set; }

    [ObservableProperty]
    public partial string ScheduleQuickAddAddedText { get; set; }

    [ObservableProperty]
    public partial bool HasScheduleRules { get; set; }

    [ObservableProperty]
    public partial bool IsScheduleRuleEditorOpen { get; set; }

    [ObservableProperty]
    public partial bool IsScheduleRulePreviewOpen { get; set; }

    [ObservableProperty]
    public partial PlayoutScheduleRuleItemViewModel SelectedScheduleRule { get; set; }

    [ObservableProperty]
    public partial string ScheduleRuleName { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption SelectedScheduleRuleKind { get; set; }

    [ObservableProperty]
    public partial bool ScheduleRuleEnabled { get; set; }
}
