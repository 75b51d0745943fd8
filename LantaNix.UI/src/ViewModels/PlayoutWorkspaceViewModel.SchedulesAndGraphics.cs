/*
 * These partial methods are the change hooks that the CommunityToolkit source generator calls from
 * the setters of this view model's observable properties. Most of them re-raise PropertyChanged
 * for the computed properties that read the changed value, so bindings and command availability
 * refresh. A few do more work. Losing the host marks overview channels stale, and gaining it
 * starts background loads of branding presets and fonts. Search and filter changes re-render the
 * cached workspace snapshot, and several hooks clear passphrases or drafts that no longer apply.
 */
using System.Diagnostics.CodeAnalysis;
using LantaNix.Playout.Domain;
using LantaNix.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    partial void OnIsChannelPairTransferConfirmationOpenChanged(bool value)
    {
        // Closing the confirmation drops the pending attempt only if it was never sent; once sent,
        // the attempt is kept even after the dialog closes.
        if (!value && !_channelPairTransferSent)
        {
            _channelPairTransferAttempt = null;
        }
        NotifyChannelPairProperties();
    }

    partial void OnSelectedChannelPairInitialOwnerChanged(PlayoutNamedOption? value) => NotifyChannelPairProperties();

    partial void OnIsBusyChanged(bool value)
    {
        // The counter rises on every toggle of IsBusy in either direction, so each busy period
        // gets a distinct value.
        _channelPairBusyVersion++;
        NotifyChannelPairProperties();
        // Busy state feeds the same permission-style properties as CanConfigure, so both hooks
        // raise much the same set.
        OnPropertyChanged(nameof(CanUseOverviewTransport));
        NotifySchedulePermissionsChanged();
        NotifyRuntimePermissionsChanged();
        OnPropertyChanged(nameof(CanConfigureLiveInputs));
        NotifyLiveInputCertificateProperties();
    }

    partial void OnIsHostReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseOverviewTransport));
        if (!value)
        {
            InvalidateLiveInputCertificateHost();

            // Each countdown loses its target as of now, and its channel joins the stale set so
            // the overview can show that the data is no longer live.
            foreach (KeyValuePair<string, PlayoutChannelCountdownViewModel> overview in _overviewCountdowns)
            {
                overview.Value.Rebase(null, DateTimeOffset.UtcNow);
                _staleOverviewChannels.Add(overview.Key);
            }

            PlayoutOperationsOverviewSnapshot? overviewSnapshot = _lastOperationsOverviewSnapshot;
            if (overviewSnapshot is not null)
            {
                // Channels from the last overview snapshot are added too, covering channels that
                // have no countdown; UnionWith ignores ones already present.
                _staleOverviewChannels.UnionWith(
                    overviewSnapshot.Channels.Select(static runtime => runtime.ChannelId));
            }
            // This only sets the flag when the host goes away; nothing in this hook clears the
            // stale set when the host returns.
            IsOverviewDataStale = _staleOverviewChannels.Count > 0;
        }
        OnPropertyChanged(nameof(IsHostPending));
        OnPropertyChanged(nameof(IsWorkspaceEmpty));
        OnPropertyChanged(nameof(IsPlayoutRightMissing));
        OnPropertyChanged(nameof(IsSearchEmptyResult));
        // The field is read once into a local so the null check and both calls work on the same
        // snapshot. Re-rendering lets host-dependent parts of the view follow the new readiness.
        PlayoutWorkspaceSnapshot? workspaceSnapshot = _lastWorkspaceSnapshot;
        if (workspaceSnapshot is not null)
        {
            RenderWorkspaceSnapshot(workspaceSnapshot);
            SynchronizeActiveChannel(workspaceSnapshot);
        }
        // Each background load runs only when the host is ready, the client is connected and
        // nothing is loaded yet, so a second ready signal with presets present starts no reload.
        // The task is not awaited, so failures are caught and logged here instead of being lost.
        if (value && _client is { IsConnected: true } && BrandingPresets.Count == 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await LoadBrandingPresetsFromHostAsync();
                }
                catch (Exception exception)
                {
                    _logger?.Error("Playout", "Loading the branding presets failed", exception);
                }
            });
        }
        // Fonts are checked separately from presets, so one can load while the other is already
        // present.
        if (value && _client is { IsConnected: true } && GraphicsFontFamilies.Count == 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await LoadGraphicsFontsAsync();
                }
                catch (Exception exception)
                {
                    _logger?.Error("Playout", "Loading the host's fonts failed", exception);
                }
            });
        }
    }

    partial void OnHasProblemChanged(bool value) => OnPropertyChanged(nameof(IsHostPending));

    partial void OnHasChannelsChanged(bool value) => OnPropertyChanged(nameof(IsWorkspaceEmpty));

    partial void OnHasVisibleChannelsChanged(bool value) => OnPropertyChanged(nameof(IsSearchEmptyResult));

    partial void OnConfigurationBlockCodeChanged(string? value)
    {
        OnPropertyChanged(nameof(IsPlayoutRightMissing));
        OnPropertyChanged(nameof(IsWorkspaceEmpty));
    }

    partial void OnSearchTextChanged(string? value)
    {
        // Search is applied to the cached snapshot locally, without asking the host again; before
        // the first snapshot arrives, a change does nothing.
        if (_lastWorkspaceSnapshot is not null)
        {
            RenderWorkspaceSnapshot(_lastWorkspaceSnapshot);
        }
    }

    partial void OnSelectedChannelFilterChanged(PlayoutNamedOption? value)
    {
        // The channel filter re-renders the cached snapshot the same way the search text does.
        if (_lastWorkspaceSnapshot is not null)
        {
            RenderWorkspaceSnapshot(_lastWorkspaceSnapshot);
        }
    }

    partial void OnCanConfigureChanged(bool value)
    {
        NotifyChannelPairProperties();
        OnPropertyChanged(nameof(CanUseOverviewTransport));
        NotifySchedulePermissionsChanged();
        OnPropertyChanged(nameof(CanConfigureLiveInputs));
        NotifyLiveInputCertificateProperties();
    }

    partial void OnSelectedGroupOptionChanged(PlayoutGroupOption? value)
    {
        OnPropertyChanged(nameof(IsSetupGroupAvailable));
        // The command's CanExecute depends on the selected group, so the button state has to be
        // re-queried.
        SaveChannelCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPlacementGroupOptionChanged(PlayoutGroupOption? value)
    {
        OnPropertyChanged(nameof(IsPlacementGroupAvailable));
        SaveChannelPlacementCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The display properties resolve the edited revision ids, so each id change refreshes its
    /// matching text.
    /// </summary>
    partial void OnEditedDefaultSlateRevisionIdChanged(string? value) => OnPropertyChanged(nameof(EditedDefaultSlateDisplay));

    partial void OnEditedFallbackRevisionIdChanged(string? value) => OnPropertyChanged(nameof(EditedFallbackDisplay));

    partial void OnEditedFillerRevisionIdChanged(string? value) => OnPropertyChanged(nameof(EditedFillerDisplay));

    partial void OnIsChannelDeleteConfirmationOpenChanged(bool value)
        => OnPropertyChanged(nameof(CanDeleteChannelWithDays));

    partial void OnLastErrorCodeChanged(string? value) => OnPropertyChanged(nameof(LastErrorText));

    partial void OnSetupErrorCodeChanged(string? value)
    {
        OnPropertyChanged(nameof(CanDeleteChannelWithDays));
    }

    partial void OnIsFirstAirOpenChanged(bool value)
    {
        // If the media picker is still owned by the first-air flow, closing the dialog keeps the
        // passphrases.
        if (!value && _mediaPickerOwner != PlayoutMediaPickerOwner.FirstAir)
        {
            // A dialog nobody wants any more should not keep either
            // credential. Revisions are inventory; a passphrase is a capability.
            ClearFirstAirPassphrases();
        }
    }

    partial void OnFirstAirChannelNameChanged(string value) => OnPropertyChanged(nameof(CanRunFirstAir));

    partial void OnFirstAirSourceUrlChanged(string value)
    {
        OnPropertyChanged(nameof(CanRunFirstAir));
        OnPropertyChanged(nameof(IsFirstAirSourceSrt));
        // Once the URL no longer counts as SRT, any typed passphrase is cleared; switching back to
        // SRT does not restore it.
        if (!IsFirstAirSourceSrt)
        {
            FirstAirSourcePassphrase = string.Empty;
        }
    }

    partial void OnFirstAirDestinationUrlChanged(string value)
    {
        OnPropertyChanged(nameof(CanRunFirstAir));
        OnPropertyChanged(nameof(IsFirstAirDestinationSrt));
        // The destination passphrase follows the same rule as the source passphrase.
        if (!IsFirstAirDestinationSrt)
        {
            FirstAirDestinationPassphrase = string.Empty;
        }
    }

    partial void OnIsFirstAirRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRunFirstAir));
        OnPropertyChanged(nameof(CanOpenFirstAirCreatedChannel));
    }

    partial void OnHasFirstAirResultChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditFirstAirDraft));
        OnPropertyChanged(nameof(CanRunFirstAir));
    }

    partial void OnFirstAirGeneratesSlateChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFirstAirSlateFromLibrary));
        OnPropertyChanged(nameof(CanRunFirstAir));
    }

    partial void OnFirstAirSlateRevisionIdChanged(string? value)
    {
        OnPropertyChanged(nameof(FirstAirSlateDisplay));
        OnPropertyChanged(nameof(CanRunFirstAir));
    }

    /// <summary>
    /// Every kind-dependent visibility flag is raised, since a single kind change can show or hide
    /// several editor sections at once.
    /// </summary>
    partial void OnSelectedGraphicsKindChanged(ScheduleOption? value)
    {
        OnPropertyChanged(nameof(IsGraphicsLogo));
        OnPropertyChanged(nameof(IsGraphicsClock));
        OnPropertyChanged(nameof(IsGraphicsCrawl));
        OnPropertyChanged(nameof(IsGraphicsTextual));
        OnPropertyChanged(nameof(IsGraphicsAnchored));
        OnPropertyChanged(nameof(IsGraphicsColoured));
        OnPropertyChanged(nameof(IsGraphicsBackdropColoured));
        OnPropertyChanged(nameof(IsGraphicsCrawlSourced));
        OnPropertyChanged(nameof(IsGraphicsCrawlFeed));
        OnPropertyChanged(nameof(IsGraphicsSqueeze));
        OnPropertyChanged(nameof(IsGraphicsAgeRating));
        OnPropertyChanged(nameof(IsGraphicsPlateOptional));
        OnPropertyChanged(nameof(IsGraphicsFieldFeedUsed));
    }

    partial void OnGraphicsTextChanged(string? value) => OnPropertyChanged(nameof(IsGraphicsFieldFeedUsed));

    partial void OnGraphicsMediaRevisionIdChanged(string? value) => OnPropertyChanged(nameof(GraphicsMediaDisplayName));

    partial void OnSelectedGraphicsFontFamilyChanged(string? value)
    {
        // A previous face's notice has nothing to say about this one.
        GraphicsFontCyrillicText = string.Empty;
        // With a blank face or a disconnected client, the notice stays empty and no check is sent.
        if (string.IsNullOrWhiteSpace(value) || _client is not { IsConnected: true })
        {
            return;
        }

        // The check answers for the face selected now; a late answer for an earlier face is dropped.
        _ = CheckGraphicsFontCyrillicAsync(value);
    }

    partial void OnGraphicsFontCyrillicTextChanged(string? value) => OnPropertyChanged(nameof(HasGraphicsFontWarning));

    partial void OnSelectedGraphicsCrawlSourceChanged(ScheduleOption? value)
    {
        OnPropertyChanged(nameof(IsGraphicsCrawlSourced));
        OnPropertyChanged(nameof(IsGraphicsCrawlFeed));
        OnPropertyChanged(nameof(GraphicsCrawlSourceLocationHint));
    }

    partial void OnSoloGraphicsLayerIdChanged(string? value)
    {
        OnPropertyChanged(nameof(IsGraphicsSoloActive));
        // The layers are reapplied from the cached version and runtime, so solo takes effect at
        // once without waiting for new host data.
        ApplyGraphicsLayers(_lastGraphicsVersion, _lastGraphicsRuntime);
    }

    partial void OnBrandingPrecisePreviewPathChanged(string value)
    {
        OnPropertyChanged(nameof(IsBrandingPrecisePreview));
        OnPropertyChanged(nameof(BrandingCanvasBackgroundPath));
        OnPropertyChanged(nameof(BrandingCanvasBackgroundToken));
    }

    partial void OnSelectedLiveInputAuthenticationChanged(PlayoutNamedOption? value)
    {
        // While code is rebuilding the authentication options, a selection change is not a user
        // choice, so the draft is kept. A change made by the user clears it.
        if (!_rebuildingLiveAuthentication)
        {
            ClearLiveAuthenticationDraft();
        }
        NotifyLiveAuthenticationProperties();
    }

}
