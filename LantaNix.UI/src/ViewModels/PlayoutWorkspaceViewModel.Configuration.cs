/*
 * Demo content, first-air and live-session commands for the playout workspace. When the demo
 * preview opens, any server sample is discarded and a new one loaded. Cancelling discards it
 * again, and confirming applies it and then refreshes the channels. First air runs in steps:
 * BeginFirstAir sets the slate workflow text and opens the dialog. RunFirstAir picks a slate,
 * resolves the channel and routing, and sends the activation, handing off to
 * RequestFirstAirNewChannelAsync when a channel or routing rule is missing.
 * PlayoutLive_SessionChanged reloads channels in access registry mode after a session change,
 * dispatching to the UI thread when a dispatcher exists.
 */
namespace LantaNix.UI.ViewModels;


using CommunityToolkit.Mvvm.Input;

using AvaloniaEdit;

using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// The server sample is discarded, and the local sample and result summary cleared, before a
    /// fresh sample is loaded, so the workspace never opens on an old preview. It opens only after
    /// that load succeeds.
    /// </summary>
    [RelayCommand]
    private async void BeginFillWithDemoContent() => await RequestWithClientAsync(async client =>
    {
        await client.DiscardDemoContentSampleAsync(EnsureWorkspaceContext(), default)
            .ConfigureAwait(false);
        demoContentSample = null;
        DemoContentApplyResultSummary = null;
        await RefreshDemoContentSampleAsync(client).ConfigureAwait(false);
        IsDemoContentWorkspaceOpen = true;
    }, null, "Could not load demo content preview.");

    /// <summary>
    /// The discard runs first, so if it fails the local state is not cleared and the workspace
    /// stays open.
    /// </summary>
    [RelayCommand]
    private async void CancelFillWithDemoContent() => await RequestWithClientAsync(async client =>
    {
        await client.DiscardDemoContentSampleAsync(EnsureWorkspaceContext(), default)
            .ConfigureAwait(false);
        demoContentSample = null;
        DemoContentApplyResultSummary = null;
        IsDemoContentWorkspaceOpen = false;
    }, null, "Could not close demo content.");

    /// <summary>
    /// Applies demo content, closes the workspace, then refreshes so the channel lists show the
    /// applied content.
    /// </summary>
    [RelayCommand]
    private Task ConfirmFillWithDemoContent() => RequestWithClientAsync(async client =>
    {
        await ApplyDemoContentForLiveUseAsync(client).ConfigureAwait(false);
        IsDemoContentWorkspaceOpen = false;
        await Refresh().ConfigureAwait(false);
    }, null, "Could not apply demo content.");

    [RelayCommand]
    private void ShowDemoContentChecks() => IsDemoContentChecksPopupVisible = true;

    [RelayCommand]
    private void DismissDemoContentResult() => DemoContentApplyResultSummary = null;

    [RelayCommand]
    private Task PickFirstAirSlate() => RequestWithClientAsync(async client =>
    {
        // The picked item is stored as the normalized path, the preview, the validation field and
        // the readiness value before UpdateFirstAirState runs.
        var item = await client.PickFirstAirSlateAsync(EnsureWorkspaceContext(), default).ConfigureAwait(false);
        SelectedFirstAirSlatePath = item.NormalizedPath;
        FirstAirSlatePreview = item;
        firstAirSlateValidation = item;
        FirstAirReadiness = item;
        UpdateFirstAirState();
    }, null, "No first-air slate was picked.");

    [RelayCommand]
    private async void BeginFirstAir() => await RequestWithClientAsync(async client =>
    {
        // The workflow text depends only on whether some configured slot type equals
        // "first-air-slate" exactly (ordinal, case-sensitive). Opening also clears
        // FirstAirRunError left by an earlier run.
        var slots = await client.GetConfiguredMediaSlotTypesAsync(EnsureWorkspaceContext(), default)
            .ConfigureAwait(false);
        var mappedSlot = slots.FirstOrDefault(entry =>
            string.Equals(entry.SlotType, "first-air-slate", StringComparison.Ordinal));
        FirstAirSlateWorkflow = mappedSlot is null
            ? "Slate will be saved to its linked file."
            : "First air mapped slot -> first-air-slate.";
        IsFirstAirOpen = true;
        FirstAirRunError = null;
        UpdateFirstAirState();
    }, null, "Could not prepare first air.");

    [RelayCommand]
    private void CancelFirstAir() => CloseFirstAir();

    /// <summary>
    /// Picks a slate again instead of reusing the earlier preview, and stores it as
    /// firstAirSlateValidation. The channel comes from ResolveFirstAirChannel, else the first
    /// loaded channel. With no channel, or no navigation routing rule, it hands off to
    /// RequestFirstAirNewChannelAsync and returns. No failure text is passed to
    /// RequestWithClientAsync.
    /// </summary>
    [RelayCommand]
    private Task RunFirstAir() => RequestWithClientAsync(async client =>
    {
        var pick = await client.PickFirstAirSlateAsync(EnsureWorkspaceContext(), default).ConfigureAwait(false);
        firstAirSlateValidation = pick;

        // Reusable selection/status subtrees remain live behind the collapsed details panel;
        // read the source-of-truth property the user picked, not the mirror slot.
        var channel = ResolveFirstAirChannel() ?? Channels.FirstOrDefault();
        if (channel is null)
        {
            await RequestFirstAirNewChannelAsync(client).ConfigureAwait(false);
            return;
        }

        SelectedChannel = channel;

        if (SelectedNavigationRuleOption is null)
        {
            await RequestFirstAirNewChannelAsync(client).ConfigureAwait(false);
            return;
        }

        // The placement rule follows the navigation routing rule's value, else the first placement
        // option. The program option follows the navigation source value, else the first option
        // whose value is not "None".
        SelectedPlacementRuleOption = FindOptionByValue(PlacementRuleOptions,
                                          SelectedNavigationRuleOption.Value)
                                      ?? PlacementRuleOptions.FirstOrDefault();
        SelectedProgramOption = FindOptionByValue(ProgramOptions, SelectedNavigationSource?.Value)
                                ?? ProgramOptions.FirstOrDefault(entry => entry.Value is not "None");
        Status = "The first-air preflight is green and the remembered routing is still valid. AirGraph will be activated next.";
        var fileUrl = pick.FileUrl;
        var requestPath = pick.NormalizedPath;
        try
        {
            // A program value of "None" is sent as null, and the Status text set just above goes
            // out in the request's Status field.
            await client.ActivateFirstAirAsync(EnsureWorkspaceContext(),
                new FirstAirActivationRequest
                {
                    ChannelId = channel.Id, RoutingRuleId = SelectedNavigationRuleOption.Value,
                    ProgramSourceId = SelectedProgramOption is null || SelectedProgramOption.Value is "None"
                        ? null
                        : SelectedProgramOption.Value, Status = Status, ScheduledCoverageStartsIn = "not configured",
                    FileUrl = fileUrl, NormalizedPath = requestPath, FileName = pick.FileName, PlaylistId = null,
                    SelectedSlotType = ResolveFirstAirSlotType(),
                }, default).ConfigureAwait(false);
            CompleteFirstAirLaunch();
            Status = "First-air request sent. AirGraph remains the authority on activation.";
            return;
        }
        catch (Exception exc) when (exc is HttpRequestException or DomainCoreException)
        {
            // HttpRequestException and DomainCoreException show their own message. Timeout,
            // cancellation and any other exception get fixed texts, the last naming only the
            // exception type. Every failure path skips CompleteFirstAirLaunch and is caught here
            // rather than passed on to RequestWithClientAsync.
            FirstAirRunError = exc.Message;
            Status =
                $"First air could not run: {exc.Message}. Adjust routing or picked slate and rerun first air, or create a new channel.";
        }
        catch (TimeoutException)
        {
            FirstAirRunError = "activation timed out";
            Status =
                "First air could not run: activation timed out. Adjust routing or picked slate and rerun first air, or create a new channel.";
        }
        catch (OperationCanceledException)
        {
            FirstAirRunError = "activation was cancelled";
            Status =
                "First air could not run: Rerun first air. Adjust routing or picked slate and rerun first air, or create a new channel.";
        }
        catch (Exception unexpected)
        {
            FirstAirRunError = "first air activation failed";
            var typeName = unexpected.GetType().Name;
            Status =
                $"First air could not run: {typeName}. Rerun first air. Adjust routing or picked slate and rerun first air, or create a new channel.";
        }
    });

    [RelayCommand]
    private void RequestFirstAirNewChannel()
    {
        // Acts only when FirstAirWorkflow is AirGraphBlocked, Stale or Failed; in any other step
        // the command does nothing.
        if (FirstAirWorkflow is FirstAirWorkflowStep.AirGraphBlocked or FirstAirWorkflowStep.Stale
            or FirstAirWorkflowStep.Failed)
        {
            IsFirstAirConfirmOpen = true;
            FirstAirSlateWorkflow = "A new channel must be created before first air can continue.";
            Status = "Open the blocking channel setup, then rerun first air.";
        }
    }

    [RelayCommand]
    private void CancelFirstAirNewChannel() => IsFirstAirConfirmOpen = false;

    [RelayCommand]
    private void ConfirmFirstAirNewChannel()
    {
        // Closes the confirm prompt and opens channel setup; BeginChannelSetup does nothing when
        // no channel is selected.
        IsFirstAirConfirmOpen = false;
        BeginChannelSetup();
    }

    /// <summary>
    ///     Reloads the Access Registry channel rail against the current SelectedAdministratorId
    ///     after a login.Selected/logout.returned PlayoutLive event, dropping any open modal or
    ///     Settings drill so no authenticated view is left painted over a guest rail.
    /// </summary>
    private void PlayoutLive_SessionChanged(object? sender, PlayoutLiveUserContextChangedEventArgs e)
    {
        // Session changes are ignored outside access registry mode.
        if (!AccessRegistryMode)
        {
            return;
        }

        if (uiDispatcher is null)
        {
            // No UI thread to marshal onto (constructed off the UI thread).
            _ = PersistWorkspaceLayoutAsync();
            // PersistWorkspaceLayoutAsync runs only on this branch. Both tasks are discarded, and
            // only a faulted Reload writes a status.
            _ = Reload().ContinueWith(
                t => Status = $"Could not reload channels: {t.Exception?.GetBaseException().Message}",
                TaskContinuationOptions.OnlyOnFaulted);
            return;
        }

        // Reload closes the settings drill, clears its text and closes the dialogs before
        // refreshing, so nothing from the previous session stays open during the reload.
        async Task Reload()
        {
            IsAccessSettingsDrillOpen = false;
            AccessSettingsPanelText = string.Empty;
            CloseDialog();
            await Refresh().ConfigureAwait(false);
        }

        // The live event fan-out invokes this handler with no marshalling. Propagating a
        // foreign-thread exception here would unwind into that shared fan-out loop, so
        // dispatch to the UI thread and report failures as status.
        _ = uiDispatcher.InvokeAsync(async () =>
        {
            try
            {
                await Reload().ConfigureAwait(false);
            }
            catch (Exception reloadError)
            {
                Status = $"Could not reload channels: {reloadError.Message}";
            }
        });
    }
}
