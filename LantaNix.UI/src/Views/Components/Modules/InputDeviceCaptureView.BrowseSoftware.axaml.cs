/*
 * Lets the user pick the processing program with the platform file picker, then shows its local
 * path in the text box and stores it in the model's config under ProcessingAppPath.
 */
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using LantaNix.Modules.Sdk;
using LantaNix.UI;

using AvaloniaTextBox = Avalonia.Controls.TextBox;
using ComboBoxItem = Avalonia.Controls.ComboBoxItem;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;

namespace LantaNix.UI.Views.Components.Modules;

public partial class InputDeviceCaptureView : UserControl
{
    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top-level window there is no storage provider, so the click does nothing.
        if (topLevel is null) return;

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectFfmpegExecutable", "Select FFmpeg executable"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiExecutables", "Executables")) { Patterns = new[] { "*.exe", "*" } },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files")) { Patterns = new[] { "*" } }
            }
        });

        // A cancelled picker returns no files, so the shown path and config stay unchanged.
        if (result.Count > 0)
        {
            SoftwarePathBox.Text = result[0].Path.LocalPath;
            // With no model, the path is only shown and never stored.
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? string.Empty);
        }
    }
}
