/*
 * Handles pointer-started drags, drops, list selection sync and file and folder pickers for the
 * playout workspace. Each drag source (schedule rows, week-day banners, media items, graphics
 * layers) records a start point and an id on a left press. It starts a drag carrying that id as
 * one string once the pointer has moved 6 units with the button still held. OnScheduleDragOver and
 * OnScheduleDrop pick the payload kind in a fixed order and find the target by walking up the
 * visual tree to a DataContext of the wanted type. The picker handlers pass local paths, or an
 * opened stream, on to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LantaNix.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private void ScheduleQuickAddSearch_OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox box)
        {
            // Posted on the Loaded dispatcher priority so the panel's bind of
            // `Visible` has finished and the TextBox is genuinely focusable.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => box.Focus(),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void ScheduleRowList_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Both fields are reset on every press, so a press off a row or with another button leaves
        // no drag from an earlier press waiting.
        _scheduleDragOrigin = null;
        _scheduleDragEventId = null;
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            return;
        }

        if (RowUnder(e.Source) is not PlayoutScheduleEventRowViewModel row)
        {
            return;
        }

        // The position is taken relative to this view, as in the moved handler, so the distance
        // check compares points in one coordinate space.
        _scheduleDragOrigin = e.GetPosition(this);
        _scheduleDragEventId = row.Id;
    }

    private async void ScheduleRowList_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_scheduleDragOrigin is not { } origin || _scheduleDragEventId is not { } eventId)
        {
            return;
        }

        // If the button came up before the threshold was reached, only the origin is cleared.
        // Later moves then fail the first check, and the id left behind is reset by the next
        // press.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            _scheduleDragOrigin = null;
            return;
        }

        // The drag threshold is 6 units of straight-line distance. For example, moving from
        // (10,10) to (14,14) gives about 5.66 and stays a click, while moving to (16,10) gives
        // exactly 6 and starts the drag.
        if (Distance(origin, e.GetPosition(this)) < 6)
        {
            return;
        }

        // State is cleared before awaiting the drag, so moves that arrive for the same press
        // cannot start a second drag.
        _scheduleDragOrigin = null;
        _scheduleDragEventId = null;
        await DragDrop.DoDragDropAsync(e, Payload(ScheduleEventFormat, eventId), DragDropEffects.Move);
    }

    private void ScheduleWeekDay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _weekDayDragOrigin = null;
        _weekDayDragDate = null;
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            return;
        }

        if (DataContextUnder<PlayoutScheduleWeekDayViewModel>(e.Source) is not { } day)
        {
            return;
        }

        _weekDayDragOrigin = e.GetPosition(this);
        _weekDayDragDate = day.BroadcastDate;

        // Capture the open intent on the press: opening the day loads its
        // events and re-renders the day list, which recycles the source
        // TextBox, so the deferred release can no longer find the day under
        // the pointer. This still keeps drag-to-copy on a plain press.
        if (e.ClickCount == 1 && DataContext is PlayoutWorkspaceViewModel workspace)
        {
            // The day is stored only when the open command accepts it, otherwise null, so a later
            // release opens nothing.
            _pendingWeekDayOpen = workspace.OpenScheduleWeekDayCommand.CanExecute(day) ? day : null;
        }
    }

    private async void ScheduleWeekDay_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_weekDayDragOrigin is not { } origin || _weekDayDragDate is not { } date)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            // A release that never became a drag opens the banner's day.
            _weekDayDragOrigin = null;
            // The release is noticed on the next move after the button is up, not on a release
            // event. The origin and the pending day are cleared first, so further moves return
            // early and the day opens once.
            if (_pendingWeekDayOpen is { } day && DataContext is PlayoutWorkspaceViewModel viewModel)
            {
                _pendingWeekDayOpen = null;
                try
                {
                    // A failure must be surfaced, not swallowed by the
                    // async-void handler.
                    await viewModel.OpenScheduleWeekDayCommand.ExecuteAsync(day);
                }
                catch (Exception ex)
                {
                    viewModel.ReportUnexpectedError("ScheduleWeek", ex);
                }
            }

            return;
        }

        if (Distance(origin, e.GetPosition(this)) < 6)
        {
            return;
        }

        _weekDayDragOrigin = null;
        _weekDayDragDate = null;
        // Starting a drag drops the pending open, so dragging a banner does not also open the day
        // it came from.
        _pendingWeekDayOpen = null;
        // The Copy effect matches what OnScheduleDragOver reports for a day banner over another
        // banner.
        await DragDrop.DoDragDropAsync(e, Payload(ScheduleWeekDayFormat, date), DragDropEffects.Copy);
    }

    private void MediaItemList_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _mediaDragOrigin = null;
        _mediaDragRevisionId = null;

        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        // Items whose RevisionId is null never arm a drag, because the pattern requires a non-null
        // revision.
        if (properties.IsLeftButtonPressed != true
            || DataContextUnder<PlayoutMediaItemViewModel>(e.Source) is not { RevisionId: { } revisionId })
        {
            return;
        }

        _mediaDragOrigin = e.GetPosition(this);
        _mediaDragRevisionId = revisionId;
    }

    private async void MediaItemList_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_mediaDragOrigin is not { } origin || _mediaDragRevisionId is not { } revisionId)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            _mediaDragOrigin = null;
            return;
        }

        if (Distance(origin, e.GetPosition(this)) < 6)
        {
            return;
        }

        _mediaDragOrigin = null;
        _mediaDragRevisionId = null;
        // The Copy effect matches the effect OnScheduleDragOver gives a media revision over a
        // schedule row.
        await DragDrop.DoDragDropAsync(e, Payload(MediaRevisionFormat, revisionId), DragDropEffects.Copy);
    }

    private void GraphicsLayerList_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _graphicsDragOrigin = null;
        _graphicsDragLayerId = null;
        // Only a left press on an element under a graphics layer item arms the drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true
            || DataContextUnder<PlayoutGraphicsLayerItemViewModel>(e.Source) is not { } layer)
        {
            return;
        }

        _graphicsDragOrigin = e.GetPosition(this);
        _graphicsDragLayerId = layer.Id;
    }

    private async void GraphicsLayerList_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_graphicsDragOrigin is not { } origin || _graphicsDragLayerId is not { } layerId)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed != true)
        {
            _graphicsDragOrigin = null;
            return;
        }

        if (Distance(origin, e.GetPosition(this)) < 6)
        {
            return;
        }

        _graphicsDragOrigin = null;
        _graphicsDragLayerId = null;
        // The Move effect matches what OnScheduleDragOver reports over a layer item, where the
        // drop reorders layers.
        await DragDrop.DoDragDropAsync(e, Payload(GraphicsLayerFormat, layerId), DragDropEffects.Move);
    }

    private void MediaItemList_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox
            && DataContext is PlayoutWorkspaceViewModel viewModel)
        {
            // The whole current selection is passed rather than the change in e. A null
            // SelectedItems is passed on as null.
            viewModel.UpdateMediaSelection(listBox.SelectedItems?.OfType<PlayoutMediaItemViewModel>());
        }
    }

    /// <summary>
    /// Local paths of the dropped transfer's files; empty when there are none.
    /// A null transfer, no files and a list without local paths are the same
    /// thing to drop-handling code.
    /// </summary>
    private static IReadOnlyList<string> LocalFiles(IDataTransfer? transfer) =>
        transfer?.TryGetFiles()?
            .Select(file => file.TryGetLocalPath())
            .OfType<string>()
            .ToArray()
        ?? Array.Empty<string>();

    /// <summary>
    /// The checks run in order and each returns, so local files win over any other format carried
    /// in the same transfer.
    /// </summary>
    private void OnScheduleDragOver(object? sender, DragEventArgs e)
    {
        // External media files may be dropped anywhere.
        if (LocalFiles(e.DataTransfer).Count > 0)
        {
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        // Graphic layers are reordered on the layer list.
        if (e.DataTransfer?.Contains(GraphicsLayerFormat) == true)
        {
            // Outside a layer item the effect is None, so the cursor shows no drop target.
            e.DragEffects = DataContextUnder<PlayoutGraphicsLayerItemViewModel>(e.Source) is null
                ? DragDropEffects.None
                : DragDropEffects.Move;
            e.Handled = true;
            return;
        }

        // A schedule day banner is copied onto another day banner.
        if (e.DataTransfer?.Contains(ScheduleWeekDayFormat) == true)
        {
            e.DragEffects = DataContextUnder<PlayoutScheduleWeekDayViewModel>(e.Source) is null
                ? DragDropEffects.None
                : DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        // A schedule event over a row gives Move, and a media revision over a row gives Copy. If
        // both formats are present, Move wins. Any other payload, or no row under the pointer,
        // gives None.
        bool movesEvent = e.DataTransfer?.Contains(ScheduleEventFormat) == true;
        bool appendsClip = e.DataTransfer?.Contains(MediaRevisionFormat) == true;
        e.DragEffects = (movesEvent || appendsClip)
            && RowUnder(e.Source) is not null
            ? movesEvent ? DragDropEffects.Move : DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Drops are checked in this order: layer first, then files, day banner, and finally event or
    /// media. Drag-over checks files before layers.
    /// </summary>
    private async void OnScheduleDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel)
        {
            return;
        }

        // The drop is marked handled even when it lands off a layer item, where it does nothing.
        // The dragged id and the id of the layer under the pointer are passed for the reorder.
        if (e.DataTransfer?.TryGetValue(GraphicsLayerFormat) is { } layerId)
        {
            e.Handled = true;
            if (DataContextUnder<PlayoutGraphicsLayerItemViewModel>(e.Source) is { } target)
            {
                await viewModel.ReorderGraphicsLayersAsync(layerId, target.Id);
            }

            return;
        }

        // External files import into the media library; on the schedule
        // section they go to the row under the pointer when there is one.
        IReadOnlyList<string> files = LocalFiles(e.DataTransfer);
        // LocalFiles never returns null, so only the count matters here.
        if (files is { Count: > 0 })
        {
            e.Handled = true;
            try
            {
                // Files go to a schedule row only in the schedule section with a row under the
                // pointer. In every other case they only enter the media library.
                if (viewModel.IsScheduleSection
                    && RowUnder(e.Source) is { } appendTarget)
                {
                    await viewModel.DropMediaFilesOnScheduleAsync(files, appendTarget.Id);
                }
                else
                {
                    await viewModel.DropMediaFilesAsync(files);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either import path are reported under "MediaDrop" rather than
                // escaping the async void handler.
                viewModel.ReportUnexpectedError("MediaDrop", ex);
            }

            return;
        }

        // A dropped day banner copies that day onto the day under the pointer.
        if (e.DataTransfer?.TryGetValue(ScheduleWeekDayFormat) is { } dayDate)
        {
            e.Handled = true;
            if (DataContextUnder<PlayoutScheduleWeekDayViewModel>(e.Source) is { } day)
            {
                // The first argument is the dragged banner's date, and the second is the date of
                // the banner it was dropped on.
                viewModel.BeginCopyFromWeekDay(dayDate, day.BroadcastDate);
            }

            return;
        }

        // Drops that are not over a schedule row are left unhandled.
        if (RowUnder(e.Source)?.Id is not { } dropTargetId)
        {
            return;
        }

        e.Handled = true;
        // If both formats are present the event wins, which matches the Move effect drag-over
        // shows.
        if (e.DataTransfer?.TryGetValue(ScheduleEventFormat) is { } eventId)
        {
            await viewModel.DropScheduleEventAsync(eventId, dropTargetId);
        }
        else if (e.DataTransfer?.TryGetValue(MediaRevisionFormat) is { } revisionId)
        {
            await viewModel.DropMediaOnScheduleAsync(revisionId, dropTargetId);
        }
    }

    private static PlayoutScheduleRowViewModel? RowUnder(object? source) =>
        DataContextUnder<PlayoutScheduleRowViewModel>(source);

    /// <summary>
    /// The DataContext of the nearest visual at or above a routed-event source
    /// whose DataContext has the requested type, or null when there is none.
    /// </summary>
    private static T? DataContextUnder<T>(object? source) where T : class
    {
        // A source that is not a Visual ends the loop at once and returns null. Otherwise the
        // first match found going upward is returned, which is the nearest one.
        for (Visual? current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (current.DataContext is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a transfer of one item that holds one string under the given format, the shape the
    /// drop handler reads back with TryGetValue.
    /// </summary>
    private static Avalonia.Input.DataTransfer Payload(DataFormat<string> format, string value)
    {
        var item = new DataTransferItem();
        item.Set(format, value);
        var transfer = new Avalonia.Input.DataTransfer();
        transfer.Add(item);
        return transfer;
    }

    /// <summary>
    /// The Euclidean distance between the two points, compared against the 6-unit drag threshold.
    /// </summary>
    private static double Distance(Point from, Point to) => Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2));

    private void ScheduleRowList_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, selection changes are ignored and not pushed back to the view
        // model.
        if (_restoringScheduleSelection)
        {
            return;
        }

        if (sender is ListBox listBox
            && DataContext is PlayoutWorkspaceViewModel viewModel)
        {
            viewModel.UpdateScheduleSelection(listBox.SelectedItems?.OfType<PlayoutScheduleRowViewModel>());
        }
    }

    private async void ScheduleDatePicker_OnSelectedDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not CalendarDatePicker picker
            || DataContext is not PlayoutWorkspaceViewModel viewModel)
        {
            return;
        }

        // A cleared picker is put back to the view model's current date, so the picker never stays
        // empty.
        if (picker.SelectedDate is not { } selectedDate)
        {
            picker.SelectedDate = viewModel.ScheduleDatePickerValue;
            return;
        }

        // Only the date part is compared, so picking the day already shown does not reload the
        // schedule.
        if (selectedDate.Date == viewModel.ScheduleDatePickerValue?.Date)
        {
            return;
        }

        await viewModel.SelectScheduleDateAsync(selectedDate);
    }

    private async void BrowseMediaFiles_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        // Cancelling the picker gives an empty list, and then nothing is added.
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("playoutMediaBrowseFiles", "Select media files"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(Localization.Get("playoutMediaFileType", "Video, audio and images"))
                {
                    Patterns =
                    [
                        "*.mp4", "*.mov", "*.mxf", "*.mkv", "*.avi", "*.ts", "*.m2ts", "*.webm",
                        "*.mp3", "*.wav", "*.flac", "*.aac", "*.m4a",
                        "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.webp"
                    ]
                },
                FilePickerFileTypes.All
            ]
        });
        // Files without a local path are filtered out before the paths reach the view model.
        viewModel.AddPendingMediaFiles(files
            .Select(file => file.TryGetLocalPath())
            .OfType<string>());
    }

    /// <summary>
    /// Picks a PEM file of additional CA certificates for a live input's TLS
    /// trust. The chosen file is read through the storage provider and handed
    /// to the view model; a failure finishes the selection as a service failure.
    /// </summary>
    private async void BrowseLiveInputCertificates_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider
            || viewModel.BeginLiveInputCertificateSelection() is not { } selection)
        {
            return;
        }

        // The list starts empty so the finally block can loop over it even when the picker throws.
        IReadOnlyList<IStorageFile> files = [];
        try
        {
            files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.Get("playoutLiveCaChoose", "Select file"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(
                        Localization.Get("playoutLiveCaFileType", "Public CA certificates (PEM)"))
                    {
                        Patterns = ["*.pem", "*.crt", "*.cer"]
                    },
                    FilePickerFileTypes.All
                ]
            });
            // The token is checked again after the picker closes. If another selection has begun
            // meanwhile, this result is dropped.
            if (files.Count == 0 || !viewModel.IsCurrentLiveInputCertificateSelection(selection))
            {
                return;
            }

            // The stream stays open only while the view model reads it, and it is disposed when
            // the try block ends.
            await using Stream stream = await files[0].OpenReadAsync();
            await viewModel.ReadLiveInputCertificateAuthoritiesAsync(selection, stream);
        }
        catch (Exception)
        {
            // After this call the finally block still runs, so on failure the selection is
            // finished twice: first with failed set to true, then with failed set to false.
            viewModel.FinishLiveInputCertificateSelection(selection, failed: true);
        }
        finally
        {
            // This also runs after the early return above and after a successful read.
            viewModel.FinishLiveInputCertificateSelection(selection, failed: false);
            foreach (IStorageFile file in files)
            {
                try
                {
                    // Each picked file is disposed on its own, and a failing dispose does not stop
                    // the rest.
                    file.Dispose();
                }
                catch (Exception)
                {
                    // Resource release only.
                }
            }
        }
    }

    private async void BrowseMediaWatchFolder_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        // A cancelled picker gives an empty result, which FirstOrDefault turns into null.
        IStorageFolder? folder = (await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localization.Get("playoutMediaWatchSelectFolder", "Select incoming media folder"),
            AllowMultiple = false
        })).FirstOrDefault();
        string? path = folder?.TryGetLocalPath();
        // A folder with no local path, or a blank one, leaves the watch folder setting unchanged.
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.SetMediaWatchFolderPath(path);
        }
    }

    /// <summary>
    /// Picks the folder an output records into.
    /// </summary>
    private async void BrowseRecordingFolder_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        IStorageFolder? folder = (await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localization.Get("playoutOutputRecordingSelectFolder", "Select the folder for the recording"),
            AllowMultiple = false
        })).FirstOrDefault();
        // A cancelled picker gives a null folder and so a null path.
        string? path = folder?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            // The path is passed on only when it is non-blank, as in the watch folder handler.
            viewModel.SetRecordingFolder(path);
        }
    }
}
