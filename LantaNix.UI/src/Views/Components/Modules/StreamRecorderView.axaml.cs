/*
 * Edits a stream recording module's settings, kept as string config entries on the ModuleModel
 * found in the DataContext. On load it chooses the inline or detail layout from the "inline" style
 * class, fills that layout's boxes and combos from config and then sets _loaded. After that,
 * focus-loss and selection handlers write single values back, and unloading writes every text
 * field of the visible layout again. Browse buttons open the platform file or folder picker and
 * store the chosen local path at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules;

public partial class StreamRecorderView : UserControl
{
    /// <summary>
    /// Stays false until OnViewLoaded has filled every control, so the change handlers do nothing
    /// while values are being put in. If Model is null at load it never turns true.
    /// </summary>
    private bool _loaded;

    public StreamRecorderView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
        BrowseFolderBtn.Click += BrowseFolderBtn_Click;
        // Both folder buttons share one handler, which picks the target box by layout.
        InlineBrowseFolderBtn.Click += BrowseFolderBtn_Click;
    }

    /// <summary>
    /// Null whenever DataContext is not a ModuleModel. The load, unload and change handlers then
    /// return early, and the browse handlers still set the box text but save nothing.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        // The same "inline" check is repeated in unload and folder browse. The class must
        // therefore be the same at load and unload, or the hidden layout's boxes would be the ones
        // saved.
        var inline = Classes.Contains("inline");
        InlinePanel.IsVisible = inline;
        DetailPanel.IsVisible = !inline;
        // SoftwarePathBox belongs to neither panel and is filled in both layouts.
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath");
        if (inline)
        {
            InlineInputStreamBox.Text = Model.GetConfig("InputStreamLink");
            InlineInputInterfaceBox.Text = Model.GetConfig("InputInterfaceAddress");
            InlineStreamLatencyBox.Text = Model.GetConfig("StreamLatency", "1000");
            InlineRecordFolderBox.Text = Model.GetConfig("RecordFolder");
            InlineArchiveDaysBox.Text = Model.GetConfig("ArchiveDays", "7");
            InlineSegmentTimeBox.Text = Model.GetConfig("SegmentTime", "3600");
            SelectComboItem(InlineInputStreamTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
            SelectComboItem(InlineOutputFormatCombo, Model.GetConfig("OutputFormat", "ts"));
        }
        else
        {
            InputStreamBox.Text = Model.GetConfig("InputStreamLink");
            RecordFolderBox.Text = Model.GetConfig("RecordFolder");
            ArchiveDaysBox.Text = Model.GetConfig("ArchiveDays", "7");
            SegmentTimeBox.Text = Model.GetConfig("SegmentTime", "3600");
            InputInterfaceBox.Text = Model.GetConfig("InputInterfaceAddress");
            StreamLatencyBox.Text = Model.GetConfig("StreamLatency", "1000");
            SelectComboItem(InputStreamTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
            SelectComboItem(OutputFormatCombo, Model.GetConfig("OutputFormat", "ts"));
        }
        // Set last, so no handler can save a half-filled form.
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        var inline = Classes.Contains("inline");
        // Only text fields are written here. Combo selections are saved only by their
        // SelectionChanged handlers.
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        if (inline)
        {
            Model.SetConfig("InputStreamLink", InlineInputStreamBox.Text ?? "");
            Model.SetConfig("RecordFolder", InlineRecordFolderBox.Text ?? "");
            // The ?? default applies only when Text is null. An empty string is stored as it is.
            Model.SetConfig("ArchiveDays", InlineArchiveDaysBox.Text ?? "7");
            Model.SetConfig("SegmentTime", InlineSegmentTimeBox.Text ?? "3600");
            Model.SetConfig("InputInterfaceAddress", InlineInputInterfaceBox.Text ?? "");
            Model.SetConfig("StreamLatency", InlineStreamLatencyBox.Text ?? "1000");
        }
        else
        {
            Model.SetConfig("InputStreamLink", InputStreamBox.Text ?? "");
            Model.SetConfig("RecordFolder", RecordFolderBox.Text ?? "");
            Model.SetConfig("ArchiveDays", ArchiveDaysBox.Text ?? "7");
            Model.SetConfig("SegmentTime", SegmentTimeBox.Text ?? "3600");
            Model.SetConfig("InputInterfaceAddress", InputInterfaceBox.Text ?? "");
            Model.SetConfig("StreamLatency", StreamLatencyBox.Text ?? "1000");
        }
    }

    /// <summary>
    /// Compares each ComboBoxItem's OptionLabels.Value with value using case-sensitive string
    /// equality and selects the first match. Entries that are not ComboBoxItem are skipped. If
    /// nothing matches, for example a stored "mp4" with only "ts" items, it falls back to index 0.
    /// An empty combo is left unchanged.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        for (var i = 0; i < combo.ItemCount; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && OptionLabels.Value(item) == value)
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        if (combo.ItemCount > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// A null result from OptionLabels.Value becomes "", so the config never gets null.
    /// </summary>
    private static string ComboValue(ComboBox combo) =>
        OptionLabels.Value(combo.SelectedItem) ?? "";

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Not subscribed in the constructor. Each of these LostFocus handlers saves one key as
        // soon as the box loses focus, and only after loading has finished.
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("ProcessingAppPath", tb.Text ?? "");
    }

    private void InputStreamBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("InputStreamLink", tb.Text ?? "");
    }

    private void RecordFolderBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("RecordFolder", tb.Text ?? "");
    }

    private void ArchiveDaysBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        // Uses the same "7" null fallback as unload, so both save paths store the same value.
        Model.SetConfig("ArchiveDays", tb.Text ?? "7");
    }

    private void SegmentTimeBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("SegmentTime", tb.Text ?? "3600");
    }

    private void InputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("InputInterfaceAddress", tb.Text ?? "");
    }

    private void StreamLatencyBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model is null) return;
        Model.SetConfig("StreamLatency", tb.Text ?? "1000");
    }

    private void InputStreamTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox combo || Model is null) return;
        // Saves the value shown by the combo, read through ComboValue rather than the item text.
        Model.SetConfig("InputStreamType", ComboValue(combo));
    }

    private void OutputFormatCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox combo || Model is null) return;
        Model.SetConfig("OutputFormat", ComboValue(combo));
    }

    /// <summary>
    /// Async void, so any exception from the picker goes to the UI dispatcher rather than to a
    /// caller.
    /// </summary>
    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = Localization.Get("fileDlgSelectFfmpegExecutable", "Select FFmpeg executable"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Localization.Get("uiExecutables", "Executables")) { Patterns = ["*.exe", "*"] },
                    new FilePickerFileType(Localization.Get("uiAllFiles", "All files")) { Patterns = ["*"] }
                ]
            });

        // An empty result, for instance after cancelling, leaves both the box and the config
        // untouched.
        if (files.Count > 0)
        {
            // LocalPath turns the picker's file URI into a platform path, which is what gets
            // stored.
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    private async void BrowseFolderBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = Localization.Get("fileDlgSelectRecordFolder", "Select record folder"),
                AllowMultiple = false
            });

        if (folders.Count > 0)
        {
            // Chooses the box with the same inline check as load and unload, so the chosen folder
            // shows in the visible layout and matches what unload saves.
            var box = Classes.Contains("inline") ? InlineRecordFolderBox : RecordFolderBox;
            box.Text = folders[0].Path.LocalPath;
            Model?.SetConfig("RecordFolder", box.Text ?? "");
        }
    }
}
