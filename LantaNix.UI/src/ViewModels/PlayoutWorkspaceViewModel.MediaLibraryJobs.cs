using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>The watch folders (manager, editor, save and delete), the relink confirmation and a quality-control run of the selected item.</summary>
public partial class PlayoutWorkspaceViewModel
{
    [RelayCommand]
    private void OpenMediaWatchFolderManager() => IsMediaWatchFolderManagerOpen = true;

    [RelayCommand]
    private void BeginAddMediaWatchFolder()
    {
        if (CanConfigure) OpenMediaWatchFolderEditor(null);
    }

    /// <summary>The row's Edit button passes its folder.</summary>
    [RelayCommand]
    private void EditMediaWatchFolder(PlayoutMediaWatchFolderViewModel? folder)
    {
        if (CanConfigure && folder is not null) OpenMediaWatchFolderEditor(folder);
    }

    /// <summary>The editor with the folder's fields, or empty ones for a new folder.</summary>
    private void OpenMediaWatchFolderEditor(PlayoutMediaWatchFolderViewModel? folder)
    {
        SelectedMediaWatchFolder = folder;
        MediaWatchFolderName = folder?.Name ?? string.Empty;
        MediaWatchFolderPath = folder?.CanonicalPath ?? string.Empty;
        MediaWatchFolderIncludeSubfolders = folder?.IncludeSubfolders ?? false;
        MediaWatchFolderStabilitySeconds = folder?.StabilityWindowMilliseconds / 1000m;
        MediaWatchFolderEnabled = folder?.Enabled ?? true;
        IsMediaWatchFolderDeleteConfirmationOpen = false;
        ClearSetupError();
        IsMediaWatchFolderEditorOpen = true;
    }

    [RelayCommand]
    private void BeginDeleteMediaWatchFolder()
    {
        if (SelectedMediaWatchFolder is not null) IsMediaWatchFolderDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteMediaWatchFolder()
    {
        if (_client is not { IsConnected: true } || SelectedMediaWatchFolder is not { } folder) return;
        try
        {
            IsBusy = true;
            await _client.DeleteMediaWatchFolderAsync(new DeletePlayoutMediaWatchFolderRequest(folder.Id, folder.Revision));
            IsMediaWatchFolderEditorOpen = false;
            IsMediaWatchFolderDeleteConfirmationOpen = false;
            SelectedMediaWatchFolder = null;
            await RefreshMediaLibraryAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveMediaWatchFolder()
    {
        if (_client is not { IsConnected: true } || !CanConfigure) return;
        var stability = (long)((MediaWatchFolderStabilitySeconds ?? 10m) * 1000m);
        try
        {
            IsBusy = true;
            ClearSetupError();
            // A folder being edited keeps its id and revision; otherwise the editor adds a new one.
            if (SelectedMediaWatchFolder is { } folder)
                await _client.UpdateMediaWatchFolderAsync(new UpdatePlayoutMediaWatchFolderRequest(folder.Id, MediaWatchFolderName,
                    MediaWatchFolderPath, MediaWatchFolderIncludeSubfolders, stability, MediaWatchFolderEnabled, folder.Revision));
            else
                await _client.CreateMediaWatchFolderAsync(new CreatePlayoutMediaWatchFolderRequest(MediaWatchFolderName,
                    MediaWatchFolderPath, MediaWatchFolderIncludeSubfolders, stability));
            IsMediaWatchFolderEditorOpen = false;
            await RefreshMediaLibraryAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ConfirmMediaRelink()
    {
        if (_client is not { IsConnected: true } || SelectedMediaAsset is not { } asset || string.IsNullOrWhiteSpace(MediaRelinkPath)) return;
        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.RelinkMediaAsync(new RelinkPlayoutMediaRequest(asset.AssetId, MediaRelinkPath, asset.Revision));
            SelectedMediaAsset = PlayoutMediaItemViewModel.FromDto(response.Item);
            IsMediaRelinkConfirmationOpen = false;
            await RefreshMediaLibraryAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>"Sampled" checks the selected item at once; "Full" queues a check of every frame.</summary>
    [RelayCommand]
    private async Task RunMediaQualityControl(string? mode)
    {
        if (_client is not { IsConnected: true } || SelectedMediaAsset is not { } asset) return;
        try
        {
            IsBusy = true;
            ClearSetupError();
            if (string.Equals(mode, "Full", StringComparison.Ordinal))
                await _client.EnqueueMediaQualityControlAsync(new EnqueuePlayoutMediaQualityControlRequest(asset.AssetId, asset.RevisionId ?? string.Empty, "Full"));
            else
                SelectedMediaAsset = PlayoutMediaItemViewModel.FromDto(
                    (await _client.RunMediaQualityControlAsync(new RunPlayoutMediaQualityControlRequest(asset.AssetId, "Sampled"))).Item);
            await RefreshMediaLibraryAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }
}
