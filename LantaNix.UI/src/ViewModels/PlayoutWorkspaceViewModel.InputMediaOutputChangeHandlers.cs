/*
 * Reacts to changes of the workspace's observable properties through the partial OnXChanged hooks
 * that CommunityToolkit.Mvvm's generated setters call after a value actually changes. Most
 * handlers raise PropertyChanged for derived read-only properties so bindings re-evaluate them.
 * Others reset live-input and output editor drafts, fill protocol defaults, and keep paired
 * properties in step: export date text and value, schedule event id and row, and event source id
 * and live input. Some handlers persist operator preferences through stored callbacks, and one
 * restarts a debounced media search. Assignments inside a handler can re-enter other handlers
 * here, and the generated setter's equality check ends each cycle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Playout.Contracts.Host;

#pragma warning disable MA0048
namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    partial void OnLiveInputAuthenticationEmptyValueChanged(bool value)
    {
                // Turning the empty-value flag on discards any typed value. Turning it off leaves
                // the value empty rather than restoring earlier text.
                if (value)
                {
                    LiveInputAuthenticationValue = string.Empty;
                }
        
                base.OnPropertyChanged("CanTypeLiveInputAuthenticationValue");
    }

    partial void OnLiveInputRemoveAuthenticationChanged(bool value)
    {
                // Only switching removal on clears the draft. Switching it back off does not bring
                // the discarded draft back.
                if (value)
                {
                    ClearLiveAuthenticationDraft();
                }

                NotifyLiveAuthenticationProperties();
    }

    partial void OnSupportsLiveInputCertificateAuthoritiesChanged(bool value)
    {
                // The selection is invalidated before the notification, so bindings that re-read
                // certificate properties see the invalidated state.
                if (!value)
                {
                    InvalidateLiveInputCertificateSelection();
                }

                NotifyLiveInputCertificateProperties();
    }

    partial void OnIsReadingLiveInputCertificateAuthoritiesChanged(bool value)
    {
                NotifyLiveInputCertificateProperties();
    }

    partial void OnHasLiveInputsChanged(bool value)
    {
                base.OnPropertyChanged("IsLiveInputWorkspaceEmpty");
                base.OnPropertyChanged("IsLiveInputSelectionEmpty");
    }

    partial void OnIsLiveInputEditorOpenChanged(bool value)
    {
                // The generation counter is bumped on every open and close, so code that captured
                // an earlier value can tell the editor session has changed.
                _liveInputEditorGeneration++;
                // Closing the editor resets the pending save, passphrase, authentication draft,
                // review and outcome flags, and the certificate editor, so the next open starts
                // clean. Several of these assignments re-enter their own change handlers, and
                // those raise further notifications.
                if (!value)
                {
                    _pendingLiveInputSave = null;
                    LiveInputSaveConfirmedNeedsReview = false;
                    LiveInputPassphrase = string.Empty;
                    LiveInputRemovePassphrase = false;
                    ClearLiveAuthenticationDraft();
                    LiveInputRemoveAuthentication = false;
                    LiveInputSaveOutcomeUnknown = false;
                    ResetLiveInputCertificateEditor();
                }

                base.OnPropertyChanged("CanCheckLiveInputSave");
                NotifyLiveInputCertificateProperties();
    }

    partial void OnLiveInputSaveOutcomeUnknownChanged(bool value)
    {
                NotifyLiveInputCertificateProperties();
                base.OnPropertyChanged("CanCheckLiveInputSave");
    }

    partial void OnSelectedLiveInputChanged(PlayoutLiveInputViewModel value)
    {
                // A new selection also bumps the editor generation, the same as opening or closing
                // the editor, and it drops any certificate selection made for the previous input.
                _liveInputEditorGeneration++;
                base.OnPropertyChanged("IsEditingLiveInput");
                base.OnPropertyChanged("LiveInputSaveText");
                NotifyLiveAuthenticationProperties();
                InvalidateLiveInputCertificateSelection();
                NotifyLiveInputCertificateProperties();
    }

    partial void OnSelectedScheduleLiveInputChanged(PlayoutLiveInputViewModel value)
    {
                // The schedule event's source id follows the picked live input only when the event
                // is live-sourced. A null selection leaves the id unchanged.
                if (IsEventLiveSource && value is not null)
                {
                    ScheduleEventSourceId = value.Id;
                }
    }

    partial void OnSelectedLiveInputProtocolChanged(PlayoutNamedOption oldValue, PlayoutNamedOption newValue)
    {
                base.OnPropertyChanged("IsLiveInputSrt");
                base.OnPropertyChanged("IsLiveInputRtsp");
                // Authentication and certificate editors are reset on every protocol switch,
                // because their drafts belong to the previous protocol.
                ResetLiveAuthenticationEditor();
                ResetLiveInputCertificateEditor();
                // The passphrase is SRT-only, so it is cleared for any other protocol, including a
                // null selection.
                if (newValue?.Id != "Srt")
                {
                    LiveInputPassphrase = string.Empty;
                    LiveInputRemovePassphrase = false;
                }

                // Because && binds tighter than ||, this reads as: a new input (no
                // SelectedLiveInput), and either no previous protocol with an empty URI, or a URI
                // still equal to the previous protocol's default. For example, switching from
                // "Srt" to another protocol replaces DefaultLiveInputUri("Srt") with the new
                // default, while a URI the user edited is kept.
                if (SelectedLiveInput is null && newValue is not null && (oldValue is null && LiveInputSourceUri.Length == 0
                    || oldValue is not null && LiveInputSourceUri == DefaultLiveInputUri(oldValue.Id)))
                {
                    // This assignment re-enters OnLiveInputSourceUriChanged, which invalidates the
                    // certificate selection for the new URI.
                    LiveInputSourceUri = DefaultLiveInputUri(newValue.Id);
                }
    }

    partial void OnLiveInputSourceUriChanged(string value)
    {
                base.OnPropertyChanged("IsLiveInputBasicWithoutTls");
                // Any URI change invalidates the certificate selection, since the selection was
                // made for the previous URI.
                InvalidateLiveInputCertificateSelection();
                NotifyLiveInputCertificateProperties();
    }

    partial void OnLiveInputSaveConfirmedNeedsReviewChanged(bool value)
    {
                NotifyLiveInputCertificateProperties();
    }

    partial void OnActiveChannelSectionChanged(PlayoutChannelSection value)
    {
                // Leaving the Schedule section closes a pending bulk-delete confirmation, so it is
                // not left open off-screen.
                if (value != PlayoutChannelSection.Schedule)
                {
                    IsScheduleBulkDeleteConfirmationOpen = false;
                }

                base.OnPropertyChanged("IsScheduleSection");
                base.OnPropertyChanged("ChannelWorkspaceVerticalScroll");
                base.OnPropertyChanged("IsOperationsSection");
                base.OnPropertyChanged("IsMediaSection");
                base.OnPropertyChanged("IsLiveInputsSection");
                base.OnPropertyChanged("IsOutputsSection");
                base.OnPropertyChanged("IsGraphicsSection");
                base.OnPropertyChanged("IsReportsSection");
    }

    partial void OnSelectedMediaSortChanged(PlayoutNamedOption value)
    {
                ApplyMediaOrder();
    }

    partial void OnMediaSearchTextChanged(string value)
    {
                // Each keystroke cancels and disposes the previous search's token source before
                // creating a new one. A search still waiting out its delay is therefore cancelled,
                // and only the latest text proceeds.
                _mediaSearchCancellation?.Cancel();
                _mediaSearchCancellation?.Dispose();
                _mediaSearchCancellation = new CancellationTokenSource();
                // The search is started with the new token and is not awaited here. A later text
                // change cancels it through the stored source.
                DebouncedMediaSearchAsync(_mediaSearchCancellation.Token);
    }

    partial void OnHasMediaItemsChanged(bool value)
    {
                base.OnPropertyChanged("IsMediaLibraryEmpty");
                base.OnPropertyChanged("IsMediaSearchEmpty");
    }

    partial void OnSelectedMediaWatchFolderChanged(PlayoutMediaWatchFolderViewModel value)
    {
                base.OnPropertyChanged("IsEditingMediaWatchFolder");
                base.OnPropertyChanged("MediaWatchFolderSaveText");
    }

    partial void OnIsMediaLibraryLoadingChanged(bool value)
    {
                base.OnPropertyChanged("IsMediaLibraryEmpty");
    }

    partial void OnSelectedMediaCountChanged(int value)
    {
                base.OnPropertyChanged("HasMediaSelection");
                base.OnPropertyChanged("MediaSelectionCountText");
    }

    partial void OnOperationsPreviewImagePathChanged(string value)
    {
                base.OnPropertyChanged("BrandingCanvasBackgroundPath");
    }

    partial void OnOperationsPreviewCapturedAtChanged(string value)
    {
                base.OnPropertyChanged("BrandingCanvasBackgroundToken");
    }

    partial void OnHasOutputVariantsChanged(bool value)
    {
                base.OnPropertyChanged("IsOutputWorkspaceEmpty");
    }

    partial void OnSelectedOutputVariantChanged(PlayoutOutputVariantViewModel value)
    {
                base.OnPropertyChanged("IsEditingOutputVariant");
                base.OnPropertyChanged("OutputVariantSaveText");
    }

    partial void OnSelectedOutputEndpointChanged(PlayoutOutputEndpointViewModel value)
    {
                base.OnPropertyChanged("IsEditingOutputEndpoint");
                base.OnPropertyChanged("OutputEndpointSaveText");
    }

    partial void OnSelectedOutputVideoCodecChanged(PlayoutOutputOption value)
    {
                // Encoder options are rebuilt only after output capabilities have been loaded.
                // Before that, changing the codec changes nothing else.
                if (_outputCapabilities is not null)
                {
                    RebuildEncoderOptions(value?.Id, null);
                }
    }

    partial void OnSelectedOutputEncoderChanged(PlayoutOutputOption value)
    {
                base.OnPropertyChanged("IsOutputHardwareEncoder");
                if (_outputCapabilities is not null)
                {
                    // The device is cleared before the device list is rebuilt for the new encoder,
                    // so a device from the old encoder cannot stay selected.
                    SelectedOutputEncoderDevice = null;
                    RebuildEncoderDeviceOptions(value?.Id, null);
                }
    }

    partial void OnSelectedOutputRateControlChanged(PlayoutOutputOption value)
    {
                // Under "Cbr" the maximum bitrate is pinned to the target bitrate; for example, a
                // target of 6000 kbps sets the maximum to 6000. Switching away from Cbr leaves the
                // maximum at its last value.
                if (value?.Id == "Cbr")
                {
                    OutputMaximumVideoBitRateKbps = OutputVideoBitRateKbps;
                }

                base.OnPropertyChanged("IsOutputVbr");
    }

    partial void OnOutputVideoBitRateKbpsChanged(decimal? value)
    {
                // While Cbr is selected, each target-bitrate edit is copied to the maximum, which
                // keeps the two equal.
                if (SelectedOutputRateControl?.Id == "Cbr")
                {
                    OutputMaximumVideoBitRateKbps = value;
                }
    }

    partial void OnSelectedOutputProtocolChanged(PlayoutOutputOption value)
    {
                // Any protocol other than "File" overwrites the destination with that protocol's
                // default, replacing typed text. "File" keeps the current destination.
                if (value is not null && value.Id != "File")
                {
                    OutputDestination = DefaultDestination(value.Id);
                }

                // The required flag is defaulted only for a new endpoint: true for network
                // protocols and false for "File". An existing endpoint keeps its stored setting.
                if (value is not null && SelectedOutputEndpoint is null)
                {
                    OutputEndpointRequired = value.Id != "File";
                }

                base.OnPropertyChanged("IsOutputSrt");
                base.OnPropertyChanged("IsOutputSrtCaller");
                base.OnPropertyChanged("IsOutputUdp");
                base.OnPropertyChanged("IsOutputFile");
                base.OnPropertyChanged("IsOutputHls");
                base.OnPropertyChanged("IsOutputFolder");
                base.OnPropertyChanged("IsOutputNetwork");
                base.OnPropertyChanged("IsOutputMpegTs");
                base.OnPropertyChanged("IsOutputScte35Capable");
    }

    partial void OnSelectedOutputSrtModeChanged(PlayoutOutputOption value)
    {
                base.OnPropertyChanged("IsOutputSrtCaller");
    }

    partial void OnSelectedOverviewModeChanged(PlayoutOverviewModeOption value)
    {
                // Only a value found in OverviewModeOptions is persisted. If no save callback is
                // set, nothing is saved.
                if (value is not null && OverviewModeOptions.Contains(value))
                {
                    _saveOverviewMode?.Invoke(value.Id);
                }
    }

    partial void OnSelectedRedundancyRoleChanged(PlayoutNamedOption value)
    {
                base.OnPropertyChanged("IsStandbyRole");
                base.OnPropertyChanged("IsPrimaryRole");
    }

    partial void OnExportFromDateChanged(string value)
    {
                DateTime? parsedDate = ParseExportDate(value);
                // Text that ParseExportDate cannot parse keeps the previous date value, so partial
                // typing does not clear it.
                ExportFromDateValue = parsedDate.HasValue ? parsedDate : ExportFromDateValue;
    }

    partial void OnExportToDateChanged(string value)
    {
                DateTime? parsedDate = ParseExportDate(value);
                // Same rule as the from-date: unparseable text leaves ExportToDateValue unchanged.
                ExportToDateValue = parsedDate.HasValue ? parsedDate : ExportToDateValue;
    }

    partial void OnExportFromDateValueChanged(DateTime? value)
    {
                // A null value leaves the text as it is. A non-null value rewrites the text in
                // invariant yyyy-MM-dd form, which re-enters the text handler once; the parsed
                // value then matches, so the setter stops there.
                if (value.HasValue)
                {
                    DateTime date = value.GetValueOrDefault();
                    ExportFromDate = date.ToString("yyyy-MM-dd", global::System.Globalization.CultureInfo.InvariantCulture);
                }
    }

    partial void OnExportToDateValueChanged(DateTime? value)
    {
                // Mirrors the from-date handler: only non-null values are written back to the text
                // as yyyy-MM-dd.
                if (value.HasValue)
                {
                    DateTime date = value.GetValueOrDefault();
                    ExportToDate = date.ToString("yyyy-MM-dd", global::System.Globalization.CultureInfo.InvariantCulture);
                }
    }

    partial void OnIsExportingChanged(bool value)
    {
                base.OnPropertyChanged("CanExportOperations");
    }

    partial void OnIsMaintenanceBusyChanged(bool value)
    {
                NotifyMaintenanceChanged();
    }

    partial void OnSelectedBackupPathChanged(string? value)
    {
                NotifyMaintenanceChanged();
    }

    partial void OnIsSupportBundleBusyChanged(bool value)
    {
                base.OnPropertyChanged("CanCollectSupportBundle");
    }

    partial void OnChannelRuntimeChanged(global::LantaNix.Playout.Contracts.Host.PlayoutChannelRuntimeDto? value)
    {
                base.OnPropertyChanged("IsChannelOperational");
                base.OnPropertyChanged("IsChannelOnAir");
                base.OnPropertyChanged("CanBeginChannelStart");
                base.OnPropertyChanged("CanBeginChannelStop");
                base.OnPropertyChanged("IsChannelHeld");
                base.OnPropertyChanged("CanHoldChannel");
                base.OnPropertyChanged("CanResumeChannel");
                base.OnPropertyChanged("CanBeginTakeNext");
                base.OnPropertyChanged("CanBeginSkipNext");
                base.OnPropertyChanged("SkipTargetTitle");
    }

    partial void OnIsChannelStartInProgressChanged(bool value)
    {
                base.OnPropertyChanged("CanCancelChannelStart");
    }

    partial void OnIsCancellingChannelStartChanged(bool value)
    {
                base.OnPropertyChanged("CanCancelChannelStart");
    }

    partial void OnStartWithSlateUntilPublishedChanged(bool value)
    {
                // The start is revalidated only while the start confirmation is open and no other
                // operation is busy. Otherwise the new slate setting is used at the next
                // validation.
                if (IsChannelStartConfirmationOpen && !IsBusy)
                {
                    RevalidateChannelStartAsync();
                }
    }

    partial void OnIsMonitorModeChanged(bool value)
    {
                base.OnPropertyChanged("CanUseOverviewTransport");
                NotifyRuntimePermissionsChanged();
                // The preference is persisted after permission-dependent properties have been
                // re-notified. A null callback skips saving.
                _saveMonitorMode?.Invoke(value);
    }

    partial void OnTextDensityChanged(PlayoutTextDensity value)
    {
                // The density is saved by its enum name.
                _saveTextDensity?.Invoke(value.ToString());
    }

    partial void OnOperatorLayoutChanged(PlayoutOperatorLayout value)
    {
                base.OnPropertyChanged("IsPlanLayout");
                base.OnPropertyChanged("IsOnAirLayout");
                base.OnPropertyChanged("IsEngineeringLayout");
                base.OnPropertyChanged("IsScrollingLayout");
                base.OnPropertyChanged("IsOnAirSurfaceVisible");
                base.OnPropertyChanged("IsScrollingWorkspaceVisible");
                _saveOperatorLayout?.Invoke(value.ToString());
    }

    partial void OnActiveChannelChanged(PlayoutChannelItemViewModel? value)
    {
         OnLiveInputCertificateChannelChanged(value?.Id);
         // _brandingPreviewChannelId remembers the channel the preview belongs to, so the preview
         // is invalidated only when the channel id actually differs.
         if (_brandingPreviewChannelId != value?.Id)
         {
             _brandingPreviewChannelId = value?.Id;
             InvalidateBrandingPreview();
         }
        NotifyReportingAvailability();
                base.OnPropertyChanged("IsChannelOverview");
                base.OnPropertyChanged("IsChannelDetailOpen");
                base.OnPropertyChanged("IsOnAirSurfaceVisible");
                base.OnPropertyChanged("IsScrollingWorkspaceVisible");
                base.OnPropertyChanged("ActiveScheduleFramesPerSecond");
                base.OnPropertyChanged("ScheduleEventTrimHint");
                base.OnPropertyChanged("ScheduleEventDurationWarning");
                base.OnPropertyChanged("HasScheduleEventDurationWarning");
                base.OnPropertyChanged("CanConfigureLiveInputs");
                base.OnPropertyChanged("IsLiveInputWorkspaceEmpty");
                // Runtime data is dropped when no channel is active or when it belongs to another
                // channel. Setting it to null re-enters OnChannelRuntimeChanged, which refreshes
                // the transport availability flags.
                if (value is null || ChannelRuntime?.ChannelId != value.Id)
                {
                    ChannelRuntime = null;
                }

                NotifyRuntimePermissionsChanged();
                // The air clock is refreshed immediately with the current UTC time, so the new
                // channel does not show the previous one's clock until the next update.
                UpdateAirClock(DateTimeOffset.UtcNow);
         RefreshScheduleImportPreview();
    }

    partial void OnScheduleDateTextChanged(string value)
    {
                // The import preview is refreshed on every edit, even when the text is not yet a
                // valid date.
                RefreshScheduleImportPreview();
                // Only exact invariant yyyy-MM-dd text updates the picker, which is set to
                // midnight of that date. Other text leaves the picker's previous value.
                if (DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateOnly date))
                {
                    ScheduleDatePickerValue = date.ToDateTime(TimeOnly.MinValue);
                }

                NotifySchedulePermissionsChanged();
    }

    partial void OnScheduleVersionTextChanged(string value)
    {
                base.OnPropertyChanged("HasScheduleVersionText");
    }

    partial void OnScheduleReadinessCountTextChanged(string value)
    {
                base.OnPropertyChanged("HasScheduleReadinessCount");
    }

    partial void OnHasScheduleChanged(bool value)
    {
                base.OnPropertyChanged("HasScheduleVersionText");
                NotifyScheduleViewVisibility();
    }

    partial void OnHasScheduleDraftChanged(bool value)
    {
                UpdateHistoryAvailability();
                base.OnPropertyChanged("CanEditSchedule");
                base.OnPropertyChanged("CanPublishSchedule");
                base.OnPropertyChanged("CanCreateNextScheduleDraft");
                base.OnPropertyChanged("NeedsScheduleForGraphics");
    }

    partial void OnHasPublishedScheduleChanged(bool value)
    {
                base.OnPropertyChanged("CanCreateNextScheduleDraft");
    }

    partial void OnHasScheduleBlockingIssuesChanged(bool value)
    {
                base.OnPropertyChanged("CanPublishSchedule");
    }

    partial void OnScheduleBlockingCountChanged(int value)
    {
                base.OnPropertyChanged("ScheduleBlockingCountText");
    }

    partial void OnScheduleWarningCountChanged(int value)
    {
                base.OnPropertyChanged("ScheduleWarningCountText");
    }

    partial void OnCurrentScheduleDraftChanged(global::LantaNix.Playout.Contracts.Host.PlayoutRundownVersionDto? value)
    {
         InvalidateBrandingPreview();
    }

    partial void OnSelectedScheduleEventIdChanged(string value)
    {
                // A null id returns early and leaves the row selection as it is.
                if (value is null)
                {
                    return;
                }

                // The first event row with the same id is chosen. If no row matches, the current
                // row selection stays.
                PlayoutScheduleRowViewModel? matchingRow = ScheduleRows.FirstOrDefault((PlayoutScheduleRowViewModel item) => item.IsEventRow && item.Id == value);
                // The inequality check, together with the reverse sync in
                // OnSelectedScheduleRowChanged, stops the id and row handlers from re-selecting
                // each other.
                if (matchingRow != null && matchingRow != SelectedScheduleRow)
                {
                    SelectedScheduleRow = matchingRow;
                }
    }

    partial void OnSelectedScheduleRowChanged(PlayoutScheduleRowViewModel value)
    {
                // Only event rows push their id back. Selecting another kind of row leaves
                // SelectedScheduleEventId unchanged.
                if (value is PlayoutScheduleEventRowViewModel eventRow)
                {
                    SelectedScheduleEventId = eventRow.Id;
                }
    }

    partial void OnSelectedScheduleBlockChanged(PlayoutScheduleBlockItemViewModel value)
    {
                base.OnPropertyChanged("IsEditingScheduleBlock");
                base.OnPropertyChanged("ScheduleBlockSaveText");
    }

    partial void OnScheduleBlockFillerPolicyChanged(string value)
    {
                base.OnPropertyChanged("ScheduleBlockFillerDisplay");
    }

    partial void OnScheduleBlockWaitsForMarkChanged(bool value)
    {
                base.OnPropertyChanged("ScheduleBlockTriggerSourceHint");
    }

    partial void OnSelectedScheduleEventChanged(PlayoutScheduleEventItemViewModel value)
    {
                base.OnPropertyChanged("IsEditingScheduleEvent");
                base.OnPropertyChanged("ScheduleEventSaveText");
    }

    partial void OnSelectedEventKindChanged(ScheduleOption value)
    {
                base.OnPropertyChanged("EventSourceLabel");
                base.OnPropertyChanged("IsEventMediaSource");
                base.OnPropertyChanged("IsEventLiveSource");
                base.OnPropertyChanged("IsLiveInputSelectionEmpty");
                base.OnPropertyChanged("ScheduleEventSourceDisplay");
                // Switching to "Live" re-selects the live input that matches the current source
                // id, or null if none matches.
                if (value?.Id == "Live")
                {
                    SelectedScheduleLiveInput = LiveInputs.FirstOrDefault((PlayoutLiveInputViewModel item) => item.Id == ScheduleEventSourceId);
                }
    }

    partial void OnScheduleEventSourceIdChanged(string value)
    {
                base.OnPropertyChanged("ScheduleEventSourceDisplay");
                base.OnPropertyChanged("ScheduleEventTrimHint");
                // The id check stops a loop with OnSelectedScheduleLiveInputChanged, which writes
                // the input's id back into ScheduleEventSourceId.
                if (IsEventLiveSource && SelectedScheduleLiveInput?.Id != value)
                {
                    SelectedScheduleLiveInput = LiveInputs.FirstOrDefault((PlayoutLiveInputViewModel item) => item.Id == value);
                }
    }

    partial void OnSelectedEventTriggerChanged(ScheduleOption value)
    {
                base.OnPropertyChanged("IsEventTimed");
                base.OnPropertyChanged("IsEventManual");
                base.OnPropertyChanged("IsEventHardTime");
                base.OnPropertyChanged("IsEventJoin");
    }

    partial void OnScheduleEventDurationChanged(string value)
    {
                // The flag is set on every change, including programmatic assignments, and nothing
                // here resets it.
                _scheduleEventDurationEdited = true;
    }

    partial void OnIsScheduleLibraryOpenChanged(bool value)
    {
                // Panel layout is persisted on each open or close. Opening the library also
                // ensures the media library is loaded, and that call is not awaited.
                PersistSchedulePanels();
                if (value)
                {
                    EnsureMediaLibraryLoadedAsync();
                }
    }

    partial void OnIsSchedulePreviewOpenChanged(bool value)
    {
                PersistSchedulePanels();
    }

    partial void OnScheduleLibraryWidthChanged(double value)
    {
                // Every width change persists the panels, so each resize step triggers a save.
                PersistSchedulePanels();
    }
}
