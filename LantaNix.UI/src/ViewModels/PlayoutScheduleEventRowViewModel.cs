/*
 * Immutable record for one event row of the scheduled rundown, built from precomputed column
 * texts, issue and boundary flags, and a row state, and handing the wrapped event's source Id to
 * the base row record. Its computed properties either test the single RowState value or forward to
 * the wrapped event and its Source. The editing flags are init-only, so entering or leaving edit
 * mode means producing a new row instance, for example with a record with-expression.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// "EVENT" row of the scheduled rundown. Carries the wrapped playlist-item view model together with
/// the derived planned / estimated / in-out / actual columns.
/// </summary>
public sealed record PlayoutScheduleEventRowViewModel(
    PlayoutScheduleEventItemViewModel Event,
    string BlockName,
    string PlannedStartText,
    string EstimatedStartText,
    string ActualText,
    string InOutText,
    string IndicatorsText,
    int IssueCount,
    bool IsHardTime,
    bool HasGapBefore,
    bool HasOverlapBefore,
    string BoundaryNoteText,
    PlayoutScheduleRowState RowState) : PlayoutScheduleRowViewModel(Event.Source.Id)
{
    public bool IsOnAir => RowState == PlayoutScheduleRowState.OnAir;

    public bool IsNext => RowState == PlayoutScheduleRowState.Next;

    public bool IsProtected => RowState == PlayoutScheduleRowState.Protected;

    public bool IsPlayed => RowState == PlayoutScheduleRowState.Played;

    public bool IsFuture => RowState == PlayoutScheduleRowState.Future;

    /// <summary>
    /// The protected zone spans three states (on air, next and protected), so Played and Future
    /// rows fall outside it.
    /// </summary>
    public bool IsInProtectedZone => RowState is PlayoutScheduleRowState.OnAir or PlayoutScheduleRowState.Next or PlayoutScheduleRowState.Protected;

    public string Title => Event.Title;

    public string DurationText => Event.DurationText;

    public string KindText => Event.KindText;

    /// <summary>
    /// Kind checks compare exact, case-sensitive strings, so "live" matches none of these flags.
    /// </summary>
    public bool IsLiveKind => Event.Source.Kind == "Live";

    public bool IsFileKind => Event.Source.Kind == "File";

    public bool IsSlateKind => Event.Source.Kind == "Slate";

    public bool IsFillerKind => Event.Source.Kind == "Filler";

    public bool IsStillKind => Event.Source.Kind == "Still";

    /// <summary>
    /// Slate, Filler and any unrecognised kind all fall through to "Muted".
    /// </summary>
    public string KindTone => Event.Source.Kind switch
    {
        "Live" => "Critical",
        "File" => "Info",
        "Still" => "Healthy",
        _ => "Muted"
    };

    /// <summary>Hex color of the row's owning block category.</summary>
    public string CategoryColorHex => PlayoutScheduleCategoryColors.HexFor(BlockCategory);

    /// <summary>Block category driving <see cref="CategoryColorHex"/>.</summary>
    public string BlockCategory { get; init; } = "Editorial";

    public bool IsEditingTitle { get; init; }

    public bool IsEditingDuration { get; init; }

    public bool IsEditingAnything => IsEditingTitle || IsEditingDuration;

    public bool IsShowingTitle => !IsEditingTitle;

    public bool IsShowingDuration => !IsEditingDuration;

    public string TriggerText => Event.TriggerText;

    public string SourceText => Event.SourceText;

    /// <summary>
    /// The comparison ignores case under the current culture, so a source "clip" beside the title
    /// "Clip" counts as not distinct.
    /// </summary>
    public bool IsSourceDistinct => !string.Equals(SourceText, Title, StringComparison.CurrentCultureIgnoreCase);

    public bool CanMoveEarlier => Event.CanMoveEarlier;

    public bool CanMoveLater => Event.CanMoveLater;

    /// <summary>
    /// A blocking issue outranks a warning, so an event with both yields "Critical".
    /// </summary>
    public string SeverityTone => Event.HasBlockingIssue
        ? "Critical"
        : Event.HasWarning
            ? "Warning"
            : "Healthy";

    public bool HasIssues => IssueCount > 0;

    public string IssueCountText => IssueCount.ToString(CultureInfo.CurrentCulture);

    /// <summary>True when a gap or an overlap precedes this row.</summary>
    public bool HasBoundaryNote => HasGapBefore || HasOverlapBefore;

    /// <summary>
    /// An em dash placeholder is treated as no actual time, just like null or empty text.
    /// </summary>
    public bool HasActual => !string.IsNullOrEmpty(ActualText) && ActualText != "—";
}
