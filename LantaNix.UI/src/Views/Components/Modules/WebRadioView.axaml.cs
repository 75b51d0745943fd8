/*
 * Edits a module's stream settings by copying values between a ModuleModel's string config and one
 * of two control sets, the inline panel or the detail panel, picked by whether the view carries
 * the "inline" style class. On load the chosen set is filled from config with defaults, and only
 * then is _loaded set, so the change handlers stay silent while fields are being filled. After
 * that, lost-focus and selection-changed handlers write single keys back at once, and unload
 * writes all text fields of the active set again. The browse button fills and saves the processing
 * application path from a file picker.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules;

public partial class WebRadioView : UserControl
{
    /// <summary>
    /// Stays false until OnViewLoaded has filled every field. The handlers check it so that
    /// selections made during loading, including SelectComboItem's fallback to the first item, are
    /// not written back as if the user had chosen them.
    /// </summary>
    private bool _loaded;

    public WebRadioView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;

        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
    }

    /// <summary>
    /// Null whenever the DataContext is not a ModuleModel. Load, unload and every change handler
    /// then do nothing, while the browse button still fills the box but skips saving.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        // Exactly one panel is shown: the inline set when the class is present, the detail set
        // otherwise. The same config keys are read into whichever set is active.
        bool inline = Classes.Contains("inline");
        InlinePanel.IsVisible = inline;
        DetailPanel.IsVisible = !inline;

        // The path box belongs to neither panel, so it is loaded whatever the layout.
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");

        if (inline)
        {
            InlineInputStreamBox.Text = Model.GetConfig("InputStreamLink", "");
            InlineOutput128kBox.Text = Model.GetConfig("OutputStreamLink128", "");
            InlineOutput64kBox.Text = Model.GetConfig("OutputStreamLink64", "");
            InlineOutput32kBox.Text = Model.GetConfig("OutputStreamLink32", "");
            InlineInputInterfaceBox.Text = Model.GetConfig("InputInterfaceAddress", "");
            InlineOutputInterfaceBox.Text = Model.GetConfig("OutputInterfaceAddress", "");
            // A missing latency falls back to "1000", matching the default used when saving.
            InlineStreamLatencyBox.Text = Model.GetConfig("StreamLatency", "1000");
            SelectComboItem(InlineInputStreamTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
            SelectComboItem(InlineOutputStreamTypeCombo, Model.GetConfig("OutputStreamType", "Auto"));
            SelectComboItem(InlineAudioCodecCombo, Model.GetConfig("AudioCodec", "aac"));
        }
        else
        {
            InputStreamBox.Text = Model.GetConfig("InputStreamLink", "");
            Output128kBox.Text = Model.GetConfig("OutputStreamLink128", "");
            Output64kBox.Text = Model.GetConfig("OutputStreamLink64", "");
            Output32kBox.Text = Model.GetConfig("OutputStreamLink32", "");
            InputInterfaceBox.Text = Model.GetConfig("InputInterfaceAddress", "");
            OutputInterfaceBox.Text = Model.GetConfig("OutputInterfaceAddress", "");
            StreamLatencyBox.Text = Model.GetConfig("StreamLatency", "1000");
            SelectComboItem(InputStreamTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
            SelectComboItem(OutputStreamTypeCombo, Model.GetConfig("OutputStreamType", "Auto"));
            SelectComboItem(AudioCodecCombo, Model.GetConfig("AudioCodec", "aac"));
        }

        // Set last so the SelectionChanged events raised by the SelectComboItem calls above return
        // early.
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        // Recomputed here so values are read from the panel that was actually shown.
        bool inline = Classes.Contains("inline");

        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");

        if (inline)
        {
            // Only text boxes are saved on unload; the three combo values were already stored by
            // their SelectionChanged handlers.
            Model.SetConfig("InputStreamLink", InlineInputStreamBox.Text ?? "");
            Model.SetConfig("OutputStreamLink128", InlineOutput128kBox.Text ?? "");
            Model.SetConfig("OutputStreamLink64", InlineOutput64kBox.Text ?? "");
            Model.SetConfig("OutputStreamLink32", InlineOutput32kBox.Text ?? "");
            Model.SetConfig("InputInterfaceAddress", InlineInputInterfaceBox.Text ?? "");
            Model.SetConfig("OutputInterfaceAddress", InlineOutputInterfaceBox.Text ?? "");
            Model.SetConfig("StreamLatency", InlineStreamLatencyBox.Text ?? "1000");
        }
        else
        {
            Model.SetConfig("InputStreamLink", InputStreamBox.Text ?? "");
            Model.SetConfig("OutputStreamLink128", Output128kBox.Text ?? "");
            Model.SetConfig("OutputStreamLink64", Output64kBox.Text ?? "");
            Model.SetConfig("OutputStreamLink32", Output32kBox.Text ?? "");
            Model.SetConfig("InputInterfaceAddress", InputInterfaceBox.Text ?? "");
            Model.SetConfig("OutputInterfaceAddress", OutputInterfaceBox.Text ?? "");
            Model.SetConfig("StreamLatency", StreamLatencyBox.Text ?? "1000");
        }
    }

    /// <summary>
    /// Selects the first item whose OptionLabels value equals the stored string and stops. If none
    /// matches, as with a stored value the combo does not offer, index 0 is chosen, and an empty
    /// combo is left untouched.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        for (int i = 0; i < combo.ItemCount; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && OptionLabels.Value(item) == value)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.ItemCount > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// A missing selection or a null label becomes an empty string, so SetConfig never receives
    /// null from here.
    /// </summary>
    private static string ComboValue(ComboBox combo) =>
        OptionLabels.Value(combo.SelectedItem) ?? "";

    #region Shared field change handlers

    /// <summary>
    /// Each lost-focus handler reads the text from the sender rather than from a named box, so one
    /// handler stores the value from whichever box raised it, inline or detail, under a single key.
    /// </summary>
    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("ProcessingAppPath", box.Text ?? "");
    }

    private void InputStreamBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("InputStreamLink", box.Text ?? "");
    }

    private void Output128kBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("OutputStreamLink128", box.Text ?? "");
    }

    private void Output64kBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("OutputStreamLink64", box.Text ?? "");
    }

    private void Output32kBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("OutputStreamLink32", box.Text ?? "");
    }

    private void InputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("InputInterfaceAddress", box.Text ?? "");
    }

    private void OutputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("OutputInterfaceAddress", box.Text ?? "");
    }

    private void StreamLatencyBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        // A null text is stored as "1000", the same default used on load and unload.
        Model.SetConfig("StreamLatency", box.Text ?? "1000");
    }

    /// <summary>
    /// Selection handlers save the chosen option's OptionLabels value, not its index, which is what
    /// SelectComboItem matches on the next load.
    /// </summary>
    private void InputStreamTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        if (sender is ComboBox combo) Model.SetConfig("InputStreamType", ComboValue(combo));
    }

    private void OutputStreamTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        if (sender is ComboBox combo) Model.SetConfig("OutputStreamType", ComboValue(combo));
    }

    private void AudioCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        if (sender is ComboBox combo) Model.SetConfig("AudioCodec", ComboValue(combo));
    }

    /// <summary>
    /// Does nothing without a top-level window or when the picker returns no file. Otherwise the
    /// first file's local path goes into the box and is saved at once instead of waiting for the
    /// box to lose focus.
    /// </summary>
    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        // The first filter also lists "*", so any file can be picked under it, not only .exe
        // files.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectFfmpegExecutable", "Select FFmpeg executable"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType(Localization.Get("uiExecutables", "Executables"))
                    { Patterns = ["*.exe", "*"] },
                new Avalonia.Platform.Storage.FilePickerFileType(Localization.Get("uiAllFiles", "All files"))
                    { Patterns = ["*"] }
            ]
        });
        if (files.Count > 0)
        {
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    #endregion
}
