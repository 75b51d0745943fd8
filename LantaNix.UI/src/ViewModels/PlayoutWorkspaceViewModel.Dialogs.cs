using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Settles a demo content run: clears progress, records the outcome and resumes polling, so it
    /// must run on both success and failure paths or the workspace stays busy.
    /// </summary>
    private void EndDemoContentGeneration(string text, bool isError)
    {
        IsDemoContentGenerating = false;
        DemoContentProgressText = string.Empty;
        DemoContentResultText = text;
        IsDemoContentResultError = isError;
        HasDemoContentResult = true;
        IsBusy = false;
        MarkPollingResumed(DateTimeOffset.UtcNow);
    }

    [RelayCommand]
    private void BeginFillWithDemoContent()
    {
        if (ActiveChannel is not null && CanConfigure && !IsDemoContentGenerating) IsDemoContentConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelFillWithDemoContent() => IsDemoContentConfirmationOpen = false;

    /// <summary>
    /// Has the host make demo clips and logos with ffmpeg, fill the broadcast day and publish it.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmFillWithDemoContent()
    {
        IsDemoContentConfirmationOpen = false;
        if (_client is not { IsConnected: true } client || ActiveChannel is not { } channel || IsBusy) return;
        IsBusy = true;
        IsDemoContentGenerating = true;
        HasDemoContentResult = false;
        try
        {
            var response = await client.FillChannelWithDemoContentAsync(new FillPlayoutChannelDemoContentRequest(channel.Id));
            await RefreshWorkspaceAfterRuntimeMutationAsync();
            EndDemoContentGeneration(string.Format(CultureInfo.CurrentCulture,
                Localization.Get("playoutDemoContentDone", "{0}: {1} clip(s), {2} event(s), {3} blocking issue(s)."),
                response.BroadcastDate, response.ClipCount, response.EventCount, response.BlockingIssueCount),
                response.BlockingIssueCount > 0);
        }
        catch (Exception exception)
        {
            _logger?.Error("Playout", "Filling the channel with demo content failed", exception);
            EndDemoContentGeneration(exception is PlayoutHostCommandException command
                ? LocalizeCommandError(command) : exception.Message, true);
        }
    }

    // Closes the result and opens the schedule checks of the channel.
    [RelayCommand]
    private void ShowDemoContentChecks()
    {
        HasDemoContentResult = false;
        ActiveChannelSection = PlayoutChannelSection.Schedule;
        IsScheduleChecksOpen = true;
    }

    /// <summary>
    /// Only hides the result; the outcome text stays set until the next run replaces it.
    /// </summary>
    [RelayCommand]
    private void DismissDemoContentResult() => HasDemoContentResult = false;

    // Dialog presence exposed for window-level shortcut gating. Modal dialogs own keyboard
    // interaction, so save/workspace-navigation shortcuts must disable while one is open.
    public bool IsAnyDialogOpen => DialogFlags.Any(flag => flag.IsOpen(this));

    // Inline dialogs are left out; only the modal ones count here.
    public bool IsModalDialogOpen =>
        DialogFlags.Any(flag => !InlineDialogFlags.Contains(flag.Name) && flag.IsOpen(this));

    // The dialog keyboard scope anchors on the most recently opened dialog while it is open,
    // else on the first open dialog in declaration order. A nested confirmation yields to its
    // recorded parent while that parent is open.
    internal string? ActiveDialogScope
    {
        get
        {
            // Read once so both the open check and the returned name use the same value.
            var last = _lastOpenedDialogFlag;
            // First throws if the remembered name is not a declared dialog flag, so only names
            // from DialogFlags may be stored in the last-opened field.
            var winner = last is not null && DialogFlags.First(flag => flag.Name == last).IsOpen(this)
                ? last
                : DialogFlags.FirstOrDefault(flag => flag.IsOpen(this)).Name;
            if (winner is not null
                && NestedConfirmationParents.TryGetValue(winner, out var parent)
                && DialogFlags.First(flag => flag.Name == parent).IsOpen(this))
            {
                // The parent keeps the scope, so keys stay with the dialog that raised the
                // confirmation.
                return parent;
            }

            // Null when no dialog is open, because FirstOrDefault yields a default entry whose
            // Name is null.
            return winner;
        }
    }

    // Forwards a dialog visibility change to the window-level shortcut gate and remembers
    // the most recently opened dialog.
    private void NotifyDialogStateChanged(string propertyName)
    {
        // Every property change passes through here; anything that is not a dialog flag is
        // ignored.
        if (!DialogFlagNames.Contains(propertyName))
        {
            return;
        }

        var opening = DialogFlags.First(flag => flag.Name == propertyName).IsOpen(this);
        if (opening)
        {
            _lastOpenedDialogFlag = propertyName;
        }
        else if (_lastOpenedDialogFlag == propertyName)
        {
            // Only cleared when the remembered dialog itself closes; closing another dialog keeps
            // the anchor.
            _lastOpenedDialogFlag = null;
        }

        OnPropertyChanged(nameof(IsAnyDialogOpen));
        OnPropertyChanged(nameof(IsModalDialogOpen));
        // Checked after notifying, so polling resumes only when this close left no dialog open.
        if (!opening && !IsAnyDialogOpen)
        {
            // Resume polling once the last dialog closes.
            MarkPollingResumed(DateTimeOffset.UtcNow);
        }
    }
}
