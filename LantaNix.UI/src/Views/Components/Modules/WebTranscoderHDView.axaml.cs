/*
 * Keeps a transcoder module's settings form in step with string config entries on the ModuleModel
 * found in DataContext. On load it reads each key with a default and writes it into either the
 * inline or the regular set of controls, chosen by whether the view has the "inline" style class,
 * and fills the encoder device list asynchronously for the stored codec. Once loading finishes and
 * _loaded is set, each control's LostFocus or SelectionChanged handler saves its own key at once.
 * On unload the path, the encoder device and every text field are saved again in one pass.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules;

public partial class WebTranscoderHDView : UserControl
{
    public IAppService? AppService { get; set; }
    public EncoderProbe? EncoderProbe { get; set; }
    /// <summary>
    /// Passed to VideoHardwareForm.PopulateDevicesAsync each time the encoder device list is
    /// rebuilt, on load and on every codec change.
    /// </summary>
    public HardwareVideoDeviceProbe? VideoDeviceProbe { get; set; }
    /// <summary>
    /// Null whenever DataContext is not a ModuleModel, and every handler that reads or writes
    /// config then returns early.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;
    /// <summary>
    /// Stays false until OnViewLoaded has filled every control, so selection events raised by that
    /// filling are not saved as user edits and unload does not overwrite config with blank fields.
    /// </summary>
    private bool _loaded;

    public WebTranscoderHDView()
    {
        InitializeComponent();

        FormFieldValidation.AttachKnownFields(this);
        // Loading and unloading drive the config sync: controls are filled on Loaded and text
        // fields are written back on Unloaded.
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
    }

    private async void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        // With no model, _loaded stays false, so every change handler and the unload flush do
        // nothing.
        if (Model == null) return;

        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");

        // A stored codec found in FormOptions.Codecs is used as is; any other is looked up under
        // the key "uiCodec" plus the raw value, with the raw value as the default text. For
        // example, a stored "x" that is not listed is looked up as "uiCodecx".
        var rawVideoCodec = Model.GetConfig("VideoCodec", "h264");
        var codec = FormOptions.Codecs.Contains(rawVideoCodec)
            ? rawVideoCodec
            : Localization.Get("uiCodec" + rawVideoCodec, rawVideoCodec);
        var codecCombo = Classes.Contains("inline") ? InlineVideoCodecCombo : VideoCodecCombo;
        SelectComboItem(codecCombo, codec);

        FormFieldValidation.AttachKnownFields(this);
        // This must run after the path box is filled above, because the ffmpeg location is
        // resolved from that box's text before the device list is probed.
        await VideoHardwareForm.PopulateDevicesAsync(
            Classes.Contains("inline") ? InlineEncoderDeviceCombo : EncoderDeviceCombo,
            Classes.Contains("inline") ? InlineEncoderDevicePanel : EncoderDevicePanel,
            codec, Model.GetConfig("EncoderDevice", ""),
            FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService), VideoDeviceProbe);
        // Code after the await runs once the device list is filled, and _loaded is still false, so
        // the selections below are not saved back.
        var isInline = Classes.Contains("inline");
        (isInline ? InlineInputStreamBox : InputStreamBox).Text = Model.GetConfig("InputStreamLink", "");
        SelectComboItem(Classes.Contains("inline") ? InlineInputStreamTypeCombo : InputStreamTypeCombo,
            Model.GetConfig("InputStreamType", "Auto"));
        (isInline ? InlineOutput720Box : Output720Box).Text = Model.GetConfig("OutputStreamLink720", "");
        (isInline ? InlineOutput480Box : Output480Box).Text = Model.GetConfig("OutputStreamLink480", "");
        (isInline ? InlineOutput360Box : Output360Box).Text = Model.GetConfig("OutputStreamLink360", "");
        (isInline ? InlineInputInterfaceBox : InputInterfaceBox).Text = Model.GetConfig("InputInterfaceAddress", "");
        (isInline ? InlineOutputInterfaceBox : OutputInterfaceBox).Text = Model.GetConfig("OutputInterfaceAddress", "");
        (isInline ? InlineStreamLatencyBox : StreamLatencyBox).Text = Model.GetConfig("StreamLatency", "1000");
        SelectComboItem(Classes.Contains("inline") ? InlineDeinterlacingCombo : DeinterlacingCombo,
            Model.GetConfig("Deinterlacing", "Без деинтерлейсинга"));
        SelectComboItem(Classes.Contains("inline") ? InlineAudioCodecCombo : AudioCodecCombo,
            Model.GetConfig("AudioCodec", "aac"));
        SelectComboItem(Classes.Contains("inline") ? InlineStandartCombo : StandartCombo,
            Model.GetConfig("TranscoderStandart", "Низкий (Битрейт 500 Кбит/с)"));
        var denoise = Classes.Contains("inline") ? InlineDenoiseCheck : DenoiseCheck;
        // Only the exact string "True" checks the box; any other stored value leaves it unchecked.
        denoise.IsChecked = Model.GetConfig("EnableDenoise", "False") == "True";
        SelectComboItem(Classes.Contains("inline") ? InlineOutputStreamTypeCombo : OutputStreamTypeCombo,
            Model.GetConfig("OutputStreamType", "HTTP TS"));

        // Set last so that selection handlers stay inert for every programmatic change made above.
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        // The combos and the denoise box are not saved here, because their change handlers already
        // saved each edit as it was made.
        if (!_loaded || Model == null) return;
        var isInline = Classes.Contains("inline");
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        // Saves the tag of the selected device from whichever device combo is active.
        Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(isInline ? InlineEncoderDeviceCombo : EncoderDeviceCombo));
        if (isInline)
        {
            Model.SetConfig("InputStreamLink", InlineInputStreamBox.Text ?? "");
            Model.SetConfig("OutputStreamLink720", InlineOutput720Box.Text ?? "");
            Model.SetConfig("OutputStreamLink480", InlineOutput480Box.Text ?? "");
            Model.SetConfig("OutputStreamLink360", InlineOutput360Box.Text ?? "");
            Model.SetConfig("InputInterfaceAddress", InlineInputInterfaceBox.Text ?? "");
            Model.SetConfig("OutputInterfaceAddress", InlineOutputInterfaceBox.Text ?? "");
            // A null box saves "1000", the same default used on load, rather than an empty value.
            Model.SetConfig("StreamLatency", InlineStreamLatencyBox.Text ?? "1000");
        }
        else
        {
            Model.SetConfig("InputStreamLink", InputStreamBox.Text ?? "");
            Model.SetConfig("OutputStreamLink720", Output720Box.Text ?? "");
            Model.SetConfig("OutputStreamLink480", Output480Box.Text ?? "");
            Model.SetConfig("OutputStreamLink360", Output360Box.Text ?? "");
            Model.SetConfig("InputInterfaceAddress", InputInterfaceBox.Text ?? "");
            Model.SetConfig("OutputInterfaceAddress", OutputInterfaceBox.Text ?? "");
            Model.SetConfig("StreamLatency", StreamLatencyBox.Text ?? "1000");
        }
    }

    /// <summary>
    /// Walks the items in order and selects the first ComboBoxItem whose OptionLabels.Value equals
    /// the given value. With no match the first item is selected, so an unknown stored value shows
    /// as the first option. An empty combo is left as it is.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        for (int i = 0; i < combo.ItemCount; i++)
        {
            if (combo.Items[i] is ComboBoxItem item
                && OptionLabels.Value(item) == value)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.ItemCount > 0) combo.SelectedIndex = 0;
    }

    private static string ComboValue(ComboBox combo)
        => OptionLabels.Value(combo.SelectedItem) ?? "";

    /// <summary>
    /// Each LostFocus handler saves one text field as soon as it loses focus, taking the text from
    /// the sending box.
    /// </summary>
    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("ProcessingAppPath", tb.Text ?? "");
    }
    private void InputStreamBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("InputStreamLink", tb.Text ?? "");
    }
    private void Output720Box_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OutputStreamLink720", tb.Text ?? "");
    }
    private void Output480Box_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OutputStreamLink480", tb.Text ?? "");
    }
    private void Output360Box_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OutputStreamLink360", tb.Text ?? "");
    }
    private void InputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("InputInterfaceAddress", tb.Text ?? "");
    }
    private void OutputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OutputInterfaceAddress", tb.Text ?? "");
    }
    private void StreamLatencyBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        // A null box saves "1000" to match the latency default.
        Model.SetConfig("StreamLatency", tb.Text ?? "1000");
    }

    private void InputStreamTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        Model.SetConfig("InputStreamType", ComboValue(cb));
    }
    private void DeinterlacingCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        Model.SetConfig("Deinterlacing", ComboValue(cb));
    }
    /// <summary>
    /// A codec change saves the codec and rebuilds the device list for it, passing the stored
    /// EncoderDevice as the current choice and resolving ffmpeg from the path box's current text.
    /// </summary>
    private async void VideoCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        // The codec comes from VideoHardwareForm.SelectedCodec rather than ComboValue, as with the
        // device combo's tag.
        var codec = VideoHardwareForm.SelectedCodec(cb);
        Model.SetConfig("VideoCodec", codec);
        var isInline = Classes.Contains("inline");
        await VideoHardwareForm.PopulateDevicesAsync(
            isInline ? InlineEncoderDeviceCombo : EncoderDeviceCombo,
            isInline ? InlineEncoderDevicePanel : EncoderDevicePanel,
            codec, Model.GetConfig("EncoderDevice", ""), FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService), VideoDeviceProbe);
    }
    private void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        // Stores the selected item's tag, the same form read back as EncoderDevice on load.
        Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(cb));
    }
    private void AudioCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        Model.SetConfig("AudioCodec", ComboValue(cb));
    }
    private void StandartCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        Model.SetConfig("TranscoderStandart", ComboValue(cb));
    }
    private void OutputStreamTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || sender is not ComboBox cb || Model == null) return;
        Model.SetConfig("OutputStreamType", ComboValue(cb));
    }
    /// <summary>
    /// Ignores the sender and reads whichever checkbox the inline class selects, saving "True" or
    /// "False" to match the comparison on load.
    /// </summary>
    private void DenoiseCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        var cb = Classes.Contains("inline") ? InlineDenoiseCheck : DenoiseCheck;
        Model.SetConfig("EnableDenoise", cb.IsChecked == true ? "True" : "False");
    }

    /// <summary>
    /// Works before load as well, so the model is accessed with a null check below.
    /// </summary>
    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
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
        if (result.Count > 0)
        {
            // LocalPath turns the picked file's URI into an operating system path.
            SoftwarePathBox.Text = result[0].Path.LocalPath;
            // Saves right away instead of waiting for the path box to lose focus, because setting
            // Text here does not raise LostFocus.
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }
}
