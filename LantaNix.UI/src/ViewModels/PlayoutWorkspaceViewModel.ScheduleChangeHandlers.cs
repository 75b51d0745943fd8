/*
 * Change hooks for the schedule area's generated observable properties. Each one either raises
 * notifications for dependent read-only properties or starts a refresh. Import settings rerun
 * RefreshScheduleImportPreview, and copy settings go through NotifyScheduleCopyChanged. The week
 * and rules views are kept mutually exclusive, and each loads its data when it is turned on.
 */
namespace LantaNix.UI.ViewModels;

using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using LantaNix.UI.Services;

public sealed partial class PlayoutWorkspaceViewModel
{
    partial void OnSchedulePreviewWidthChanged(double value)
    {
        PersistSchedulePanels();
    }

    partial void OnSelectedScheduleEventCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasScheduleSelection));
        OnPropertyChanged(nameof(ScheduleBulkDeleteMessage));
        OnPropertyChanged(nameof(ScheduleSelectionCountText));
    }

    partial void OnSelectedScheduleCopySourceChanged(PlayoutNamedOption? value)
    {
        OnPropertyChanged(nameof(IsScheduleCopyDatePicked));
        NotifyScheduleCopyChanged();
    }

    partial void OnScheduleCopyPickedDateChanged(DateTime? value) => NotifyScheduleCopyChanged();

    partial void OnScheduleCopyBlocksChanged(bool value) => NotifyScheduleCopyChanged();

    partial void OnScheduleCopyDecorationChanged(bool value) => NotifyScheduleCopyChanged();

    partial void OnSelectedImportFrameRateChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnScheduleImportDefaultDurationSecondsChanged(decimal? value) => RefreshScheduleImportPreview();

    partial void OnScheduleImportHardTimesChanged(bool value) => RefreshScheduleImportPreview();

    partial void OnSelectedImportStartColumnChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnSelectedImportTitleColumnChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnSelectedImportMediaColumnChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnSelectedImportDurationColumnChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnSelectedImportExternalIdColumnChanged(PlayoutNamedOption? value) => RefreshScheduleImportPreview();

    partial void OnInlineEditRowIdChanged(string? value) =>
        OnPropertyChanged(nameof(IsScheduleInlineEditing));

    partial void OnScheduleQuickAddSearchChanged(string value) => RefreshScheduleQuickAddResults();

    /// <summary>
    /// A null quick-add item shows an em dash; otherwise its duration in frames is formatted at the
    /// active frame rate. CanConfirmScheduleQuickAdd is re-raised in both cases.
    /// </summary>
    partial void OnSelectedScheduleQuickAddItemChanged(PlayoutMediaItemViewModel? value)
    {
        ScheduleQuickAddDurationText = value is null
            ? "—"
            : PlayoutScheduleTimecode.FormatDuration(QuickAddDurationFrames(value),
                ActiveFramesPerSecond());

        OnPropertyChanged(nameof(CanConfirmScheduleQuickAdd));
    }

    partial void OnSelectedScheduleRuleKindChanged(PlayoutNamedOption? value)
    {
        OnPropertyChanged(nameof(IsScheduleRuleSlot));
        OnPropertyChanged(nameof(IsScheduleRuleFill));
    }

    /// <summary>
    /// Opening the today grid starts a refresh that is not awaited; closing it does nothing.
    /// </summary>
    partial void OnIsTodayGridOpenChanged(bool value)
    {
        if (value)
        {
            RefreshTodayGridSafeAsync();
        }
    }

    /// <summary>
    /// Turning week view on first turns rules view off. The rules hook then sees false and leaves
    /// week view alone, so the two hooks do not bounce.
    /// </summary>
    partial void OnIsScheduleWeekViewChanged(bool value)
    {
        if (value)
        {
            IsScheduleRulesView = false;
        }

        NotifyScheduleViewVisibility();

        if (value)
        {
            RefreshScheduleWeekSafeAsync();
        }
    }

    /// <summary>
    /// Mirror of the week view hook: turning rules view on turns week view off, then visibility is
    /// re-raised and the rules load.
    /// </summary>
    partial void OnIsScheduleRulesViewChanged(bool value)
    {
        if (value)
        {
            IsScheduleWeekView = false;
        }

        NotifyScheduleViewVisibility();

        if (value)
        {
            RefreshScheduleRulesSafeAsync();
        }
    }

    partial void OnScheduleTemplateNameChanged(string value) =>
        OnPropertyChanged(nameof(CanSaveScheduleTemplate));

    partial void OnSelectedScheduleTemplateChanged(PlayoutScheduleTemplateViewModel? value) =>
        OnPropertyChanged(nameof(CanApplyScheduleTemplate));
}
