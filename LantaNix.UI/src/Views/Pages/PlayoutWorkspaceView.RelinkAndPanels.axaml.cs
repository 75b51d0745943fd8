/*
 * Handles two jobs for the playout workspace: a file picker that passes a chosen local path to the
 * view model for media relinking, and a layout routine that switches the schedule grid between
 * side-by-side columns and a stacked arrangement. The stacked arrangement is used when the centre
 * column would fall below MinimumScheduleCenterViewport. The routine remembers its last inputs in
 * _schedulePanelLayout, so calls with unchanged width and visibility skip rebuilding the grid.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LantaNix.UI.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private async void BrowseMediaRelink_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without the workspace view model or a storage provider, the click does nothing.
        if (DataContext is not PlayoutWorkspaceViewModel viewModel ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
            return;

        IStorageFile? file = (await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get(
                "playoutMediaRelinkBrowseTitle",
                "Select the same media file in its new location"),
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.All }
        }))
          .FirstOrDefault();
        // TryGetLocalPath yields null for items without a local path, so a cancelled pick, a
        // non-local file or a blank path never reaches the view model.
        string? selectedPath = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(selectedPath))
            viewModel.SetMediaRelinkPath(selectedPath);
    }

    private void AdaptScheduleWorkspacePanels()
    {
        if (!ScheduleWorkspacePanels.IsVisible ||
            !double.IsFinite(ScheduleWorkspacePanels.Bounds.Width) ||
            ScheduleWorkspacePanels.Bounds.Width <= 0)
            return;
        double width = ScheduleWorkspacePanels.Bounds.Width;
        bool libraryVisible = ScheduleLibraryPanel.IsVisible;
        bool previewVisible = SchedulePreviewPanel.IsVisible;
        // Width is NaN while a panel is auto-sized, so these estimates of 240 and 280 stand in for
        // the real widths.
        double libraryWidth = double.IsFinite(ScheduleLibraryPanel.Width)
            ? ScheduleLibraryPanel.Width
            : 240;
        double previewWidth = double.IsFinite(SchedulePreviewPanel.Width)
            ? SchedulePreviewPanel.Width
            : 280;
        // With width 900 and both panels visible, 900 - 246 - 286 = 368 is left for the centre,
        // and the layout stacks if 368 is below the minimum.
        bool stacked = width - (libraryVisible ? libraryWidth + 6 : 0) -
            (previewVisible ? previewWidth + 6 : 0) <
            MinimumScheduleCenterViewport;
        // The flag is pushed before the cache check, so the view model stays in sync even when the
        // grid is left untouched.
        if (DataContext is PlayoutWorkspaceViewModel viewModel)
            viewModel.IsScheduleWorkspaceStacked = stacked;
        // The 0.5 tolerance stops sub-pixel width jitter from forcing a relayout.
        if (_schedulePanelLayout is { } current &&
            current.Stacked == stacked &&
            current.LibraryVisible == libraryVisible &&
            current.PreviewVisible == previewVisible &&
            Math.Abs(current.Width - width) < 0.5)
            return;
        _schedulePanelLayout = (stacked, width, libraryVisible, previewVisible);
        ScheduleWorkspacePanels.ColumnDefinitions = new ColumnDefinitions(
            stacked ? "*,12,*" : "Auto,Auto,*,Auto,Auto");
        ScheduleWorkspacePanels.RowDefinitions = new RowDefinitions(
            stacked ? "480,Auto" : "*");
        ScheduleWorkspacePanels.RowSpacing = stacked ? 12 : 0;
        Grid.SetRow(ScheduleCenterColumn, 0);
        Grid.SetColumn(ScheduleCenterColumn, stacked ? 0 : 2);
        Grid.SetColumnSpan(ScheduleCenterColumn, stacked ? 3 : 1);
        Grid.SetRow(ScheduleLibraryPanel, stacked ? 1 : 0);
        Grid.SetColumn(ScheduleLibraryPanel, 0);
        // When only one panel is visible, it spans all three stacked columns.
        Grid.SetColumnSpan(ScheduleLibraryPanel,
            stacked && !previewVisible ? 3 : 1);
        Grid.SetRow(SchedulePreviewPanel, stacked ? 1 : 0);
        Grid.SetColumn(SchedulePreviewPanel, stacked
            ? (libraryVisible ? 2 : 0)
            : 4);
        Grid.SetColumnSpan(SchedulePreviewPanel,
            stacked && !libraryVisible ? 3 : 1);
        // At width 700 with both panels visible, each gets (700 - 12) / 2 = 344, which lies within
        // the library's 180 to 460 range and the preview's 200 to 520 range.
        double visiblePanelWidth = libraryVisible && previewVisible
            ? (width - 12) / 2
            : width;
        ScheduleLibraryPanel.MaxWidth = stacked
            ? Math.Max(180, Math.Min(460, visiblePanelWidth))
            : 460;
        SchedulePreviewPanel.MaxWidth = stacked
            ? Math.Max(200, Math.Min(520, visiblePanelWidth))
            : 520;
        ScheduleLibraryPanel.MaxHeight = stacked ? 420 : double.PositiveInfinity;
        SchedulePreviewPanel.MaxHeight = stacked ? 420 : double.PositiveInfinity;
        int splitterColumn = 1;
        // Splitters take columns 1 and 3 in child order when side by side. When stacked, they
        // collapse to zero width and are disabled.
        foreach (GridSplitter splitter in ScheduleWorkspacePanels.Children
            .OfType<GridSplitter>())
        {
            Grid.SetRow(splitter, stacked ? 1 : 0);
            Grid.SetColumn(splitter, stacked ? 1 : splitterColumn);
            splitter.Width = stacked ? 0 : 6;
            splitter.IsHitTestVisible = splitter.IsEnabled = !stacked;
            splitterColumn += 2;
        }
    }
}
