/*
 * Handles several parts of the playout workspace: confirming a live-input save whose reply was
 * lost, re-localizing captions after a language change, switching channel sections, and
 * projecting, ordering and editing the media library. A live-input save waits in
 * _pendingLiveInputSave with a snapshot of the editor fields. ReconcilePendingLiveInputSaveAsync
 * asks the host for that operation's outcome, checks the answer against the pending record, and
 * then CompletePendingLiveInputSave either closes the editor or keeps newer edits for review.
 * Media lookups check MediaItems first and then _knownMediaByRevision, and the media editor
 * commands read and write the SelectedMediaAsset and MediaAsset* editor fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Returns the option whose Id matches, or the first option when none matches, so the list must
    /// not be empty.
    /// </summary>
    private static PlayoutNamedOption FindLiveOption(IReadOnlyList<PlayoutNamedOption> options, string id) =>
        options.FirstOrDefault(item => item.Id == id) ?? options[0];

    /// <summary>
    /// Lists the URI schemes accepted for each protocol id; for example "Rtsp" accepts rtsp and
    /// rtsps. An unrecognised protocol gets an empty array, so no scheme is accepted for it.
    /// </summary>
    private static string[] LiveInputSchemes(string protocol) => protocol switch
    {
        "Srt" => ["srt"],
        "Rtsp" => ["rtsp", "rtsps"],
        "Rtmp" => ["rtmp", "rtmps"],
        "Udp" => ["udp"],
        "Hls" => ["http", "https"],
        _ => []
    };

    /// <summary>
    /// Gives a sample URI for each protocol id. An unrecognised protocol gets string.Empty instead
    /// of a sample.
    /// </summary>
    private static string DefaultLiveInputUri(string protocol) => protocol switch
    {
        "Srt" => "srt://127.0.0.1:9000",
        "Rtsp" => "rtsp://127.0.0.1:554/live",
        "Rtmp" => "rtmp://127.0.0.1:1935/live/channel",
        "Udp" => "udp://239.1.1.1:5000",
        "Hls" => "https://example.com/live/index.m3u8",
        _ => string.Empty
    };

    /// <summary>
    /// The check button is enabled only when every condition holds: the editor is open, the outcome
    /// is unknown, a save is pending, the client is connected, nothing else is busy, and no
    /// reconcile is running.
    /// </summary>
    public bool CanCheckLiveInputSave =>
        IsLiveInputEditorOpen && LiveInputSaveOutcomeUnknown && _pendingLiveInputSave is not null &&
        _client is { IsConnected: true } && !IsBusy && _liveInputReconcileRunning == 0;

    /// <summary>
    /// Takes an ordered snapshot of every editor field that a save sends. Two snapshots are
    /// compared element by element with SequenceEqual, and boxed values compare by Equals, so both
    /// snapshots must come from this method with the same field order. The certificate draft counts
    /// only through its fingerprint.
    /// </summary>
    private object?[] CaptureLiveInputSaveDraft() =>
    [
        LiveInputName,
        LiveInputEnabled,
        LiveInputNormaliseLoudness,
        SelectedLiveInputProtocol?.Id,
        LiveInputSourceUri,
        SelectedLiveInputAudioMode?.Id,
        LiveInputConnectTimeoutMilliseconds,
        LiveInputLossTimeoutMilliseconds,
        LiveInputPrerollMilliseconds,
        SelectedLiveInputReturnPolicy?.Id,
        SelectedLiveInputSrtMode?.Id,
        LiveInputSrtLatencyMilliseconds,
        LiveInputSrtStreamId,
        SelectedLiveInputRtspTransport?.Id,
        LiveInputPassphrase,
        LiveInputRemovePassphrase,
        SelectedLiveInputAuthentication?.Id,
        LiveInputAuthenticationUsername,
        LiveInputAuthenticationValue,
        LiveInputAuthenticationParameterName,
        LiveInputAuthenticationCookiePath,
        LiveInputAuthenticationEmptyValue,
        LiveInputRemoveAuthentication,
        _liveInputCertificateDraft?.Fingerprint,
        _removeLiveInputCertificateAuthorities
    ];

    /// <summary>
    /// A pending save counts as current only if it is the same object instance, the editor is still
    /// open, the editor generation has not changed since sending, and the same channel is still
    /// active. If any of these fails, a late result is ignored.
    /// </summary>
    private bool IsCurrentLiveInputSave(PendingLiveInputSave pending) =>
        ReferenceEquals(_pendingLiveInputSave, pending) &&
        IsLiveInputEditorOpen &&
        _liveInputEditorGeneration == pending.EditorGeneration &&
        ActiveChannel?.Id == pending.ChannelId;

    private void CompletePendingLiveInputSave(PendingLiveInputSave pending)
    {
        if (!IsCurrentLiveInputSave(pending))
            return;
        // If the fields still equal the snapshot that was sent, the confirmed save covers
        // everything on screen, so the editor can close.
        if (pending.Draft.SequenceEqual(CaptureLiveInputSaveDraft()))
        {
            IsLiveInputEditorOpen = false;
            ClearSetupError();
        }
        else
        {
            // If the user edited after sending, the editor stays open with the review flag set.
            // The unknown-outcome flag is cleared, which disables the check button.
            LiveInputSaveConfirmedNeedsReview = true;
            LiveInputSaveOutcomeUnknown = false;
            SetSetupError(Localization.Get("playoutLiveInputSavedDraftChanged",
                "The sent changes were saved. This window contains newer edits. Keep them for review; close and reopen the saved input before saving again."));
        }
        // The conditions behind CanCheckLiveInputSave changed above, so the button state is
        // announced again.
        OnPropertyChanged(nameof(CanCheckLiveInputSave));
    }

    /// <summary>
    /// The button passes no caller token, so only the five-second budget limits the check.
    /// </summary>
    [RelayCommand]
    private Task CheckLiveInputSave() =>
        ReconcilePendingLiveInputSaveAsync(System.Threading.CancellationToken.None);

    // Automatic and button calls share this path. A five-second budget bounds
    // a lost response.
    internal async Task ReconcilePendingLiveInputSaveAsync(CancellationToken cancellationToken)
    {
        // Copies the fields into locals so that the checks after each await compare against the
        // same save and client that were queried.
        PendingLiveInputSave? pending = _pendingLiveInputSave;
        LantaNix.Playout.Contracts.Host.PlayoutHostClient? client = _client;
        if (pending is null || !LiveInputSaveOutcomeUnknown ||
            !IsCurrentLiveInputSave(pending) || client is not { IsConnected: true } || IsBusy)
            return;
        // Sets the running flag only if it was 0. A second call made while a check is in flight
        // returns here instead of sending another query.
        if (System.Threading.Interlocked.CompareExchange(ref _liveInputReconcileRunning, 1, 0) != 0)
            return;
        // Raised through SetOnUi so the check button turns off while the query runs.
        SetOnUi(() => OnPropertyChanged(nameof(CanCheckLiveInputSave)));
        try
        {
            // The linked source ends the query when the caller cancels or after five seconds, and
            // it also limits the refresh that follows. A timeout throws into the catch filter,
            // which swallows it; an exception escapes only when the caller's own token was
            // cancelled.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(System.TimeSpan.FromSeconds(5));
            var outcome = await client.GetLiveInputSaveOutcomeAsync(
                new GetPlayoutLiveInputSaveOutcomeRequest(pending.Operation), budget.Token);
            // A HistoryChanged reply means the outcome can never be confirmed, so the pending save
            // is dropped and the draft is kept for the user.
            if (outcome.Operation == pending.Operation &&
                outcome.State == "HistoryChanged")
            {
                SetOnUi(() =>
                {
                    // Re-checks on the UI thread because the client may have been replaced, or the
                    // editor reopened, while the reply was on its way.
                    if (!ReferenceEquals(_client, client) || !IsCurrentLiveInputSave(pending))
                        return;
                    _pendingLiveInputSave = null;
                    SetSetupError(Localization.Get("playoutLiveInputSaveHistoryChanged",
                        "The host or database history changed. Saving cannot be confirmed here. Keep this draft and review the saved inputs before another change."));
                    OnPropertyChanged(nameof(CanCheckLiveInputSave));
                });
                return;
            }
            // A Committed reply must match the pending save on every point, or it is ignored and
            // the check stays available. The operation and channel must match, an input id must be
            // present, and the create flag must agree with whether the save had an InputId. The
            // revision must be expected + 1 (for example 4 gives 5), or 0 for a create. An update
            // must also keep the same input id. Overflow in the checked addition throws into the
            // catch.
            if (outcome.Operation != pending.Operation ||
                outcome.State != "Committed" ||
                outcome.ChannelId != pending.ChannelId ||
                string.IsNullOrWhiteSpace(outcome.InputId) ||
                outcome.IsCreate != (pending.InputId is null) ||
                outcome.Revision != (pending.ExpectedRevision is { } expectedRevision ? checked(expectedRevision + 1) : 0) ||
                pending.InputId is not null && outcome.InputId != pending.InputId)
                return;
            // Completion runs on the UI thread and only if the same client is still connected.
            SetOnUi(() =>
            {
                if (ReferenceEquals(_client, client))
                    CompletePendingLiveInputSave(pending);
            });
            // Reloads the saved inputs within whatever remains of the same budget.
            await RefreshLiveInputsAsync(budget.Token);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // The host may still be busy. Keep the explicit recovery action available.
        }
        finally
        {
            // Clears the flag before re-announcing, so the button can turn on again.
            System.Threading.Interlocked.Exchange(ref _liveInputReconcileRunning, 0);
            SetOnUi(() => OnPropertyChanged(nameof(CanCheckLiveInputSave)));
        }
    }

    // Localized captions are refreshed in place, once per choice, so selected
    // choices keep their identity. Read-only text properties are re-announced.
    public void RefreshLocalizedChoices()
    {
        // Uses reference equality so a choice object reachable from several properties is
        // refreshed once, while separate objects that compare equal are each refreshed.
        var refreshed = new System.Collections.Generic.HashSet<PlayoutLocalizedChoice>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // Reflection runs every public instance property getter, including computed ones.
        foreach (var property in GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                        System.Reflection.BindingFlags.Public))
        {
            // Covers option lists such as MediaSortOptions, whose elements are refreshed in place
            // rather than replaced.
            if (typeof(System.Collections.Generic.IEnumerable<PlayoutLocalizedChoice>)
                    .IsAssignableFrom(property.PropertyType) &&
                property.GetValue(this) is System.Collections.Generic.IEnumerable<PlayoutLocalizedChoice> choices)
            {
                foreach (var item in choices)
                    if (refreshed.Add(item))
                        item.RefreshCaption();
                continue;
            }

            // Covers properties that hold one choice, such as a current selection, which is often
            // also an element of a list and so is skipped by the set.
            if (typeof(PlayoutLocalizedChoice).IsAssignableFrom(property.PropertyType) &&
                property.GetValue(this) is PlayoutLocalizedChoice choice &&
                refreshed.Add(choice))
            {
                choice.RefreshCaption();
                continue;
            }

            // Computed captions such as MediaPickerPurposeText have no setter; re-announcing them
            // makes bindings read them again with the new language.
            if (!property.CanWrite && property.PropertyType == typeof(string))
                OnPropertyChanged(property.Name);
        }

        // Rebuilds the count from the last workspace snapshot. Without a snapshot, the text
        // changes only when there are no channels.
        if (_lastWorkspaceSnapshot is { } workspace)
            ChannelCountText = FormatCount(workspace.Channels.Length, workspace.MaximumChannels);
        else if (!HasChannels)
            ChannelCountText = Localization.Get("playoutNoChannelsShort", "No channels");
        // A disconnected host with no caption key gets the unavailable keys, so the lines below
        // localize its texts.
        if (!IsHostConnected && _hostStatusCaptionKey is null)
        {
            _hostStatusCaptionKey = _destinationStatusCaptionKey =
                "playoutStatusUnavailable";
            _hostDetailsCaptionKey = "playoutHostUnavailableDetails";
        }
        // Each lookup falls back to the text already shown if the key has no translation.
        if (_hostStatusCaptionKey is not null)
            HostStatusText = Localization.Get(_hostStatusCaptionKey, HostStatusText);
        if (_destinationStatusCaptionKey is not null)
            DestinationStatusText = Localization.Get(_destinationStatusCaptionKey, DestinationStatusText);
        if (_hostDetailsCaptionKey is not null)
            HostStatusDetails = Localization.Get(_hostDetailsCaptionKey, HostStatusDetails);
        // While a host caption key is set, runtime and database show the localized waiting text.
        if (_hostStatusCaptionKey is not null)
            RuntimeStatusText = DatabaseStatusText = Localization.Get("playoutStatusWaiting", "Waiting");
        // A connected host with no caption key rebuilds all status texts from the retained
        // snapshot. The schema version is shown only when the database is ready; otherwise a dash
        // is shown.
        if (IsHostConnected && _hostStatusCaptionKey is null &&
            _lastHostSnapshot is { } retained)
        {
            var presentation = PlayoutHostPresentation.FromSnapshot(retained);
            HostStatusText = presentation.HostStatusText;
            HostStatusDetails = presentation.HostStatusDetails;
            RuntimeStatusText = presentation.RuntimeStatusText;
            DatabaseStatusText = presentation.DatabaseStatusText;
            DatabaseSchemaText = retained.DatabaseReady
                ? FormatSchemaVersion(retained.DatabaseSchemaVersion)
                : "—";
        }
        NotifyChannelPairProperties();
    }

    /// <summary>
    /// Each flag compares against the single ActiveChannelSection value, so at most one of them is
    /// true at a time.
    /// </summary>
    public bool IsScheduleSection => ActiveChannelSection == PlayoutChannelSection.Schedule;
    public bool IsOperationsSection => ActiveChannelSection == PlayoutChannelSection.Operations;
    public bool IsMediaSection => ActiveChannelSection == PlayoutChannelSection.Media;
    public bool IsLiveInputsSection => ActiveChannelSection == PlayoutChannelSection.LiveInputs;
    public bool IsOutputsSection => ActiveChannelSection == PlayoutChannelSection.Outputs;
    public bool IsGraphicsSection => ActiveChannelSection == PlayoutChannelSection.Graphics;
    public bool IsReportsSection => ActiveChannelSection == PlayoutChannelSection.Reports;

    public ObservableCollection<PlayoutMediaItemViewModel> MediaItems { get; } = new();
    /// <summary>
    /// These Ids are the keys that ApplyMediaOrder switches on.
    /// </summary>
    public IReadOnlyList<PlayoutNamedOption> MediaSortOptions { get; } =
    [
        new("Title", "playoutMediaSortTitle", "Title"),
        new("Duration", "playoutMediaSortDuration", "Duration"),
        new("Quality", "playoutMediaSortQc", "Technical check")
    ];

    /// <summary>
    /// Reorders the collection in place with Move, so bound views keep the item instances. A list
    /// with fewer than two items is left alone.
    /// </summary>
    private void ApplyMediaOrder()
    {
        if (MediaItems.Count < 2)
            return;
        // Duration sorts longest first. Quality puts Critical first, then Warning, then the rest,
        // each group by title. Any other selection, including none, sorts by title, ignoring case
        // in the current culture.
        var sorted = SelectedMediaSort?.Id switch
        {
            "Duration" => MediaItems.OrderByDescending(item => item.DurationSeconds).ToList(),
            "Quality" => MediaItems.OrderByDescending(item => item.QcTone == "Critical")
                .ThenByDescending(item => item.QcTone == "Warning")
                .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => MediaItems.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).ToList()
        };
        // Positions before targetIndex are already final, so each Move pulls an item forward from
        // later in the list. For example, [C, A, B] becomes [A, C, B] and then [A, B, C], and C
        // needs no move.
        for (var targetIndex = 0; targetIndex < sorted.Count; targetIndex++)
        {
            var currentIndex = MediaItems.IndexOf(sorted[targetIndex]);
            if (currentIndex != targetIndex)
                MediaItems.Move(currentIndex, targetIndex);
        }
    }

    internal async Task EnsureMediaLibraryLoadedAsync()
    {
        // Loads only when the library is empty, so a library that already has items is never
        // reloaded here. It also needs a connected, ready host.
        if (MediaItems.Count > 0 || _client is not { IsConnected: true } || !IsHostReady)
            return;
        IsMediaLibraryLoading = true;
        try
        {
            await RefreshMediaLibraryAsync(System.Threading.CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures other than cancellation are only logged; cancellation propagates, and the
            // loading flag is cleared in either case.
            _logger?.Warning("Playout", "Media library load failed: " + exception.Message);
        }
        finally
        {
            IsMediaLibraryLoading = false;
        }
    }

    // Test seam: projects a library snapshot into MediaItems without a live host.
    internal void ApplyMediaSnapshotForTest(PlayoutMediaLibrarySnapshot snapshot) => ApplyMediaSnapshot(snapshot);

    public ObservableCollection<PlayoutMediaIngestJobViewModel> MediaIngestJobs { get; } = new();
    public ObservableCollection<PlayoutMediaWatchFolderViewModel> MediaWatchFolders { get; } = new();
    public ObservableCollection<PlayoutMediaQcJobViewModel> MediaQcJobs { get; } = new();
    public ObservableCollection<PlayoutMediaStorageViewModel> MediaStorages { get; } = new();
    public ObservableCollection<PendingMediaFileViewModel> PendingMediaFiles { get; } = new();
    /// <summary>
    /// The first entry, Technical, is the mode that EditMediaAsset selects each time the editor
    /// opens.
    /// </summary>
    public IReadOnlyList<PlayoutMediaQcModeOption> MediaQcModeOptions { get; } =
    [
        new(PlayoutMediaQcMode.Technical, "playoutMediaQcTechnical", "audio loudness and clock start"),
        new(PlayoutMediaQcMode.On, "playoutMediaQcOn", "technical checks"),
        new(PlayoutMediaQcMode.Off, "playoutMediaQcOff", "off")
    ];
    /// <summary>
    /// The first entry, Unspecified, is the fallback when an asset's rating matches no Id.
    /// </summary>
    public IReadOnlyList<PlayoutNamedOption> MediaAgeRatingOptions { get; } =
    [
        new(PlayoutMediaAgeRating.Unspecified, "not specified", "playoutMediaAgeUnspecified"),
        new(PlayoutMediaAgeRating.General, "G", "playoutMediaAgeGeneral"),
        new(PlayoutMediaAgeRating.Teen, "PG", "playoutMediaAgeTeen"),
        new(PlayoutMediaAgeRating.Mature, "M", "playoutMediaAgeMature"),
        new(PlayoutMediaAgeRating.Restricted, "R18+", "playoutMediaAgeRestricted")
    ];
    /// <summary>
    /// This empty state and IsMediaSearchEmpty rule each other out by search text: no search means
    /// an empty library, and a search with no results means no match.
    /// </summary>
    public bool IsMediaLibraryEmpty => IsHostReady && !HasMediaItems && !IsMediaLibraryLoading &&
        string.IsNullOrWhiteSpace(MediaSearchText);

    public bool IsMediaSearchEmpty => IsHostReady && !HasMediaItems &&
        !string.IsNullOrWhiteSpace(MediaSearchText);
    public bool HasPendingMediaFiles => PendingMediaFiles.Count > 0;
    public bool IsEditingMediaWatchFolder => SelectedMediaWatchFolder is not null;

    /// <summary>
    /// These event kinds take their source from the media library.
    /// </summary>
    public bool IsEventMediaSource => SelectedEventKind?.Id is "File" or "Still" or "Slate" or "Filler";

    public string ScheduleEventSourceDisplay
    {
        get
        {
            // Looks in the current library first, then in summaries seen earlier. If neither has
            // the id, the text says whether no id is set, the library is still empty and loading,
            // or the earlier choice is gone.
            var selected = MediaItems.FirstOrDefault(item => item.RevisionId == ScheduleEventSourceId);
            if (selected is null && _knownMediaByRevision.TryGetValue(ScheduleEventSourceId, out var known))
                selected = known;
            return selected?.Title ?? (string.IsNullOrWhiteSpace(ScheduleEventSourceId)
                ? Localization.Get("playoutMediaNotSelected", "Media is not selected")
                : MediaItems.Count == 0
                    ? Localization.Get("playoutMediaResolving", "Reading the library…")
                    : Localization.Get("playoutMediaUnavailableSelection", "Previously selected media is unavailable"));
        }
    }

    // Resolves a revision id against the projected library, then against the
    // summaries already seen; null when the id is empty or unresolved.
    internal PlayoutMediaItemViewModel? FindMediaByRevision(string? revisionId)
    {
        if (string.IsNullOrEmpty(revisionId))
            return null;
        return MediaItems.FirstOrDefault(item => item.RevisionId == revisionId)
               ?? (_knownMediaByRevision.TryGetValue(revisionId, out var known) ? known : null);
    }

    /// <summary>
    /// Converts the selected media's duration to whole frames by rounding down; for example, 10.5 s
    /// at 25 fps gives 262.5, which becomes 262.
    /// </summary>
    internal long? SelectedMediaDurationFrames()
    {
        var media = MediaItems.FirstOrDefault(item => item.RevisionId == ScheduleEventSourceId)
                    ?? (_knownMediaByRevision.TryGetValue(ScheduleEventSourceId, out var known) ? known : null);
        // Missing media, or a duration that is infinite, NaN, zero or negative, gives null.
        if (media is null || !double.IsFinite(media.DurationSeconds) || media.DurationSeconds <= 0)
            return null;
        var rounded = Math.Floor(media.DurationSeconds * ActiveFramesPerSecond());
        // A product not below long.MaxValue gives null rather than a wrapped cast.
        return rounded < long.MaxValue ? (long)rounded : null;
    }

    public string EditedDefaultSlateDisplay =>
        ResolveMediaRevisionDisplay(EditedDefaultSlateRevisionId);

    public string EditedFallbackDisplay =>
        ResolveMediaRevisionDisplay(EditedFallbackRevisionId);

    public string EditedFillerDisplay =>
        ResolveMediaRevisionDisplay(EditedFillerRevisionId);

    // The channel settings' Select buttons open the library picker for the slate, fallback and filler.
    [RelayCommand]
    private Task PickDefaultSlate() => BeginMediaSelectionAsync(PlayoutMediaPickerTarget.DefaultSlate, EditedDefaultSlateRevisionId);

    /// <summary>
    /// Passes the fallback target and the revision currently being edited to the shared picker
    /// flow.
    /// </summary>
    [RelayCommand]
    private Task PickFallback() => BeginMediaSelectionAsync(PlayoutMediaPickerTarget.Fallback, EditedFallbackRevisionId);

    /// <summary>
    /// Passes the filler target and the revision currently being edited to the shared picker flow.
    /// </summary>
    [RelayCommand]
    private Task PickFiller() => BeginMediaSelectionAsync(PlayoutMediaPickerTarget.Filler, EditedFillerRevisionId);

    /// <summary>
    /// The block filler policy value is looked up as a media revision for display.
    /// </summary>
    public string ScheduleBlockFillerDisplay =>
        ResolveMediaRevisionDisplay(ScheduleBlockFillerPolicy);

    /// <summary>
    /// The caption depends on which target the picker was opened for. FirstAirSlate reuses the
    /// on-air slate caption, and anything else gets the general title.
    /// </summary>
    public string MediaPickerPurposeText => _mediaPickerTarget switch
    {
        PlayoutMediaPickerTarget.DefaultSlate =>
            Localization.Get("playoutSelectDefaultSlate", "Select the on-air slate"),
        PlayoutMediaPickerTarget.Fallback =>
            Localization.Get("playoutSelectFallback", "Select the emergency fallback clip"),
        PlayoutMediaPickerTarget.Filler =>
                Localization.Get("playoutSelectFiller", "Select the schedule filler clip"),
        PlayoutMediaPickerTarget.BlockFiller =>
                Localization.Get("playoutSelectBlockFiller", "Select the block filler clip"),
        PlayoutMediaPickerTarget.FirstAirSlate =>
            Localization.Get("playoutSelectDefaultSlate", "Select the on-air slate"),
        _ => Localization.Get("playoutMediaPickerTitle", "Select media")
    };

    /// <summary>
    /// The caption says save when a watch folder is selected and add when none is.
    /// </summary>
    public string MediaWatchFolderSaveText => IsEditingMediaWatchFolder
        ? Localization.Get("playoutSaveChanges", "Save changes")
        : Localization.Get("playoutMediaWatchCreate", "Add folder");

    [RelayCommand]
    private async Task ShowOperationsSection()
    {
        // Each section command sets the section first and then loads its data, so the view
        // switches before the host replies.
        ActiveChannelSection = PlayoutChannelSection.Operations;
        await RefreshOperationsAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private async Task ShowScheduleSection()
    {
        ActiveChannelSection = PlayoutChannelSection.Schedule;
        await RefreshActiveScheduleAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private async Task ShowMediaSection()
    {
        ActiveChannelSection = PlayoutChannelSection.Media;
        await RefreshMediaLibraryAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private async Task ShowLiveInputsSection()
    {
        ActiveChannelSection = PlayoutChannelSection.LiveInputs;
        await RefreshLiveInputsAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private void ShowReportsSection()
    {
        // Reports loads nothing from the host; it only seeds default export dates from the
        // schedule date.
        ActiveChannelSection = PlayoutChannelSection.Reports;
        EnsureExportPeriodDefaults(ScheduleDateText);
    }

    [RelayCommand]
    private async Task ShowGraphicsSection()
    {
        ActiveChannelSection = PlayoutChannelSection.Graphics;
        // Graphics reuses the schedule refresh.
        await RefreshActiveScheduleAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private async Task ShowOutputsSection()
    {
        ActiveChannelSection = PlayoutChannelSection.Outputs;
        await RefreshOutputsAsync(System.Threading.CancellationToken.None);
    }

    [RelayCommand]
    private void BeginMediaImport()
    {
        if (!CanConfigure)
            return;
        // HasPendingMediaFiles is computed from Count, so it is announced explicitly after
        // clearing.
        PendingMediaFiles.Clear();
        NotifyPendingMediaFilesChanged();
        ClearSetupError();
        IsMediaImportOpen = true;
    }

    [RelayCommand]
    private void EditMediaAsset(PlayoutMediaItemViewModel? item)
    {
        if (item is null || !CanConfigure)
            return;
        SelectedMediaAsset = item;
        // The QC mode resets to Technical each time the editor opens, rather than restoring a
        // stored value.
        SelectedMediaQcMode = MediaQcModeOptions[0];
        MediaAssetTitle = item.Title;
        MediaAssetExternalId = item.ExternalId ?? string.Empty;
        MediaAssetCategory = item.Category ?? string.Empty;
        BeginRefreshCategoryOptions();
        // Joins tags with ", ", which SaveMediaAsset splits apart again.
        MediaAssetTags = string.Join(", ", item.Tags);
        MediaAssetDescription = item.Description ?? string.Empty;
        MediaAssetDoNotAir = item.DoNotAir;
        SelectedMediaAssetAgeRating = MediaAgeRatingOptions.FirstOrDefault(option => option.Id == item.AgeRating) ?? MediaAgeRatingOptions[0];
        // Loads the rights start and end into their editors; the boolean chooses which editor
        // receives the value.
        SetRightsEditor(item.RightsStart, true);
        SetRightsEditor(item.RightsEnd, false);
        ClearSetupError();
        IsMediaAssetEditorOpen = true;
    }

    [RelayCommand]
    private async Task SaveMediaAsset()
    {
        // Returns without a message when disconnected, not allowed to configure, or no asset is
        // selected; a blank title shows an error instead.
        if (_client is not { IsConnected: true } || !CanConfigure || SelectedMediaAsset is null)
            return;
        if (string.IsNullOrWhiteSpace(MediaAssetTitle))
        {
            SetSetupError(Localization.Get("playoutMediaTitleRequired", "Enter a media title."));
            return;
        }
        try
        {
            var rightsStart = BuildRightsInstant(MediaAssetHasRightsStart, MediaAssetRightsStartDate, MediaAssetRightsStartTime);
            var rightsEnd = BuildRightsInstant(MediaAssetHasRightsEnd, MediaAssetRightsEndDate, MediaAssetRightsEndTime);
            // A rights window needs the end after the start when both are set; an end equal to the
            // start is rejected too.
            if (rightsStart is not null && rightsEnd is not null && rightsEnd <= rightsStart)
            {
                SetSetupError(Localization.Get("playoutMediaRightsOrderInvalid", "Rights end must be later than rights start."));
                return;
            }
            if (!TryReadCategory(MediaAssetCategory, out var category))
                return;
            // Splits tags on commas and semicolons, trims them, drops blanks, and removes
            // duplicates ignoring case, keeping the first spelling; for example, "News; news, ,
            // Sport" gives News and Sport.
            var tags = MediaAssetTags.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Busy is set only after local validation passes; the finally block still clears it
            // when validation returns early.
            IsBusy = true;
            ClearSetupError();
            // Sends the revision the editor was loaded from; a missing rating selection falls back
            // to Unspecified.
            await _client.UpdateMediaAssetAsync(new UpdatePlayoutMediaAssetRequest(SelectedMediaAsset.AssetId, MediaAssetTitle, EmptyToNull(MediaAssetExternalId), category, tags, EmptyToNull(MediaAssetDescription), MediaAssetDoNotAir, rightsStart, rightsEnd, SelectedMediaAsset.Revision, (SelectedMediaAssetAgeRating ?? MediaAgeRatingOptions[0]).Id));
            // The editor closes before the reloads, so a reload error is shown without reopening
            // it.
            IsMediaAssetEditorOpen = false;
            SelectedMediaAsset = null;
            await RefreshMediaLibraryAsync(System.Threading.CancellationToken.None);
            await RefreshCategoryOptionsAsync(System.Threading.CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (ArgumentException exception) { SetSetupError(exception.Message); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RefreshSelectedMediaAvailability()
    {
        // Unlike saving, this does not require CanConfigure.
        if (_client is not { IsConnected: true } || SelectedMediaAsset is null)
            return;
        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.RefreshMediaAvailabilityAsync(new RefreshPlayoutMediaAvailabilityRequest(SelectedMediaAsset.AssetId));
            // Replaces the selected asset with a new view model built from the host's reply, then
            // reloads the library list.
            SelectedMediaAsset = PlayoutMediaItemViewModel.FromDto(response.Item);
            await RefreshMediaLibraryAsync(System.Threading.CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }
}
