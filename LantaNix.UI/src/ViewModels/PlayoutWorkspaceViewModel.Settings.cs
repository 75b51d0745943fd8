/*
 * Lets the operator pick a media file for a settings media kind. Under a blocking progress
 * operation it asks the server for a suggested folder and filters, opens the local file picker
 * there, and sends the chosen path back for staging. Nothing happens if the blocking operation
 * does not start. The operation is completed in finally, and any exception is reported through
 * FailBlockingOperation.
 */
namespace LantaNix.UI.ViewModels;


using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using System.Text.Json;
using LantaNix.UI.Services;

using LibVLCSharp.Shared;

using static LantaNix.UI.ViewModels.PlayoutScheduleMutation;

public sealed partial class PlayoutWorkspaceViewModel
{
    private async Task BrowseSettingsMediaAsync(OperatorSettingsMediaKind kind)
    {
        try
        {
            var started = progressChrome.StartBlockingOperation(
                $"Opening settings folder for {SettingsMediaLabel(kind)}...");
            if (!started)
            {
                return;
            }

            try
            {
                // The client is disposed when the inner block ends, including after a cancelled
                // pick.
                using var client = CreateClient();
                var selection = await client.BrowseSettingsMediaFolderAsync(
                    EnsureWorkspaceContext(), kind, default);
                var dialog = await localFilePicker.PickFileAsync(new FilePickerRequest(
                    $"Select {SettingsMediaLabel(kind)} media file",
                    selection.SuggestedDirectoryPath,
                    selection.Filters,
                    true));
                // A cancelled picker and an unavailable picker both end with a cancelled status,
                // and nothing is staged.
                if (dialog.Status is FilePickerStatus.Cancelled or FilePickerStatus.Unavailable)
                {
                    Status = $"{SettingsMediaLabel(kind)} browse cancelled.";
                    return;
                }

                await client.StageSettingsMediaFileAsync(EnsureWorkspaceContext(),
                    new OperatorSettingsMediaBrowseStageRequest
                    {
                        Kind = kind, SelectedPath = dialog.SelectedPath,
                    }, default);
                SetStatus($"{SettingsMediaLabel(kind)} browsed and fingerprinted.");
            }
            finally
            {
                progressChrome.CompleteBlockingOperation();
            }
        }
        catch (Exception error)
        {
            // An exception from the inner block arrives here after its finally has already
            // completed the blocking operation; an exception from StartBlockingOperation also
            // lands here.
            progressChrome.FailBlockingOperation(BusyFailureMessage(error, "settings"));
        }
    }
}
