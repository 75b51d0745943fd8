/*
 * Backs the schedule-rule part of the playout workspace: it filters library media for quick add,
 * loads a channel's rules from the host and shows them in order, and edits them through flat
 * editor fields. Those fields hold seconds and checkboxes, which become frames and weekday numbers
 * only when a rule is saved. Saves, deletes, toggles and reorders go through the host client and
 * end by reloading the rules, so the list always shows the host's copy rather than local edits.
 * Preview and apply both ask the host to generate the day's schedule and share one renderer for
 * the resulting placements and notes. Deleting takes two steps: a pending item is held until the
 * user confirms or cancels.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts.Host;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
	/// <summary>
	/// Rebuilds the quick-add list from MediaItems. Only items with a RevisionId are listed. An
	/// empty search matches everything; otherwise the title is matched case-insensitively in the
	/// current culture and the canonical path ordinally. At most 200 items are kept.
	/// </summary>
	internal void RefreshScheduleQuickAddResults()
	{
		string trimmed = ScheduleQuickAddSearch.Trim();
		// The selection is captured before Clear so it can be put back if the item still passes
		// the new filter.
		PlayoutMediaItemViewModel? selectedItem = SelectedScheduleQuickAddItem;
		ScheduleQuickAddResults.Clear();
		foreach (PlayoutMediaItemViewModel media in MediaItems
			.Where(item => item.RevisionId != null)
			.Where(item => trimmed.Length == 0
				|| item.Title.Contains(trimmed, StringComparison.CurrentCultureIgnoreCase)
				|| (item.CanonicalPath ?? string.Empty).Contains(trimmed, StringComparison.OrdinalIgnoreCase))
			.Take(200))
		{
			ScheduleQuickAddResults.Add(media);
		}
		if (selectedItem is not null && ScheduleQuickAddResults.Contains(selectedItem))
			SelectedScheduleQuickAddItem = selectedItem;
		else if (!ScheduleQuickAddResults.Contains(SelectedScheduleQuickAddItem!))
			SelectedScheduleQuickAddItem = ScheduleQuickAddResults.FirstOrDefault();
		// These two flags describe the results list, so they are raised again here for bindings to
		// re-read after the list changes.
		OnPropertyChanged(nameof(HasScheduleQuickAddResults));
		OnPropertyChanged(nameof(IsScheduleQuickAddEmpty));
	}

	/// <summary>
	/// Carries the name of the editor control that should take focus when SaveScheduleRule rejects
	/// a field.
	/// </summary>
	internal event Action<string>? ScheduleRuleFieldFocusRequested;

	public ObservableCollection<PlayoutScheduleRuleItemViewModel> ScheduleRules { get; } = [];
	public ObservableCollection<PlayoutScheduleRulePreviewItemViewModel> ScheduleRulePreview { get; } = [];
	/// <summary>
	/// The Ids "Slot" and "Fill" are compared as literal strings throughout this class; only the
	/// labels are localized.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<PlayoutNamedOption> ScheduleRuleKinds { get; } = [
		new("Slot", Localization.Get("playoutRuleKindSlot", "Slot — airs at a time of day")),
		new("Fill", Localization.Get("playoutRuleKindFill", "Fill — fills what is left"))];
	public bool IsScheduleRuleSlot => SelectedScheduleRuleKind?.Id == "Slot";
	public bool IsScheduleRuleFill => SelectedScheduleRuleKind?.Id == "Fill";

	/// <summary>
	/// Does nothing without a connected client and an active channel. Host command failures are
	/// only logged, not shown to the user; any other exception reaches the caller. The result is
	/// rendered through SetOnUi.
	/// </summary>
	internal async Task RefreshScheduleRulesAsync(CancellationToken cancellationToken)
	{
		if (_client is not { IsConnected: true } || ActiveChannel is null)
			return;
		try
		{
			PlayoutScheduleRulesSnapshot snapshot = await _client.GetScheduleRulesAsync(
				new GetPlayoutScheduleRulesRequest(ActiveChannel.Id), cancellationToken);
			SetOnUi(() => RenderScheduleRules(snapshot));
		}
		catch (PlayoutHostCommandException exception)
		{
			_logger?.Warning("Playout", "Reading the schedule rules failed: " + exception.Code + ": " + exception.Message);
		}
	}

	internal void RenderScheduleRules(PlayoutScheduleRulesSnapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ScheduleRules.Clear();
		// Rules are ordered by SortOrder, and ties are broken by name, so the on-screen order is
		// stable.
		PlayoutScheduleRuleDto[] ordered = snapshot.Rules
			.OrderBy(rule => rule.SortOrder)
			.ThenBy(rule => rule.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
		for (int index = 0; index < ordered.Length; index++)
		{
			// Each row is a copy made with `with`, and its move flags come from its position. With
			// three rules, the first can only move later, the last only earlier, and the middle
			// both. A single rule can move neither way.
			ScheduleRules.Add(PlayoutScheduleRuleItemViewModel.FromDto(ordered[index]) with
			{
				CanMoveEarlier = index > 0,
				CanMoveLater = index < ordered.Length - 1
			});
		}
		HasScheduleRules = ScheduleRules.Count > 0;
	}

	[RelayCommand]
	private void BeginAddScheduleRule()
	{
		// The gap is edited in seconds. SaveScheduleRule turns it into frames using the channel's
		// frame rate.
		int minimumGapSeconds = 5;
		int maximumItemsPerGap = 4;
		if (!CanConfigure)
			return;
		SelectedScheduleRule = null;
		ScheduleRuleName = string.Empty;
		// A new rule starts as a Slot, enabled, at 19:00 on weekdays only, with its cursor at 0
		// and restarting at the end.
		SelectedScheduleRuleKind = ScheduleRuleKinds[0];
		ScheduleRuleEnabled = true;
		ScheduleRuleCategory = string.Empty;
		ScheduleRuleTag = string.Empty;
		ScheduleRuleStartTime = new TimeSpan(19, 0, 0);
		ScheduleRuleStartIsPromise = true;
		ScheduleRuleCursor = 0;
		ScheduleRuleRestartAtEnd = true;
		ScheduleRuleMinimumGapSeconds = minimumGapSeconds;
		ScheduleRuleMaximumItemsPerGap = maximumItemsPerGap;
		ScheduleRuleMonday = true;
		ScheduleRuleTuesday = true;
		ScheduleRuleWednesday = true;
		ScheduleRuleThursday = true;
		ScheduleRuleFriday = true;
		ScheduleRuleSaturday = false;
		ScheduleRuleSunday = false;
		ClearSetupError();
		IsScheduleRuleEditorOpen = true;
	}

	[RelayCommand]
	private void EditScheduleRule(PlayoutScheduleRuleItemViewModel? item)
	{
		if (!CanConfigure || item is null)
			return;
		SelectedScheduleRule = item;
		ScheduleRuleName = item.Name;
		SelectedScheduleRuleKind = ScheduleRuleKinds.FirstOrDefault(kind => kind.Id == item.Kind) ?? ScheduleRuleKinds[0];
		ScheduleRuleEnabled = item.Enabled;
		ScheduleRuleCategory = item.Category ?? string.Empty;
		ScheduleRuleTag = item.Tag ?? string.Empty;
		ScheduleRuleStartTime = item.StartTime;
		ScheduleRuleStartIsPromise = item.StartTimeIsPromise;
		ScheduleRuleCursor = item.Cursor;
		ScheduleRuleRestartAtEnd = item.RestartAtEnd;
		// Stored frames become whole seconds, and the frame rate is floored at 1 to avoid dividing
		// by zero. For example, 130 frames at 25 fps gives 5.2, which rounds to 5.
		ScheduleRuleMinimumGapSeconds = (decimal)Math.Round(item.MinimumGapFrames / (double)Math.Max(1, ActiveFramesPerSecond()));
		ScheduleRuleMaximumItemsPerGap = item.MaximumItemsPerGap;
		// Weekdays are numbered 0 for Sunday through 6 for Saturday, the same numbering
		// SelectedWeekdays writes.
		ScheduleRuleMonday = item.Weekdays.Contains(1);
		ScheduleRuleTuesday = item.Weekdays.Contains(2);
		ScheduleRuleWednesday = item.Weekdays.Contains(3);
		ScheduleRuleThursday = item.Weekdays.Contains(4);
		ScheduleRuleFriday = item.Weekdays.Contains(5);
		ScheduleRuleSaturday = item.Weekdays.Contains(6);
		ScheduleRuleSunday = item.Weekdays.Contains(0);
		ClearSetupError();
		IsScheduleRuleEditorOpen = true;
	}

	[RelayCommand]
	private async Task SaveScheduleRule()
	{
		if (!CanConfigure || _client is not { IsConnected: true } || ActiveChannel is null)
			return;
		try
		{
			// Each check raises the focus event for its field and then throws an
			// ArgumentException. The catch below shows it through SetSetupError, and IsBusy has
			// not yet been set at that point.
			if (string.IsNullOrWhiteSpace(ScheduleRuleName))
			{
				ScheduleRuleFieldFocusRequested?.Invoke("ScheduleRuleNameBox");
				throw new ArgumentException(Localization.Get("playoutOutputNameRequired", "Enter a name."));
			}
			// With no kind selected, the rule is treated as a Slot.
			string kind = SelectedScheduleRuleKind?.Id ?? "Slot";
			if (string.IsNullOrWhiteSpace(ScheduleRuleCategory) && string.IsNullOrWhiteSpace(ScheduleRuleTag))
			{
				ScheduleRuleFieldFocusRequested?.Invoke("ScheduleRuleCategoryBox");
				throw new ArgumentException(Localization.Get("playoutRuleSourceRequired", "Name the category or tag the rule takes items from."));
			}
			int[] weekdays = SelectedWeekdays();
			if (kind == "Slot" && weekdays.Length == 0)
			{
				ScheduleRuleFieldFocusRequested?.Invoke("ScheduleRuleWeekdays");
				throw new ArgumentException(Localization.Get("playoutRuleWeekdaysRequired", "Choose at least one day of the week."));
			}
			// Only Slot rules need weekdays and a start time; Fill rules skip both checks.
			if (kind == "Slot" && ScheduleRuleStartTime is not { } startTimeValue)
			{
				ScheduleRuleFieldFocusRequested?.Invoke("ScheduleRuleTimePicker");
				throw new ArgumentException(Localization.Get("playoutRuleTimeRequired", "Choose the time the slot starts."));
			}
			IsBusy = true;
			ClearSetupError();
			int framesPerSecond = Math.Max(1, ActiveFramesPerSecond());
			// A new rule gets the id "rule-" followed by 32 hex digits, and an edit keeps its id
			// and RevisionIds. Fill rules are sent with no weekdays and no time. The cursor is
			// clamped to 0–9999 and items per gap to 1–12, with 4 as the default. The gap becomes
			// frames: 5 s at 25 fps is 125. A new rule's SortOrder is the current rule count,
			// which puts it last. Its revision is 0, while an edit sends the old revision plus
			// one.
			PlayoutScheduleRuleDto saved = new(
				SelectedScheduleRule?.Id ?? "rule-" + Guid.NewGuid().ToString("N"),
				ActiveChannel.Id, ScheduleRuleName.Trim(), kind, ScheduleRuleEnabled,
				SelectedScheduleRule?.RevisionIds ?? [],
				EmptyToNull(ScheduleRuleCategory), EmptyToNull(ScheduleRuleTag),
				kind == "Slot" ? weekdays : [],
				kind == "Slot" && ScheduleRuleStartTime is { } startTime ? TimeOnly.FromTimeSpan(startTime).ToString("HH:mm:ss", CultureInfo.InvariantCulture) : null,
				ScheduleRuleStartIsPromise,
				(int)Math.Clamp(ScheduleRuleCursor ?? 0, 0, 9999),
				ScheduleRuleRestartAtEnd,
				(long)Math.Max(0, (ScheduleRuleMinimumGapSeconds ?? 0) * framesPerSecond),
				(int)Math.Clamp(ScheduleRuleMaximumItemsPerGap ?? 4, 1, 12),
				SelectedScheduleRule?.SortOrder ?? ScheduleRules.Count,
				SelectedScheduleRule is null ? 0 : SelectedScheduleRule.Revision + 1);
			// The old revision goes with the request, or null for a new rule.
			await _client.SaveScheduleRuleAsync(new SavePlayoutScheduleRuleRequest(saved, SelectedScheduleRule?.Revision));
			// The editor closes only after the host accepts the save. On failure it stays open and
			// shows the message.
			IsScheduleRuleEditorOpen = false;
			await RefreshScheduleRulesAsync(CancellationToken.None);
		}
		catch (PlayoutHostCommandException exception)
		{
			SetHostError(exception);
		}
		catch (Exception exception)
		{
			SetSetupError(exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void BeginDeleteScheduleRule(PlayoutScheduleRuleItemViewModel? item)
	{
		if (!CanConfigure || item is null)
			return;
		// The item is held here until ConfirmDeleteScheduleRule or CancelDeleteScheduleRule runs.
		_pendingScheduleRuleDelete = item;
		ScheduleRuleDeleteMessage = string.Format(CultureInfo.CurrentCulture,
			Localization.Get("playoutRuleDeleteConfirm", "Delete the rule “{0}”? Days already laid out by it are not changed."), item.Name);
		IsScheduleRuleDeleteConfirmationOpen = true;
	}

	[RelayCommand]
	private void CancelDeleteScheduleRule()
	{
		_pendingScheduleRuleDelete = null;
		IsScheduleRuleDeleteConfirmationOpen = false;
	}

	[RelayCommand]
	private async Task ConfirmDeleteScheduleRule()
	{
		PlayoutScheduleRuleItemViewModel? item = _pendingScheduleRuleDelete;
		// The pending item is cleared before the await, so a second confirmation finds null and
		// does nothing.
		_pendingScheduleRuleDelete = null;
		IsScheduleRuleDeleteConfirmationOpen = false;
		await DeleteScheduleRuleAsync(item);
	}

	/// <summary>
	/// Unlike the save paths, this does not clear the setup error, and exceptions that are not host
	/// command failures reach the caller.
	/// </summary>
	private async Task DeleteScheduleRuleAsync(PlayoutScheduleRuleItemViewModel? item)
	{
		if (!CanConfigure || item is null || _client is not { IsConnected: true })
			return;
		try
		{
			IsBusy = true;
			await _client.DeleteScheduleRuleAsync(new DeletePlayoutScheduleRuleRequest(item.Id, item.Revision));
			await RefreshScheduleRulesAsync(CancellationToken.None);
		}
		catch (PlayoutHostCommandException exception)
		{
			SetHostError(exception);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void CancelScheduleRuleEditor() => IsScheduleRuleEditorOpen = false;

	[RelayCommand]
	private Task ToggleScheduleRule(PlayoutScheduleRuleItemViewModel? item)
		=> item is null ? Task.CompletedTask : SaveRuleAsync(item with { Enabled = !item.Enabled });

	[RelayCommand]
	private Task MoveScheduleRuleEarlier(PlayoutScheduleRuleItemViewModel? item) => MoveRuleAsync(item, earlier: true);

	[RelayCommand]
	private Task MoveScheduleRuleLater(PlayoutScheduleRuleItemViewModel? item) => MoveRuleAsync(item, earlier: false);

	[RelayCommand]
	private async Task CreateDefaultFillRule()
	{
		if (!CanConfigure || _client is not { IsConnected: true } || ActiveChannel is null)
			return;
		PlayoutScheduleRuleDto fill = new(
			"rule-" + Guid.NewGuid().ToString("N"), ActiveChannel.Id,
			Localization.Get("playoutRuleAutoFillName", "Fill the holes"), "Fill", true, [],
			Localization.Get("playoutRuleFillerCategory", "Fillers"), null, [], null, false,
			0, true, 5L * Math.Max(1, ActiveFramesPerSecond()), 4,
			ScheduleRules.Count, 0);
		try
		{
			IsBusy = true;
			ClearSetupError();
			await _client.SaveScheduleRuleAsync(new SavePlayoutScheduleRuleRequest(fill, null));
			await RefreshScheduleRulesAsync(CancellationToken.None);
		}
		catch (PlayoutHostCommandException exception)
		{
			SetHostError(exception);
		}
		catch (Exception exception)
		{
			SetSetupError(exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Swaps SortOrder with the adjacent rule using two saves. For example, if A has 0 and B has 1,
	/// moving B earlier saves B with 0 and then A with 1. Both copies are taken before the first
	/// save, so each one carries its revision from before the move.
	/// </summary>
	private async Task MoveRuleAsync(PlayoutScheduleRuleItemViewModel? item, bool earlier)
	{
		if (item is null || !CanConfigure)
			return;
		PlayoutScheduleRuleItemViewModel[] ordered = ScheduleRules.OrderBy(rule => rule.SortOrder).ToArray();
		int index = Array.FindIndex(ordered, rule => rule.Id == item.Id);
		int neighbourIndex = earlier ? index - 1 : index + 1;
		// An item missing from the list (index -1), or one already at the edge, leaves everything
		// unchanged.
		if (index < 0 || neighbourIndex < 0 || neighbourIndex >= ordered.Length)
			return;
		PlayoutScheduleRuleItemViewModel neighbour = ordered[neighbourIndex];
		await SaveRuleAsync(item with { SortOrder = neighbour.SortOrder });
		// The neighbour is saved only when the first save left no setup error.
		if (!HasSetupError)
			await SaveRuleAsync(neighbour with { SortOrder = item.SortOrder });
	}

	/// <summary>
	/// Shared by toggle and move: it sends the row as a DTO under its current revision and then
	/// reloads the rules.
	/// </summary>
	private async Task SaveRuleAsync(PlayoutScheduleRuleItemViewModel item)
	{
		if (_client is not { IsConnected: true } || ActiveChannel is null)
			return;
		try
		{
			IsBusy = true;
			ClearSetupError();
			await _client.SaveScheduleRuleAsync(new SavePlayoutScheduleRuleRequest(item.ToDto(ActiveChannel.Id), item.Revision));
			await RefreshScheduleRulesAsync(CancellationToken.None);
		}
		catch (PlayoutHostCommandException exception)
		{
			SetHostError(exception);
		}
		catch (Exception exception)
		{
			SetSetupError(exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task PreviewScheduleRules()
	{
		if (!CanEditSchedule || _client is not { IsConnected: true } || ActiveChannel is null || CurrentScheduleDraft is null)
			return;
		try
		{
			IsBusy = true;
			ClearSetupError();
			// Passing false asks the host for a plan without applying it. The plan is checked
			// against the draft's revision for the date in ScheduleDateText.
			GeneratePlayoutScheduleResponse preview = await _client.GenerateScheduleAsync(
				new GeneratePlayoutScheduleRequest(ActiveChannel.Id, ScheduleDateText, false, CurrentScheduleDraft.Revision));
			RenderScheduleRulePreview(preview);
			IsScheduleRulePreviewOpen = true;
		}
		catch (PlayoutHostCommandException exception)
		{
			// A channel with no rules is shown as the preview's empty state instead of as an
			// error.
			if (!TryShowScheduleRulesEmptyState(exception))
				SetHostError(exception);
		}
		catch (Exception exception)
		{
			SetSetupError(exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	// Returns whether the host reported a channel without rules and the empty state was shown.
	internal bool TryShowScheduleRulesEmptyState(PlayoutHostCommandException exception)
	{
		if (!string.Equals(exception.Code, "schedule.rules.none", StringComparison.Ordinal))
			return false;
		RenderScheduleRulesEmptyState();
		return true;
	}

	/// <summary>
	/// Leaves a visible preview holding only the "no rules" summary, with applying switched off.
	/// </summary>
	internal void RenderScheduleRulesEmptyState()
	{
		ScheduleRulePreview.Clear();
		ClearSetupError();
		IsScheduleRulePreviewEmpty = true;
		CanApplyScheduleRules = false;
		ScheduleRulePreviewSummary = Localization.Get("playoutRulesNone", "This channel has no rules yet.");
		ScheduleRulePreviewTone = "Muted";
		IsScheduleRulePreviewOpen = true;
	}

	[RelayCommand]
	private async Task ApplyScheduleRules()
	{
		if (!CanEditSchedule || _client is not { IsConnected: true } || ActiveChannel is null || CurrentScheduleDraft is null)
			return;
		try
		{
			IsBusy = true;
			ClearSetupError();
			GeneratePlayoutScheduleResponse applied = await _client.GenerateScheduleAsync(
				new GeneratePlayoutScheduleRequest(ActiveChannel.Id, ScheduleDateText, true, CurrentScheduleDraft.Revision));
			// If the host did not apply the plan, the preview stays open with the returned plan
			// and notes, and nothing is reloaded.
			if (!applied.Applied)
			{
				// Not applied: the plan comes back with its notes and is shown for review instead.
				RenderScheduleRulePreview(applied);
				return;
			}
			IsScheduleRulePreviewOpen = false;
			// After a successful apply, both the day's schedule and the rules are reloaded from
			// the host.
			await RefreshActiveScheduleAsync(CancellationToken.None);
			await RefreshScheduleRulesAsync(CancellationToken.None);
		}
		catch (PlayoutHostCommandException exception)
		{
			SetHostError(exception);
		}
		catch (Exception exception)
		{
			SetSetupError(exception.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void CloseScheduleRulePreview() => IsScheduleRulePreviewOpen = false;

	/// <summary>
	/// Placements are listed first and notes after them, with dashes in the time and duration
	/// columns. Applying is enabled only when there is at least one placement. For example, 3
	/// placements and 2 notes give "3 items · 2 rules said nothing" with the tone Warning. No
	/// placements gives Critical, and placements with no notes give Healthy.
	/// </summary>
	internal void RenderScheduleRulePreview(GeneratePlayoutScheduleResponse response)
	{
		ArgumentNullException.ThrowIfNull(response);
		ScheduleRulePreview.Clear();
		IsScheduleRulePreviewEmpty = false;
		int framesPerSecond = Math.Max(1, ActiveFramesPerSecond());
		foreach (PlayoutSchedulePlacementDto placement in response.Placements)
		{
			ScheduleRulePreview.Add(new(placement.ClockTime, placement.Title,
				PlayoutScheduleTimecode.FormatDuration(placement.DurationFrames, framesPerSecond),
				placement.Kind == "Slot" ? Localization.Get("playoutRulePlacementSlot", "Slot") : Localization.Get("playoutRulePlacementFill", "Gap"),
				"Healthy"));
		}
		foreach (PlayoutScheduleRuleNoteDto note in response.Notes)
			ScheduleRulePreview.Add(new("—", note.Detail, "—", LocalizeRuleNote(note.Code), "Warning"));
		CanApplyScheduleRules = response.Placements.Length > 0;
		ScheduleRulePreviewSummary = string.Format(CultureInfo.CurrentCulture,
			Localization.Get("playoutRulePreviewSummary", "{0} items · {1} rules said nothing"),
			response.Placements.Length, response.Notes.Length);
		ScheduleRulePreviewTone = response.Placements.Length == 0 ? "Critical" : response.Notes.Length > 0 ? "Warning" : "Healthy";
	}

	/// <summary>
	/// Any code not listed here falls back to the generic "Placed nothing" label.
	/// </summary>
	private static string LocalizeRuleNote(string code) => code switch
	{
		"rule.not_today" => Localization.Get("playoutRuleNoteNotToday", "Not this day of the week"),
		"rule.source_empty" => Localization.Get("playoutRuleNoteSourceEmpty", "Nothing in the library matches"),
		"rule.list_finished" => Localization.Get("playoutRuleNoteListFinished", "The list is finished"),
		"rule.slot_occupied" => Localization.Get("playoutRuleNoteSlotOccupied", "That time is already taken"),
		"rule.slot_past_day_end" => Localization.Get("playoutRuleNoteSlotPastEnd", "Runs past the end of the day"),
		"rule.no_gap_to_fill" => Localization.Get("playoutRuleNoteNoGap", "No gap to fill"),
		_ => Localization.Get("playoutRuleNoteOther", "Placed nothing")
	};

	/// <summary>
	/// Days come out in the order Monday to Saturday, then Sunday as 0. For example, Monday, Friday
	/// and Sunday give [1, 5, 0].
	/// </summary>
	private int[] SelectedWeekdays()
	{
		List<int> days = new(7);
		if (ScheduleRuleMonday) days.Add(1);
		if (ScheduleRuleTuesday) days.Add(2);
		if (ScheduleRuleWednesday) days.Add(3);
		if (ScheduleRuleThursday) days.Add(4);
		if (ScheduleRuleFriday) days.Add(5);
		if (ScheduleRuleSaturday) days.Add(6);
		if (ScheduleRuleSunday) days.Add(0);
		return days.ToArray();
	}

	/// <summary>
	/// Where the active channel's broadcast day begins, in hours since midnight.
	/// </summary>
	public double ScheduleDayStartHour => PlayoutChannelDayViewModel.DayStartHourOf(ActiveChannel?.BroadcastDayStart);

	/// <summary>
	/// ScheduleNowFraction is null when the day has no announced length or nothing is on air: the marker is
	/// then hidden rather than drawn at a place that means nothing.
	/// </summary>
	internal void UpdateScheduleNowMarker()
	{
		// A missing snapshot, timeline or runtime counts as 0. For example, PlanFrame 1,080,000 in
		// a 2,160,000-frame day gives 0.5, and values past the end of the day are clamped to 1.
		long dayFrames = _scheduleSnapshot?.Timeline?.BroadcastDayFrameCount ?? 0;
		long progress = ChannelRuntime?.PlanFrame ?? 0;
		ScheduleNowFraction = dayFrames > 0 && ChannelRuntime?.OnAirSince is not null
			? Math.Clamp((double)progress / dayFrames, 0, 1)
			: null;
	}
}
