/*
 * Exports the statistics page two ways: a PNG snapshot of the stats panel when the view model
 * raises its export request, and a CSV file built by the view model when the button is clicked.
 * Loading the page makes the view model load its data and subscribes to the PNG request. Unloading
 * removes that subscription again. Both exports ask for a target through the top-level storage
 * provider and stop quietly when the picker is cancelled or writing throws.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Pages;

public partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        InitializeComponent();
        // The markup holds the resources; the page itself is assembled in code.
        InitializeLayout();

        // If the markup has no button with this name, the CSV export is simply never wired up.
        var BtnExportCsv = this.FindControl<Button>("BtnExportCsv");
        if (BtnExportCsv != null)
        {
            BtnExportCsv.Click += BtnExportCsv_Click;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Any data context other than a StatisticsViewModel leaves the page without data or PNG
        // export.
        if (DataContext is StatisticsViewModel viewModel)
        {
            viewModel.LoadData();
            viewModel.ExportPngRequested += OnExportPngRequested;
        }
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        if (DataContext is StatisticsViewModel viewModel)
        {
            // This pairs with the subscription made on load, so a reload of the same view model
            // gets one handler rather than two.
            viewModel.ExportPngRequested -= OnExportPngRequested;
        }

        base.OnUnloaded(e);
    }

    private async void OnExportPngRequested(object? sender, EventArgs e)
    {
        var statsContent = this.FindControl<StackPanel>("StatsContent");
        if (statsContent == null) return;

        // Get TopLevel for storage provider
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = Localization.Get("uiExportPngTitle", "Export Statistics as PNG"),
                SuggestedFileName = $"statistics_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                FileTypeChoices =
                [
                    new FilePickerFileType(Localization.Get("uiPngFiles", "PNG images"))
                    {
                        Patterns = ["*.png"]
                    },
                    new FilePickerFileType(Localization.Get("uiAllFiles", "All files"))
                    {
                        Patterns = ["*"]
                    }
                ]
            });

        if (file == null) return;

        try
        {
            // Render to bitmap
            var bounds = statsContent.Bounds;
            // Bounds are in layout units, and at 96 DPI one unit is one pixel. Truncating and
            // clamping to at least 1 avoids a zero-sized bitmap before layout: a width of 0
            // becomes 1, and 412.7 becomes 412.
            var pixelSize = new PixelSize(Math.Max(1, (int)bounds.Width), Math.Max(1, (int)bounds.Height));
            var dpi = new Avalonia.Vector(96, 96);

            using var bitmap = new RenderTargetBitmap(pixelSize, dpi);
            bitmap.Render(statsContent);

            // The stream is disposed after Save has written the encoded image.
            await using var stream = await file.OpenWriteAsync();
            bitmap.Save(stream);
        }
        catch
        {
            // Silently fail
        }
    }

    private async void BtnExportCsv_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StatisticsViewModel vm) return;
        // With no samples, no picker is shown at all.
        if (vm.Samples.Count == 0) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = Localization.Get("uiExportCsvTitle", "Export Statistics to CSV"),
                SuggestedFileName = $"statistics_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                FileTypeChoices =
                [
                    new FilePickerFileType(Localization.Get("uiCsvFiles", "CSV files"))
                    {
                        Patterns = ["*.csv"]
                    },
                    new FilePickerFileType(Localization.Get("uiAllFiles", "All files"))
                    {
                        Patterns = ["*"]
                    }
                ]
            });

        if (file == null) return;

        try
        {
            // Because the text is built first, an exception here skips opening the file for
            // writing.
            var csv = vm.BuildCsvContent();
            await using var stream = await file.OpenWriteAsync();
            // The writer is declared after the stream, so it is disposed first and flushes its
            // buffer before the stream closes.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(csv);
        }
        catch
        {
            // Silently fail
        }
    }
}
