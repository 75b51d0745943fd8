/*
 * Channel and channel-group commands for the playout workspace: remote pairing sessions, moving a
 * pairing to another channel, channel and group setup, placement, deletion, navigation, and the
 * reload that rebuilds every channel list. Server-bound commands run their body inside
 * RequestWithClientAsync, and each save first validates the request and stops if a risky change is
 * rejected. After a server write the command calls Refresh, which replaces Channels, SetupGroups
 * and ChannelGroups with new item view models. So a command that wants a particular selection
 * afterwards looks the item up again by id in the fresh collections. Refresh itself keeps
 * SelectedChannel and SelectedGroup by id, or falls back to the first entry, then rebuilds feeds,
 * exports and editors.
 */
namespace LantaNix.UI.ViewModels;


using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LantaNix.Playout.Contracts;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Opens a pairing session for the selected channel and applies the returned session through
    /// ApplySetupPairingSession. With no selected channel nothing is sent and nothing changes; the
    /// last argument is the failure text handed to RequestWithClientAsync.
    /// </summary>
    [RelayCommand]
    private Task OpenChannelPairAsync() => RequestWithClientAsync(async client =>
    {
        if (SelectedChannel is null)
        {
            return;
        }

        var session = await client.OpenPairingSessionAsync(EnsureWorkspaceContext(),
            new OpenPairingSessionRequest { ChannelId = SelectedChannel.Id, }, default)
            .ConfigureAwait(false);
        ApplySetupPairingSession(session);
    }, null, "Could not open remote pairing.");

    /// <summary>
    /// Closing the pairing view makes no server call and only sets IsSetupOpen to true, which
    /// returns the user to the setup dialog.
    /// </summary>
    [RelayCommand]
    private void CloseChannelPair()
    {
        IsSetupOpen = true;
    }

    /// <summary>
    /// Reads the workspace's current pairing session without any channel id and reapplies it, so
    /// unlike opening, it runs even when no channel is selected.
    /// </summary>
    [RelayCommand]
    private Task RefreshChannelPairAsync() => RequestWithClientAsync(async client =>
    {
        var session = await client.GetPairingSessionAsync(EnsureWorkspaceContext(), default).ConfigureAwait(false);
        ApplySetupPairingSession(session);
    }, null, "Could not refresh remote pairing.");

    [RelayCommand]
    private Task BindChannelPairAsync() => RequestWithClientAsync(async client =>
    {
        // Binding needs both a selected channel and a non-blank public key. The key is trimmed
        // before it is sent, so whitespace around a pasted key is dropped.
        if (SelectedChannel is null || string.IsNullOrWhiteSpace(ChannelPairPublicKey))
        {
            return;
        }

        var session = await client.BindPairingSessionAsync(EnsureWorkspaceContext(),
            new BindPairingSessionRequest
            {
                ChannelId = SelectedChannel.Id,
                PublicKey = ChannelPairPublicKey.Trim(),
            }, default).ConfigureAwait(false);
        ApplySetupPairingSession(session);
    }, null, "Could not bind ingest authorization.");

    /// <summary>
    /// Swaps the setup dialog for the transfer dialog and preselects the first target option whose
    /// value differs from the selected channel's id (ordinal compare), so a channel is never
    /// preselected as its own target. With no other option the target becomes the empty string,
    /// which ConfirmChannelPairTransferAsync treats as nothing to do.
    /// </summary>
    [RelayCommand]
    private void BeginChannelPairTransfer()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        IsSetupOpen = false;
        ChannelPairTransferTargetId = ChannelPairTransferTargetOptions
            .FirstOrDefault(entry => !string.Equals(entry.Value, SelectedChannel.Id, StringComparison.Ordinal))?.Value ?? string.Empty;
        IsChannelPairTransferOpen = true;
    }

    [RelayCommand]
    private void CancelChannelPairTransfer() => IsChannelPairTransferOpen = false;

    [RelayCommand]
    private Task ConfirmChannelPairTransferAsync() => RequestWithClientAsync(async client =>
    {
        if (SelectedChannel is null || string.IsNullOrWhiteSpace(ChannelPairTransferTargetId))
        {
            return;
        }

        // Sends the selected channel's RowVersion as ExpectedRowVersion together with the source
        // and target ids; the UI state below changes only after this call returns without
        // throwing.
        await client.TransferPairingSessionAsync(EnsureWorkspaceContext(),
            new TransferPairingSessionRequest
            {
                ChannelId = SelectedChannel.Id,
                TargetChannelId = ChannelPairTransferTargetId,
                ExpectedRowVersion = SelectedChannel.RowVersion,
            }, default).ConfigureAwait(true);
        // The source id is captured before Refresh, because Refresh replaces every item in
        // Channels and can move SelectedChannel to the first channel. The id is then used to find
        // the fresh item for the channel the pairing came from.
        var sourceChannelId = SelectedChannel.Id;
        IsChannelPairTransferOpen = false;
        IsSetupOpen = true;
        await Refresh();
        var refreshed = Channels.FirstOrDefault(e => string.Equals(e.Id, sourceChannelId, StringComparison.Ordinal));
        if (refreshed is not null)
        {
            // Each channel group view model is told to select the refreshed item; the loop runs
            // over a snapshot copy of ChannelGroups.
            foreach (var g in ChannelGroups.ToArray())
            {
                g.SelectChannel(refreshed);
            }
            SelectedChannel = refreshed;
        }
    }, null, "Could not transfer ingest authorization.");

    /// <summary>
    /// Reloads the channel surface and rebuilds all channel state from it. A cancellation while the
    /// LifecycleToken is cancelled is swallowed without a status. Any other exception is classified
    /// by status2212Detector into a status text and a transient flag, and a transient failure
    /// starts another Refresh through TransientRefreshRetryAsync without awaiting it. IsLoading is
    /// cleared in finally on every path.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        var token = LifecycleToken(default);
        IsLoading = true;
        try
        {
            // EmptySurface with its status text is passed as the fallback value for this request.
            var surface = await RequestWithClientAsync(client =>
                client.GetChannelsAsync(EnsureWorkspaceContext(), token),
                EmptySurface("Temporary unavailable."));
            VisibleAdministrators = surface.VisibleAdministrators;
            SelectedAdministratorId = surface.SelectedAdministratorId;
            // Channels and SetupGroups are cleared and refilled with new item view models, so
            // references to old items no longer point into these collections; selections are
            // restored by id below.
            Channels.Clear();
            foreach (var channel in surface.Channels)
            {
                Channels.Add(new PlayoutChannelItemViewModel(channel));
            }

            SetupGroups.Clear();
            foreach (var group in surface.SetupGroups)
            {
                SetupGroups.Add(new PlayoutChannelGroupItemViewModel(group));
            }

            // SelectedChannel still refers to the old item here, so its id finds the replacement.
            // An id that no longer exists yields null, and the next step picks the first channel;
            // with no channels the selection stays null.
            var selectedChannelId = SelectedChannel?.Id;
            if (!string.IsNullOrWhiteSpace(selectedChannelId))
            {
                SelectedChannel = Channels.FirstOrDefault(entry => string.Equals(entry.Id, selectedChannelId, StringComparison.Ordinal));
            }

            if (SelectedChannel is null && Channels.Count > 0)
            {
                SelectedChannel = Channels[0];
            }

            // The group selection is restored against SetupGroups, not ChannelGroups; the
            // ChannelGroups fallback further down applies only when SetupGroups is empty.
            var selectedGroupId = SelectedGroup?.Id;
            if (!string.IsNullOrWhiteSpace(selectedGroupId))
            {
                SelectedGroup = SetupGroups.FirstOrDefault(entry => string.Equals(entry.Id, selectedGroupId, StringComparison.Ordinal));
            }

            if (SelectedGroup is null && SetupGroups.Count > 0)
            {
                SelectedGroup = SetupGroups[0];
            }

            ChannelGroups.Clear();
            // Groups are ordered by the EffectiveIngestPosition of their default channel, using 0
            // when that channel is not loaded, then by title ignoring case. Example: group A whose
            // default channel sits at position 3 and group B whose default channel is missing (0)
            // come out B, then A.
            var orderedGroups = surface.ChannelGroups
                .OrderBy(g => Channels.FirstOrDefault(c => string.Equals(c.Id, g.DefaultChannelId, StringComparison.Ordinal))?.EffectiveIngestPosition ?? 0)
                .ThenBy(g => g.Title, StringComparer.OrdinalIgnoreCase);
            foreach (var group in orderedGroups)
            {
                var viewModel = new PlayoutChannelGroupItemViewModel(group);
                // A channel joins a group when its GroupId equals the group id, or when it has a
                // blank GroupId and is that group's default channel; members are ordered by
                // EffectiveIngestPosition. A channel with a blank GroupId that is no group's
                // default joins no group, and each member is the same item instance held in
                // Channels.
                var groupChannels = Channels.Where(c =>
                        string.Equals(group.Id, c.GroupId, StringComparison.Ordinal)
                        || (string.IsNullOrWhiteSpace(c.GroupId)
                            && string.Equals(group.DefaultChannelId, c.Id, StringComparison.Ordinal)))
                    .OrderBy(c => c.EffectiveIngestPosition);
                foreach (var channel in groupChannels)
                {
                    viewModel.Channels.Add(channel);
                }

                viewModel.MarkRestored();
                ChannelGroups.Add(viewModel);
            }

            SelectedGroup ??= ChannelGroups.FirstOrDefault();

            // The primary feed is scoped by a group id (the selected group, else the selected
            // channel's GroupId), while the preview feed is scoped by the selected channel's id. A
            // feed missing from the surface is replaced with EmptyFeed().
            var primaryGroupId = SelectedGroup?.Id ?? SelectedChannel?.GroupId;
            PrimaryFeed = BuildFeedSurface(surface.PrimaryFeed ?? EmptyFeed(), Channels.ToArray(), primaryGroupId);
            PreviewFeed = BuildFeedSurface(surface.PreviewFeed ?? EmptyFeed(), Channels.ToArray(), SelectedChannel?.Id);
            RefreshExports();
            LoadSelectedChannelEditor();
            LoadSelectedGroupEditor();
            BeginSetupFeedWarmup();
            Status = "Channels loaded.";
            RaiseAccessFlags();
            RaiseRouteAdministrationFlags();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            var (status, isTransient) = status2212Detector.Classify(error, "Channels");
            Status = status;
            if (isTransient)
            {
                // The retry task is discarded rather than awaited, so this call still reaches
                // finally and clears IsLoading.
                _ = TransientRefreshRetryAsync(() => Refresh());
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens setup and reloads the channel editor from SelectedChannel, and does nothing without a
    /// selection; ConfirmFirstAirNewChannel reaches channel setup through this command.
    /// </summary>
    [RelayCommand]
    private void BeginChannelSetup()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        IsSetupOpen = true;
        LoadSelectedChannelEditor();
    }

    [RelayCommand]
    private void BeginGroupSetup()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        IsSetupOpen = true;
        LoadSelectedGroupEditor();
    }

    /// <summary>
    /// Discards unsaved edits by reloading both editors from the current selections before closing
    /// the setup and placement dialogs.
    /// </summary>
    [RelayCommand]
    private void CancelSetup()
    {
        LoadSelectedChannelEditor();
        LoadSelectedGroupEditor();
        IsSetupOpen = false;
        IsPlacementOpen = false;
    }

    /// <summary>
    /// Closes setup, placement and pairing-transfer dialogs without reloading the editors, so
    /// editor values stay as typed. The delete dialogs are not touched, and
    /// PlayoutLive_SessionChanged calls this before its reload.
    /// </summary>
    [RelayCommand]
    private void CloseDialog()
    {
        IsSetupOpen = false;
        IsPlacementOpen = false;
        IsChannelPairTransferOpen = false;
    }

    /// <summary>
    /// Enabled through IsSetupGroupAvailable. Initials are normalized, trimmed and upper-cased,
    /// then written back to NewChannelInitials before the request is built, so the editor shows
    /// exactly what is sent. Regiment durations and PreviewEnabled are copied from the selected
    /// channel, or default to 80 seconds each and false. Without a SelectedSetupGroupOption the
    /// group id falls back to SelectedSetupGroup's id.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSetupGroupAvailable))]
    private Task SaveChannel()
    {
        return RequestWithClientAsync(async client =>
        {
            var normalized = PlayoutChannelItemViewModel.NormalizeInitials(NewChannelInitials);
            NewChannelInitials = normalized.Trim().ToUpperInvariant();
            // Only these two fields are matched against preflight cautions, so a caution on any
            // other field does not stop the save. The dictionary also supplies the rejected value
            // that is reported for the matching field.
            var mutableFields = new Dictionary<string, string?>
            {
                ["ChannelName"] = NewChannelName.Trim(),
                ["ChannelInitials"] = NewChannelInitials,
            };

            var request = new UpsertChannelRequest
            {
                ChannelId = NewChannelId,
                GroupId = SelectedSetupGroupOption?.Value ?? SelectedSetupGroup?.Id,
                ExpectedRowVersion = SelectedChannel?.RowVersion,
                ChannelName = NewChannelName.Trim(),
                ChannelInitials = NewChannelInitials,
                FirstAirStatus = SelectedFirstAirStatus.Value,
                DefaultRegiment1DurationSeconds = SelectedChannel?.DefaultRegiment1DurationSeconds ?? 80,
                DefaultRegiment2DurationSeconds = SelectedChannel?.DefaultRegiment2DurationSeconds ?? 80,
                DefaultRegiment3DurationSeconds = SelectedChannel?.DefaultRegiment3DurationSeconds ?? 80,
                PreviewEnabled = SelectedChannel?.PreviewEnabled ?? false,
            };

            var preflight = await client.ValidateChannelUpsertAsync(EnsureWorkspaceContext(),
                request, default).ConfigureAwait(true);
            // Cautions may be null. The first caution whose Field is a key above is reported
            // through RejectRiskyPreflightAsync, and the save stops with a status naming the
            // caution's label.
            var caution = preflight.Cautions?.FirstOrDefault(entry => mutableFields.ContainsKey(entry.Field));
            if (caution is not null)
            {
                await client.RejectRiskyPreflightAsync(EnsureWorkspaceContext(),
                    new RejectRiskyPreflightRequest
                    {
                        Surface = caution.Surface,
                        EntityId = "",
                        Field = caution.Field,
                        RejectedValue = mutableFields[caution.Field] ?? "",
                        ObservedValue = caution.ObservedValue,
                        MatchColor = caution.MatchColor,
                        ExpectedRowVersion = preflight.ExpectedRowVersion,
                    }, default).ConfigureAwait(false);
                Status = $"{caution.Label} field rejected by work gate.";
                return;
            }

            // The save comes first, then the placement screen is loaded by the saved channel's id, then the
            // list is refreshed and the saved channel is reselected by the id the server returned.
            var channel = await client.SaveChannelAsync(EnsureWorkspaceContext(),
                request, default).ConfigureAwait(true);
            var screen = await client.GetPlacementScreenAsync(EnsureWorkspaceContext(),
                channel.Id, default).ConfigureAwait(true);
            MapScreenViewModel = new MapScreenViewModel(screen);
            IsSetupOpen = false;
            await Refresh();
            SelectedChannel = Channels.FirstOrDefault(entry =>
                string.Equals(entry.Id, channel.Id, StringComparison.Ordinal));
            Status = "Channel saved.";
        }, null, "Could not save channel.");
    }

    /// <summary>
    /// setupGroupCreationSession is cleared before the request runs, and SaveGroupAsync clears it
    /// again after a successful save.
    /// </summary>
    [RelayCommand]
    private Task SaveGroup()
    {
        setupGroupCreationSession = null;
        return RequestWithClientAsync(async client =>
            await SaveGroupAsync(client).ConfigureAwait(false), null,
            "Could not save channel group.");
    }

    private async Task SaveGroupAsync(IPlayoutApiClient client)
    {
        // The request uses NewGroupId and the setup group's row version. The navigation source
        // value defaults to "COM", and the last argument is a fixed literal.
        var request = BuildGroupRequest(NewGroupId,
            SelectedSetupGroup?.RowVersion,
            NewGroupTitle.Trim(), SelectedNavigationSource?.Value ?? "COM",
            BuildDefaultModeComboItem(SelectedSetupDefaultMode), "Legacy");
        var preflight = await client.ValidateGroupUpsertAsync(EnsureWorkspaceContext(), request,
            default).ConfigureAwait(true);
        // When RejectRiskyGroupChangesAsync returns true, the save, the refresh and the
        // reselection are all skipped.
        if (await RejectRiskyGroupChangesAsync(client, request, preflight).ConfigureAwait(true))
        {
            return;
        }

        var group = await client.SaveChannelGroupAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
        setupGroupCreationSession = null;
        IsSetupOpen = false;
        await Refresh();
        // The group is reselected by the id in the server's reply, not by NewGroupId.
        SelectedGroup = SetupGroups.FirstOrDefault(entry => string.Equals(entry.Id, group.Id, StringComparison.Ordinal));
        RaiseGroupAssignmentFlags();
        Status = "Channel group saved.";
    }

    /// <summary>
    /// Selects the item and navigates to the access catalog page when AccessCatalogControlsHost is
    /// set, else to displays routing in access registry mode, else to the primary page. A null item
    /// does nothing, and no failure text is passed to RequestWithClientAsync.
    /// </summary>
    [RelayCommand]
    private async void OpenChannel(PlayoutChannelItemViewModel? item) => await RequestWithClientAsync(async client =>
    {
        if (item is null)
        {
            return;
        }

        SelectedChannel = item;
        var target = AccessCatalogControlsHost
            ? PlayoutPageIds.AccessCatalog
            : AccessRegistryMode
                ? PlayoutPageIds.DisplaysRouting
                : PlayoutPageIds.Primary;
        await ChangePageAsync(target);
    });

    /// <summary>
    /// Enabled through IsPlacementGroupAvailable, and needs a selected channel and a placement rule
    /// value. It follows the same validate, reject, save, refresh and reselect sequence as the
    /// group saves, but through the channel upsert calls. Success closes the placement dialog and
    /// names the saved channel in the status.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsPlacementGroupAvailable))]
    private Task SaveChannelPlacement() => RequestWithClientAsync(async client =>
    {
        if (SelectedChannel is null || SelectedPlacementRuleOption?.Value is null)
        {
            return;
        }

        var request = BuildChannelPlacementRequest(SelectedChannel.Id, SelectedChannel.RowVersion);
        var preflight = await client.ValidateChannelUpsertAsync(EnsureWorkspaceContext(),
            request, default).ConfigureAwait(true);
        if (await RejectRiskyChannelChangesAsync(client, request, preflight).ConfigureAwait(true))
        {
            return;
        }

        var channel = await client.SaveChannelAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
        IsPlacementOpen = false;
        await Refresh();
        SelectedChannel = Channels.FirstOrDefault(entry => string.Equals(entry.Id, channel.Id, StringComparison.Ordinal));
        Status = $"{channel.ChannelName} placement saved.";
    }, null, "Could not save channel placement.");

    /// <summary>
    /// Resets the delete session and the typed confirmation before opening the dialog, so nothing
    /// from an earlier delete carries over; RefreshChannelDeleteSession then reloads the session.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteChannel()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        ChannelDeleteSession = null;
        DeleteChannelTypedConfirmation = string.Empty;
        IsDeleteChannelOpen = true;
        RefreshChannelDeleteSession();
    }

    /// <summary>
    /// Deletes the selected channel, then releases demo content when IsDemoChannel accepts it. The
    /// dialog closes and Refresh runs only after both server calls succeed, so a failure leaves the
    /// dialog open.
    /// </summary>
    [RelayCommand]
    private Task ConfirmDeleteChannel() => RequestWithClientAsync(async client =>
    {
        if (SelectedChannel is null)
        {
            return;
        }

        var request = BuildDeleteChannelRequest(SelectedChannel);
        await client.DeleteChannelAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
        if (IsDemoChannel(SelectedChannel))
        {
            await ReleaseDemoContentForLiveUseAsync(client).ConfigureAwait(true);
        }

        IsDeleteChannelOpen = false;
        await Refresh();
        // The status takes the name from the request because, after Refresh, SelectedChannel may
        // be a different channel.
        Status = $"{request.ChannelName} was deleted.";
    }, null, "Could not delete channel.");

    /// <summary>
    /// Tries a plain delete first. Only an HttpRequestException that plainDaysRetryDetector accepts
    /// leads to a retry with an empty preservedDayIds list; any other exception propagates out of
    /// the lambda to RequestWithClientAsync.
    /// </summary>
    [RelayCommand]
    private Task ConfirmDeleteChannelWithDays() => RequestWithClientAsync(async client =>
    {
        if (SelectedChannel is null)
        {
            Status = "Select a channel before deleting with days.";
            return;
        }

        var request = BuildDeleteChannelRequest(SelectedChannel);
        try
        {
            await client.DeleteChannelAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
            if (IsDemoChannel(SelectedChannel))
            {
                await ReleaseDemoContentForLiveUseAsync(client).ConfigureAwait(true);
            }

            IsDeleteChannelOpen = false;
            await Refresh();
            Status = $"{request.ChannelName} was deleted.";
            return;
        }
        catch (HttpRequestException error) when (plainDaysRetryDetector.ShouldRetryWithDays(error))
        {
            var resolvedGroupId = ResolveGroupIdForSelectedChannel();
            // SelectedGroup wins over the group found through ResolveGroupIdForSelectedChannel.
            // The retry goes ahead only when DeleteContainsSelectedChannel accepts that group;
            // otherwise a status explains why and nothing more is sent.
            var groupForDelete = SelectedGroup
                                 ?? SetupGroups.FirstOrDefault(g =>
                string.Equals(g.Id, resolvedGroupId, StringComparison.Ordinal));
            if (groupForDelete is null || !DeleteContainsSelectedChannel(groupForDelete))
            {
                Status =
                    "Could not switch to day-scoped deletion: the selected channel does not belong to any loaded channel group. Refresh and try again.";
                return;
            }

            SelectedGroup = groupForDelete;
        }

        // Reached only after the retryable failure; the delete is sent again with an empty
        // preservedDayIds list, and the status reports that all days were removed.
        var dayRequest = BuildDeleteChannelRequest(SelectedChannel, preservedDayIds: []);
        await client.DeleteChannelAsync(EnsureWorkspaceContext(), dayRequest, default).ConfigureAwait(true);
        if (IsDemoChannel(SelectedChannel))
        {
            await ReleaseDemoContentForLiveUseAsync(client).ConfigureAwait(true);
        }

        IsDeleteChannelOpen = false;
        await Refresh();
        Status = $"{dayRequest.ChannelName} was deleted (all days removed).";
    }, null, "Could not delete channel.");

    /// <summary>
    /// Selects the group and opens setup. When the group names a default channel that is loaded,
    /// that channel is selected too; setup opens for every non-null item.
    /// </summary>
    [RelayCommand]
    private void OpenGroup(PlayoutChannelGroupItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedGroup = item;
        if (string.IsNullOrWhiteSpace(item.DefaultChannelId))
        {
            IsSetupOpen = true;
            return;
        }

        var channel =
            Channels.FirstOrDefault(entry => string.Equals(entry.Id, item.DefaultChannelId, StringComparison.Ordinal));
        if (channel is not null)
        {
            SelectedChannel = channel;
        }

        IsSetupOpen = true;
    }

    /// <summary>
    /// Runs the same validate, reject, save, refresh and reselect path as SaveGroupAsync, but
    /// builds the request with BuildUpdateGroupRequest and leaves setupGroupCreationSession
    /// untouched.
    /// </summary>
    [RelayCommand]
    private Task SaveGroupChanges() => RequestWithClientAsync(async client =>
    {
        if (SelectedGroup is null)
        {
            return;
        }

        var request = BuildUpdateGroupRequest();
        var preflight =
            await client.ValidateGroupUpsertAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
        if (await RejectRiskyGroupChangesAsync(client, request, preflight).ConfigureAwait(true))
        {
            return;
        }

        var group = await client.SaveChannelGroupAsync(EnsureWorkspaceContext(), request, default).ConfigureAwait(true);
        IsSetupOpen = false;
        await Refresh();
        SelectedGroup = SetupGroups.FirstOrDefault(entry => string.Equals(entry.Id, group.Id, StringComparison.Ordinal));
        RaiseGroupAssignmentFlags();
        Status = "Channel group saved.";
    }, null, "Could not save channel group.");

    /// <summary>
    /// Clears the typed confirmation before opening the group delete dialog.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteGroup()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        DeleteGroupTypedConfirmation = string.Empty;
        IsDeleteGroupOpen = true;
    }

    [RelayCommand]
    private Task ConfirmDeleteGroup() => RequestWithClientAsync(async client =>
    {
        if (SelectedGroup is null)
        {
            return;
        }

        // Sends the group's row version together with UserContext's Callsign and PlayerToken; no
        // cancellation token argument is passed.
        await client.DeleteChannelGroupAsync(EnsureWorkspaceContext(),
            new DeleteChannelGroupRequest
            {
                GroupId = SelectedGroup.Id, ExpectedRowVersion = SelectedGroup.RowVersion,
                Callsign = UserContext.Callsign, PlayerToken = UserContext.PlayerToken,
            }).ConfigureAwait(true);
        // The demo check reads the current Channels, which still hold the pre-delete items because
        // Refresh runs only afterwards.
        if (SelectedGroupContainsDemoChannel())
        {
            await ReleaseDemoContentForLiveUseAsync(client).ConfigureAwait(true);
        }

        IsDeleteGroupOpen = false;
        await Refresh();
        Status = "Channel group deleted.";
    }, null, "Could not delete channel group.");

    /// <summary>
    /// True only when the selected group names a default channel, that channel is loaded in
    /// Channels, and IsDemoChannel accepts it; other members of the group are not checked.
    /// </summary>
    private bool SelectedGroupContainsDemoChannel()
    {
        if (SelectedGroup is null || string.IsNullOrWhiteSpace(SelectedGroup.DefaultChannelId))
        {
            return false;
        }

        var channel = Channels.FirstOrDefault(entry =>
            string.Equals(entry.Id, SelectedGroup.DefaultChannelId, StringComparison.Ordinal));

        return channel is not null && IsDemoChannel(channel);
    }

    /// <summary>
    /// Looks only at the group's DefaultChannelId: any non-blank value returns true.
    /// </summary>
    private static bool DeleteContainsSelectedChannel(PlayoutChannelGroupItemViewModel group)
    {
        return !string.IsNullOrWhiteSpace(group.DefaultChannelId);
    }

    /// <summary>
    /// The four move commands ignore a null item and otherwise pass -1 (earlier) or +1 (later) to
    /// MoveChannelAsync or MoveGroupAsync.
    /// </summary>
    [RelayCommand]
    private Task MoveChannelEarlier(PlayoutChannelItemViewModel? item)
    {
        return item is null ? Task.CompletedTask : MoveChannelAsync(item, -1);
    }

    [RelayCommand]
    private Task MoveChannelLater(PlayoutChannelItemViewModel? item)
    {
        return item is null ? Task.CompletedTask : MoveChannelAsync(item, 1);
    }

    [RelayCommand]
    private Task MoveGroupEarlier(PlayoutChannelGroupItemViewModel? item)
    {
        return item is null ? Task.CompletedTask : MoveGroupAsync(item, -1);
    }

    [RelayCommand]
    private Task MoveGroupLater(PlayoutChannelGroupItemViewModel? item)
    {
        return item is null ? Task.CompletedTask : MoveGroupAsync(item, 1);
    }
}
