/*
 * Turns the open graphics editor and the open schedule event editor into an edited copy of
 * CurrentScheduleDraft and saves it. Both commands check their editor fields in order, report the
 * first problem through SetSetupError and stop there. They then build a DTO, either new or copied
 * from the selected item with `with`, and put it into a copy of the draft whose Revision is raised
 * by one. That copy goes to SaveDraftMutationAsync. The editor closes only when HasSetupError is
 * still false after the save, so a reported error leaves it open with the user's input.
 */
#pragma warning disable MVVMTK0034
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Contracts.Host;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The focused Playout screen: it shows the mini tabs (operation and
/// creation), the loaded media player area and the playlist thumbnail
/// strip.
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Applies the staged graphics setup. It writes a structured document on
    /// a copy of the draft.
    /// </summary>
    [RelayCommand]
    private async Task SaveGraphicsAsync()
    {
        // With no draft loaded or editing not allowed, the command returns silently and sets no
        // error.
        if (CurrentScheduleDraft is null || !CanEditSchedule)
        {
            return;
        }

        // Nothing selected counts as "Logo" at "TopRight", so an untouched editor still has to
        // pass the logo image check below.
        var kindId = SelectedGraphicsKind?.Id ?? "Logo";
        var anchorId = SelectedGraphicsAnchor?.Id ?? "TopRight";
        if (kindId == "Logo" && string.IsNullOrWhiteSpace(GraphicsMediaRevisionId))
        {
            SetSetupError(Localization.Get(
                "playoutGraphicsLogoRequired",
                "Choose an image for the logo."));
            return;
        }
        // Text and Crawl both render GraphicsText, so a blank value is refused for either kind.
        if ((kindId == "Text" || kindId == "Crawl")
            && string.IsNullOrWhiteSpace(GraphicsText))
        {
            SetSetupError(Localization.Get(
                "playoutGraphicsTextRequired",
                "Enter the text to show."));
            return;
        }
        // Only a crawl reads its crawl source selection; every other kind is forced to "Static",
        // so the location check below applies only to a crawl with a non-static source.
        var sourceId = kindId == "Crawl"
            ? SelectedGraphicsCrawlSource?.Id ?? "Static"
            : "Static";
        if (sourceId != "Static"
            && string.IsNullOrWhiteSpace(GraphicsCrawlSourceLocation))
        {
            SetSetupError(Localization.Get(
                "playoutGraphicsCrawlSourceRequired",
                "Enter the file, folder or address the crawl reads from."));
            return;
        }

        // With GraphicsWholeTime set, the offset stays 0 and the duration stays null, and the
        // layer is saved with no time window.
        var frames = 0L;
        long? window = null;
        if (!GraphicsWholeTime)
        {
            var framesPerSecond = ActiveFramesPerSecond();
            // Both window timecodes are parsed into frames at the active frame rate, so the same
            // text can give different frame counts on different channels.
            if (!PlayoutScheduleTimecode.TryParseDuration(GraphicsWindowFrom, framesPerSecond, out frames))
            {
                SetSetupError(Localization.Get(
                    "playoutGraphicsWindowFromInvalid",
                    "Enter the window start as a timecode."));
                return;
            }
            // A missing, unparsable or non-increasing end is one error; an end equal to the start
            // is refused too, so the window is never zero length.
            if (!PlayoutScheduleTimecode.TryParseDuration(GraphicsWindowTo, framesPerSecond, out var until)
                || until <= frames)
            {
                SetSetupError(Localization.Get(
                    "playoutGraphicsWindowToInvalid",
                    "The window end must be a timecode after its start."));
                return;
            }
            // The window is stored as a length, not an end. For example, From at frame 50 and To
            // at frame 300 give an offset of 50 and a duration of 250.
            window = until - frames;
        }

        // The field feed is only passed when it is switched on and has a non-blank location;
        // otherwise it is null.
        var fieldFeed = IsGraphicsFieldFeedUsed && !string.IsNullOrWhiteSpace(GraphicsFieldFeedLocation)
            ? GraphicsFieldFeedLocation.Trim()
            : null;
        // The feed refresh defaults to 600 seconds and is kept between one minute and one day. For
        // example, 30 becomes 60.
        var feedRefresh = Math.Clamp(GraphicsFieldFeedRefreshSeconds ?? 600, 60, 24 * 60 * 60);
        var feedPaths = GraphicsFieldFeedPaths.Trim();
        var fontFamily = string.IsNullOrWhiteSpace(SelectedGraphicsFontFamily)
            ? null
            : SelectedGraphicsFontFamily.Trim();
        // The decimal percent is clamped to 1–100 and then cast, which drops the fraction. For
        // example, 12.7 becomes 12.
        var size = (int)Math.Clamp(GraphicsSizePercent ?? 10m, 1m, 100m);
        var marginX = Math.Clamp(GraphicsMarginX ?? 48, 0, 4096);
        var marginY = Math.Clamp(GraphicsMarginY ?? 48, 0, 4096);
        var foreground = ToLayerHex(GraphicsForegroundColor);
        // The background is null unless it is switched on; the crawl and age rating branches below
        // then put a translucent black in its place.
        var background = GraphicsHasBackground ? ToLayerHex(GraphicsBackgroundColor) : null;
        // Any kind not matched here, "Clock" included, falls to the clock branch, which defaults
        // to "HH:mm:ss" and the channel's time zone. The crawl font defaults to half the size with
        // a floor of 2: size 10 gives 5, size 3 gives 2. Age rating clamps the size to 4–40 and
        // uses the first GraphicsAgeRatings entry when none is chosen. Squeeze clamps the size to
        // 25–100 and always passes GraphicsBackgroundColor, whatever GraphicsHasBackground says.
        // Its image is optional.
        var layerData = kindId switch
        {
            "Logo" => PlayoutGraphicsEditing.LogoJson(
                GraphicsMediaRevisionId.Trim(),
                anchorId,
                size,
                (int)Math.Clamp(GraphicsOpacityPercent ?? 100m, 0m, 100m),
                marginX,
                marginY),
            "Text" => PlayoutGraphicsEditing.TextJson(
                GraphicsText.Trim(),
                anchorId,
                size,
                marginX,
                marginY,
                foreground,
                background,
                fieldFeed,
                feedRefresh,
                feedPaths,
                fontFamily),
            "Crawl" => PlayoutGraphicsEditing.CrawlJson(
                GraphicsText.Trim(),
                (int)Math.Clamp(GraphicsSpeed ?? 120m, 10m, 600m),
                size,
                Math.Clamp(GraphicsCrawlFontSizePercent ?? Math.Max(2, size / 2), 1, 100),
                foreground,
                background ?? ToLayerHex(Avalonia.Media.Color.FromArgb(0xB0, 0x00, 0x00, 0x00)),
                GraphicsAtBottom,
                Math.Clamp(GraphicsRepeats ?? 0, 0, 1000),
                sourceId,
                sourceId == "Static" ? null : GraphicsCrawlSourceLocation.Trim(),
                Math.Clamp(GraphicsCrawlRefreshSeconds ?? 300, 30, 24 * 60 * 60),
                Math.Clamp(GraphicsCrawlHeadlineCount ?? 10, 0, 200),
                string.IsNullOrEmpty(GraphicsCrawlSeparator)
                    ? "   •   "
                    : GraphicsCrawlSeparator,
                fieldFeed,
                feedRefresh,
                feedPaths,
                fontFamily),
            "AgeRating" => PlayoutGraphicsEditing.AgeRatingJson(
                anchorId,
                marginX,
                marginY,
                Math.Clamp(size, 4, 40),
                foreground,
                background ?? ToLayerHex(Avalonia.Media.Color.FromArgb(0xA0, 0x00, 0x00, 0x00)),
                (int)Math.Clamp(GraphicsAgeRatingSeconds ?? 10m, 1m, 120m),
                fontFamily,
                (SelectedGraphicsAgeRating ?? GraphicsAgeRatings[0]).Id),
            "Squeeze" => PlayoutGraphicsEditing.SqueezeJson(
                Math.Clamp(size, 25, 100),
                anchorId,
                marginX,
                marginY,
                ToLayerHex(GraphicsBackgroundColor),
                string.IsNullOrWhiteSpace(GraphicsMediaRevisionId) ? null : GraphicsMediaRevisionId.Trim()),
            _ => PlayoutGraphicsEditing.ClockJson(
                string.IsNullOrWhiteSpace(GraphicsClockFormat)
                    ? "HH:mm:ss"
                    : GraphicsClockFormat.Trim(),
                anchorId,
                size,
                marginX,
                marginY,
                foreground,
                background,
                ActiveChannel?.TimeZoneId,
                fontFamily),
        };

        var fadeIn = NormaliseFade(GraphicsFadeInFrames);
        var fadeOut = NormaliseFade(GraphicsFadeOutFrames);
        // Whether a layer is selected decides between creating a layer and editing one; the same
        // test picks append or replace for the list below.
        var existing = SelectedGraphicsLayer?.Source;
        // A new layer gets an id of "graphics-" plus 32 hex digits and starts at revision 0. An
        // edit keeps the existing id and any field not listed, such as TemplateId, and raises its
        // revision by one. The layer number defaults to 1 and is clamped to 0–16 on both paths.
        var edited = existing is null
            ? new PlayoutSecondaryEventDto(
                Id: $"graphics-{Guid.NewGuid():N}",
                ParentEventId: SelectedGraphicsTarget?.Id,
                Kind: kindId,
                Layer: (int)Math.Clamp(GraphicsLayerNumber ?? 1m, 0m, 16m),
                OffsetFrames: frames,
                DurationFrames: window,
                TemplateId: null,
                FailurePolicy: GraphicsFailParent ? "FailParentEvent" : "ContinueWithoutLayer",
                Enabled: GraphicsEnabled,
                DataJson: layerData,
                Revision: 0,
                FadeInFrames: fadeIn,
                FadeOutFrames: fadeOut)
            : existing with
            {
                Kind = kindId,
                ParentEventId = SelectedGraphicsTarget?.Id,
                FailurePolicy = GraphicsFailParent
                    ? "FailParentEvent"
                    : "ContinueWithoutLayer",
                Layer = (int)Math.Clamp(GraphicsLayerNumber ?? 1m, 0m, 16m),
                OffsetFrames = frames,
                DurationFrames = window,
                Enabled = GraphicsEnabled,
                DataJson = layerData,
                FadeInFrames = fadeIn,
                FadeOutFrames = fadeOut,
                Revision = existing.Revision + 1,
            };

        // Saving always carries the complete updated list back, so the
        // server's add-or-replace happens explicitly here, never implied by
        // a missing entry.
        var edits = SelectedGraphicsLayer is null
            ? (CurrentScheduleDraft.SecondaryEvents ?? Array.Empty<PlayoutSecondaryEventDto>())
                .Append(edited)
                .ToArray()
            : (CurrentScheduleDraft.SecondaryEvents ?? Array.Empty<PlayoutSecondaryEventDto>())
                .Select(item => item.Id == edited.Id ? edited : item)
                .ToArray();
        // The draft carries its own revision, raised separately from the layer's, together with
        // the full secondary event list.
        await SaveDraftMutationAsync(CurrentScheduleDraft with
        {
            Revision = CurrentScheduleDraft.Revision + 1,
            SecondaryEvents = edits,
        });
        // A setup error recorded during the save keeps the graphics editor open.
        if (!HasSetupError)
        {
            IsGraphicsEditorOpen = false;
        }
    }

    /// <summary>Saves the open event editor: a new event or the selected one.</summary>
    [RelayCommand]
    private async Task SaveScheduleEventAsync()
    {
        // An event always belongs to a block, so without a parent block id the command returns
        // silently, as it does with no draft or no edit rights.
        if (CurrentScheduleDraft is null || ScheduleEventParentBlockId is null || !CanEditSchedule)
        {
            return;
        }
        // For a live source, the source id is overwritten from the selected live input. With none
        // selected it becomes empty, and the required check below reports it.
        if (IsEventLiveSource)
        {
            ScheduleEventSourceId = SelectedScheduleLiveInput?.Id ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(ScheduleEventTitle) || string.IsNullOrWhiteSpace(ScheduleEventSourceId))
        {
            // The message names the missing input that fits the source type: a live input or
            // media.
            SetSetupError(IsEventLiveSource
                ? Localization.Get("playoutScheduleLiveRequired", "Enter a title and choose a live input.")
                : Localization.Get("playoutScheduleEventRequired", "Enter a title and choose media."));
            return;
        }

        // The duration text is parsed into frames at the active channel's frame rate.
        if (!PlayoutScheduleTimecode.TryParseDuration(
                ScheduleEventDuration,
                ActiveFramesPerSecond(),
                out var duration))
        {
            SetSetupError(Localization.Get(
                "playoutScheduleDurationInvalid",
                "Use duration HH:mm:ss:ff."));
            return;
        }
        // An unselected trigger counts as "Follow". Start stays null for Follow and Manual, and
        // because PlannedStart is always assigned below, switching an event away from a timed
        // trigger clears its old start.
        var triggerId = SelectedEventTrigger?.Id ?? "Follow";
        PlayoutScheduledLocalTimeDto? start = null;
        if (triggerId == "HardTime"
            || triggerId == "JoinInProgress")
        {
            // Hard-time and join-in-progress both pin a broadcast clock
            // time; without one the rundown cannot sequence them.
            if (!TryRequiredLocal(ScheduleEventStart, out start))
            {
                SetSetupError(Localization.Get(
                    "playoutScheduleTimeInvalid",
                    "Use time in HH:mm:ss format."));
                return;
            }
        }
        PlayoutScheduledLocalTimeDto? manualDeadline = null;
        if (triggerId == "Manual")
        {
            // A manual item without a deadline starts the moment its slot
            // comes due, which defeats having it. Refuse it outright rather
            // than quietly storing a no-op.
            if (ScheduleEventManualDeadline is null)
            {
                SetSetupError(Localization.Get(
                    "playoutScheduleManualDeadlineRequired",
                    "A manual item needs a deadline: without one it starts by itself."));
                return;
            }
            if (!TryRequiredLocal(ScheduleEventManualDeadline, out manualDeadline))
            {
                // The deadline is present but does not parse as a local time.
                SetSetupError(Localization.Get(
                    "playoutScheduleTimeInvalid",
                    "Use time in HH:mm:ss format."));
                return;
            }
        }
        // An unselected kind counts as "File". Only "Live" maps to a live input source; every
        // other kind refers to a media asset revision.
        var kindId = SelectedEventKind?.Id ?? "File";
        var sourceKind = kindId == "Live"
            ? "LiveInput"
            : "MediaAssetRevision";
        // When the trim cannot be built, this method returns without a message of its own.
        if (!TryBuildEventTrim(kindId, duration, out var trim))
        {
            return;
        }
        // New events start from this template with order key "0/1"; an existing event is copied.
        // Both then go through the same `with` block, so editor values overwrite either one.
        // Policies that belong to other triggers are set to null, so a changed trigger leaves no
        // stale settings behind. Repeat count is clamped to 1–99. Tags are split on commas,
        // trimmed, emptied entries dropped and duplicates removed ignoring case, keeping the first
        // spelling: "news, News,,sport" becomes news and sport.
        var edited = (SelectedScheduleEvent?.Source ?? new PlayoutScheduleEventDto(
                Id: $"event-{Guid.NewGuid():N}",
                BlockId: ScheduleEventParentBlockId,
                OrderKey: "0/1",
                Kind: kindId,
                Title: ScheduleEventTitle,
                SourceKind: sourceKind,
                SourceReferenceId: ScheduleEventSourceId,
                TriggerType: triggerId,
                PlannedDurationFrames: duration,
                PlannedStart: null,
                Trim: null,
                OverrunPolicy: "Continue",
                MissingPolicy: "Fallback",
                Transition: "Cut",
                ManualWaitPolicy: null,
                ManualDeadline: null,
                HardTimeUnderrunPolicy: null,
                HardTimeOverrunPolicy: null,
                JoinPolicy: null,
                Notes: null,
                Tags: [],
                ExternalId: null,
                RepeatCount: 1,
                Revision: 0)) with
        {
            Kind = kindId,
            Title = ScheduleEventTitle.Trim(),
            SourceKind = sourceKind,
            SourceReferenceId = ScheduleEventSourceId.Trim(),
            TriggerType = triggerId,
            PlannedDurationFrames = duration,
            PlannedStart = start,
            OverrunPolicy = SelectedEventOverrunPolicy?.Id ?? "Continue",
            MissingPolicy = SelectedEventMissingPolicy?.Id ?? "Fallback",
            ManualWaitPolicy = triggerId == "Manual"
                ? SelectedEventManualWaitPolicy?.Id ?? "HoldCurrent"
                : null,
            ManualDeadline = triggerId == "Manual" ? manualDeadline : null,
            HardTimeUnderrunPolicy = triggerId == "HardTime"
                ? SelectedEventHardUnderrunPolicy?.Id ?? "Fill"
                : null,
            HardTimeOverrunPolicy = triggerId == "HardTime"
                ? SelectedEventHardOverrunPolicy?.Id ?? "TrimCurrent"
                : null,
            JoinPolicy = triggerId == "JoinInProgress"
                ? SelectedEventJoinPolicy?.Id ?? "SeekToScheduleOffset"
                : null,
            RepeatCount = (int)Math.Clamp(ScheduleEventRepeatCount ?? 1, 1, 99),
            Trim = trim,
            Notes = Optional(ScheduleEventNotes),
            Tags = ScheduleEventTags
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray(),
        };
        // A new event is added to the parent block, while an edited one is replaced by id wherever
        // it already sits.
        var updated = SelectedScheduleEvent is null
            ? PlayoutScheduleDraftEditing.AddEvent(CurrentScheduleDraft, ScheduleEventParentBlockId, edited)
            : PlayoutScheduleDraftEditing.UpdateEvent(CurrentScheduleDraft, edited);
        // Moving happens only for new events; editing never changes an event's position.
        if (SelectedScheduleEvent is null && _scheduleEventInsertAfterId is not null)
        {
            // A new event created from the "Insert after" command lands
            // right after that command's anchor instead of at the end of
            // the block.
            updated = PlayoutScheduleDraftEditing.MoveEventTo(
                updated, edited.Id, ScheduleEventParentBlockId, _scheduleEventInsertAfterId, atStart: false);
        }
        // The move, if any, is already part of the draft handed to the save, so placement and
        // content are stored together.
        await SaveDraftMutationAsync(updated);
        if (!HasSetupError)
        {
            IsScheduleEventEditorOpen = false;
            // The insert anchor is cleared only after a save without error; after a failed save,
            // the next attempt still places the event after the same anchor.
            _scheduleEventInsertAfterId = null;
        }
    }
}
