/*
 * Lets the user edit a capture module's settings held in a ModuleModel, showing either a compact
 * inline set of controls or a detail set, chosen by the "inline" style class. On load, stored
 * values are copied into the visible controls and device enumeration starts in the background.
 * When enumeration finishes, the device combos are filled on the UI thread, _loaded is set, and
 * codec and encoder-device lists are populated. After that, selection and focus handlers write
 * each change straight to the model; unloading writes the text fields and encoder device back
 * again. Device choices are shown by display name but stored by device path, using the two
 * name-to-path maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace LantaNix.UI.Views.Components.Modules;

public partial class InputDeviceCaptureView : UserControl
{
    /// <summary>
    /// Stays false until the device combos are filled, so SelectionChanged events raised by
    /// programmatic selection during loading return early instead of overwriting the stored config.
    /// </summary>
    bool _loaded;
    // Friendly name -> ffmpeg device path. Display names can collide on Windows
    // (two webcams with the same marketing name), so map by path.
    Dictionary<string, string> _videoDevicePaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Both maps are replaced wholesale by PopulateDevicesAsync and read by the selection handlers
    /// to turn a display name back into a path.
    /// </summary>
    Dictionary<string, string> _audioDevicePaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Platform surfaces this view needs: device/encoder/video-hardware enumeration
    /// over the ffmpeg that ProcessingAppPath resolves to, and app paths.
    /// Used by the device/encoder/codec half of this module. Null-safe: the panel
    /// stays graceful (stored device paths are still selected) until they are set.
    /// </summary>
    public IDeviceEnumerator? DeviceEnumerator     { get; set; }
    public IAppService? AppService                 { get; set; }
    public EncoderProbe? EncoderProbe              { get; set; }
    public HardwareVideoDeviceProbe? VideoDeviceProbe { get; set; }

    /// <summary>
    /// Loaded and Unloaded drive the config round trip: values are read into the controls on load
    /// and written back on unload.
    /// </summary>
    public InputDeviceCaptureView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
    }

    /// <summary>
    /// Null whenever DataContext is not a ModuleModel; every handler returns early in that case, so
    /// the view does nothing without a model.
    /// </summary>
    ModuleModel? Model => DataContext as ModuleModel;

    void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        // The same class check is repeated on unload and during device population, so each stage
        // reads and writes the same control set only while the class stays unchanged.
        var inline = Classes.Contains("inline");
        InlinePanel.IsVisible = inline;
        DetailPanel.IsVisible = !inline;

        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        var streamOutput = string.IsNullOrEmpty(Model.GetConfig("StreamOutput", ""))
            ? Model.GetConfig("StreamOutputLink", "")
            : Model.GetConfig("StreamOutput", "");
        if (inline)
        {
            InlineInputBufferBox.Text = Model.GetConfig("InputBuffer", "10000");
            InlineZmqPortBox.Text = Model.GetConfig("ZmqPort", "5000");
            InlineStreamOutputBox.Text = streamOutput;
            InlineVideoBitrateBox.Text = Model.GetConfig("VideoBitrate", "4000k");
            SelectComboItem(InlineResolutionCombo, Model.GetConfig("Resolution", "Auto"));
            SelectComboItem(InlineFpsCombo, Model.GetConfig("Fps", "Auto"));
            SelectComboItem(InlinePixelFormatCombo, Model.GetConfig("PixelFormat", "Auto"));
            SelectComboItem(InlineAspectCombo, Model.GetConfig("Aspect", "Auto"));
            SelectComboItem(InlineDeinterlacingCombo, Model.GetConfig("Deinterlacing", "Disable"));
            SelectComboItem(InlineFrameSizeCombo, Model.GetConfig("FrameSize", "Auto"));
            SelectComboItem(InlineAudioTrackCombo, Model.GetConfig("AudioTrack", "Auto"));
        }
        else
        {
            InputBufferBox.Text = Model.GetConfig("InputBuffer", "10000");
            ZmqPortBox.Text = Model.GetConfig("ZmqPort", "5000");
            StreamOutputBox.Text = streamOutput;
            VideoBitrateBox.Text = Model.GetConfig("VideoBitrate", "4000k");
            // Only the exact string "True" checks the box; any other stored value leaves it
            // unchecked.
            InterlaceInputCheck.IsChecked = Model.GetConfig("InterlaceInput", "False") == "True";
            SelectComboItem(ResolutionCombo, Model.GetConfig("Resolution", "Auto"));
            SelectComboItem(FpsCombo, Model.GetConfig("Fps", "Auto"));
            SelectComboItem(PixelFormatCombo, Model.GetConfig("PixelFormat", "Auto"));
            SelectComboItem(AspectCombo, Model.GetConfig("Aspect", "Auto"));
            SelectComboItem(DeinterlacingCombo, Model.GetConfig("Deinterlacing", "Disable"));
            SelectComboItem(PixelFormatTranscodingCombo, Model.GetConfig("PixelFormatTranscoding", "Auto"));
            SelectComboItem(FrameSizeCombo, Model.GetConfig("FrameSize", "Auto"));
            SelectComboItem(AudioTrackCombo, Model.GetConfig("AudioTrack", "Auto"));
        }
        // Started without awaiting, so the rest of the control is usable while devices are
        // enumerated.
        _ = PopulateDevicesAsync();
    }

    void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        var inline = Classes.Contains("inline");

        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        var encoderCombo = inline ? InlineEncoderDeviceCombo : EncoderDeviceCombo;
        // Written only when something is selected, so an encoder combo that was never populated
        // does not clear the stored value.
        if (encoderCombo.SelectedItem != null) Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(encoderCombo));
        if (inline)
        {
            // The fallback applies only when Text is null; an empty box stores an empty string.
            Model.SetConfig("InputBuffer", InlineInputBufferBox.Text ?? "1000");
            Model.SetConfig("ZmqPort", InlineZmqPortBox.Text ?? "5000");
            Model.SetConfig("StreamOutput", InlineStreamOutputBox.Text ?? "");
            Model.SetConfig("VideoBitrate", InlineVideoBitrateBox.Text ?? "4000k");
        }
        else
        {
            Model.SetConfig("InputBuffer", InputBufferBox.Text ?? "1000");
            Model.SetConfig("ZmqPort", ZmqPortBox.Text ?? "5000");
            Model.SetConfig("StreamOutput", StreamOutputBox.Text ?? "");
            Model.SetConfig("VideoBitrate", VideoBitrateBox.Text ?? "4000k");
            Model.SetConfig("InterlaceInput", InterlaceInputCheck.IsChecked == true ? "True" : "False");
        }
    }

    async Task PopulateDevicesAsync()
    {
        // Enumeration runs off the UI thread and stays graceful (empty list) if it
        // fails -- the inline editor must never break configuring.
        var enumerator = DeviceEnumerator;
        // The saved paths are read before the first await, so they reflect the config as it stood
        // when loading began.
        var savedVideo = Model?.GetConfig("VideoDevice", "") ?? "";
        var savedAudio = Model?.GetConfig("AudioDevice", "") ?? "";

        var videoDevices = new List<DeviceInfo>();
        var audioDevices = new List<DeviceInfo>();
        if (enumerator != null)
        {
            try
            {
                // Video is enumerated before audio inside one task; if the audio call throws, the
                // video list already assigned is kept and the audio list stays empty.
                await Task.Run(() =>
                {
                    videoDevices = enumerator.GetVideoDevices().ToList();
                    audioDevices = enumerator.GetAudioDevices().ToList();
                });
            }
            catch { /* keep empty; stored devices still re-add below */ }
        }

        // Display names are rebuilt from scratch each time, so stale entries from an earlier load
        // do not survive.
        _videoDevicePaths = BuildDeviceMap(videoDevices);
        _audioDevicePaths = BuildDeviceMap(audioDevices);

        // A stored device that is absent from THIS machine's enumeration (different box /
        // actual capture card) must still be re-added and pre-selected by its path.
        var selectedVideo = FindDisplayName(_videoDevicePaths, savedVideo);
        var selectedAudio = FindDisplayName(_audioDevicePaths, savedAudio);
        // A stored path with no matching device is added with the path as its own display name,
        // e.g. saved "video=Card" absent here gives the entry "video=Card" -> "video=Card".
        if (savedVideo.Length > 0 && selectedVideo.Length == 0) _videoDevicePaths[savedVideo] = savedVideo;
        if (savedAudio.Length > 0 && selectedAudio.Length == 0) _audioDevicePaths[savedAudio] = savedAudio;
        // Falls back to the raw saved path, which matches the key just added above.
        selectedVideo = selectedVideo.Length > 0 ? selectedVideo : savedVideo;
        selectedAudio = selectedAudio.Length > 0 ? selectedAudio : savedAudio;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var inline = Classes.Contains("inline");
            var videoCombo = inline ? InlineVideoDeviceCombo : VideoDeviceCombo;
            var audioCombo = inline ? InlineAudioDeviceCombo : AudioDeviceCombo;
            // The combos list display names, never paths; SelectedDevicePath maps a pick back
            // through the same dictionary.
            videoCombo.ItemsSource = _videoDevicePaths.Keys.ToList();
            audioCombo.ItemsSource = _audioDevicePaths.Keys.ToList();
            // Select the saved device when present; otherwise pick the first listed device.
            if (!string.IsNullOrEmpty(savedVideo)) videoCombo.SelectedItem = selectedVideo;
            else if (_videoDevicePaths.Count > 0) videoCombo.SelectedIndex = 0;
            if (!string.IsNullOrEmpty(savedAudio)) audioCombo.SelectedItem = selectedAudio;
            else if (_audioDevicePaths.Count > 0) audioCombo.SelectedIndex = 0;
            // Set only after the selections above, whose SelectionChanged events therefore
            // returned early without writing config.
            _loaded = true;
            // Codec and encoder population is started without awaiting, after device selection is
            // in place.
            _ = PopulateHardwareAsync();
            // Explicitly persist the resolved device paths, since the selection above happened
            // before the SelectionChanged handlers were allowed to write the config.
            if (Model != null)
            {
                // With no devices and nothing saved, no item is selected and an empty string is
                // stored.
                Model.SetConfig("VideoDevice", SelectedDevicePath(videoCombo, _videoDevicePaths));
                Model.SetConfig("AudioDevice", SelectedDevicePath(audioCombo, _audioDevicePaths));
            }
        });
    }

    async Task PopulateHardwareAsync()
    {
        if (Model == null) return;
        var inline = Classes.Contains("inline");
        var codecCombo = inline ? InlineVideoCodecCombo : VideoCodecCombo;
        var deviceCombo = inline ? InlineEncoderDeviceCombo : EncoderDeviceCombo;
        var devicePanel = inline ? InlineEncoderDevicePanel : EncoderDevicePanel;
        // The ffmpeg used for probing comes from the current text in the path box, not from the
        // stored config.
        var codec = Model.GetConfig("VideoCodec", "H264 Ultrafast");
        var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
        await VideoHardwareForm.PopulateCodecsAsync(codecCombo, codec, ffmpeg, EncoderProbe, false, false);
        // Encoder devices are filled after codecs and for the stored codec, pre-selecting the
        // stored EncoderDevice.
        await VideoHardwareForm.PopulateDevicesAsync(deviceCombo, devicePanel, codec, Model.GetConfig("EncoderDevice", ""), ffmpeg, VideoDeviceProbe);
    }

    /// <summary>Friendly name -> device path, disambiguating duplicate names by position.</summary>
    static Dictionary<string, string> BuildDeviceMap(IEnumerable<DeviceInfo> devices)
    {
        // Repeated names get a numeric suffix starting at 2: three devices named "Cam" become
        // "Cam", "Cam (2)", "Cam (3)". The loop keeps counting while the candidate key exists, so
        // a device literally named "Cam (2)" pushes a later "Cam" to "Cam (3)".
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            var key = device.Name;
            for (var i = 2; map.ContainsKey(key); i++) key = $"{device.Name} ({i})";
            map[key] = device.DevicePath;
        }
        return map;
    }

    /// <summary>
    /// Reverse lookup by path, taking the first matching entry; when none matches, the default pair
    /// has a null Key and an empty string is returned.
    /// </summary>
    static string FindDisplayName(Dictionary<string, string> map, string path) =>
        map.FirstOrDefault(kv => string.Equals(kv.Value, path, StringComparison.Ordinal)).Key ?? "";

    static string SelectedDevicePath(ComboBox combo, Dictionary<string, string> map)
    {
        // An unknown display name, or none, is returned as-is, so an item whose key is not in the
        // map still yields its own text.
        var display = combo.SelectedItem?.ToString() ?? "";
        return map.TryGetValue(display, out var path) ? path : display;
    }

    /// <summary>
    /// Matches on the option value reported by OptionLabels, skipping items that are not
    /// ComboBoxItem; with no match, the first item is selected, so an unrecognized stored value
    /// shows as the first option.
    /// </summary>
    static void SelectComboItem(ComboBox combo, string value)
    {
        for (var i = 0; i < combo.ItemCount; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && OptionLabels.Value(item) == value) { combo.SelectedIndex = i; return; }
        }
        if (combo.ItemCount > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// A null option value is stored as an empty string.
    /// </summary>
    static string ComboValue(ComboBox combo) => OptionLabels.Value(combo.SelectedItem) ?? "";

    // Device picks persist by ffmpeg device path (not display name) so two identically named
    // devices stay distinct.

    void VideoDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The same guard opens every handler below: nothing is written before loading completes or
        // without a model.
        if (!_loaded || Model == null || sender is not ComboBox combo) return;
        Model.SetConfig("VideoDevice", SelectedDevicePath(combo, _videoDevicePaths));
    }

    void AudioDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox combo) return;
        Model.SetConfig("AudioDevice", SelectedDevicePath(combo, _audioDevicePaths));
    }

    /// <summary>
    /// Each option combo stores the option value from ComboValue under its own config key, one key
    /// per combo.
    /// </summary>
    void ResolutionCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("Resolution", ComboValue(c)); }

    void FpsCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("Fps", ComboValue(c)); }

    void PixelFormatCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("PixelFormat", ComboValue(c)); }

    void AspectCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("Aspect", ComboValue(c)); }

    void DeinterlacingCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("Deinterlacing", ComboValue(c)); }

    void PixelFormatTranscodingCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("PixelFormatTranscoding", ComboValue(c)); }

    void FrameSizeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("FrameSize", ComboValue(c)); }

    void AudioTrackCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("AudioTrack", ComboValue(c)); }

    /// <summary>
    /// Stores the new codec, then rebuilds the encoder-device list for it, pre-selecting the stored
    /// EncoderDevice. The handler is async void, so any exception from the repopulation is not
    /// returned to the caller.
    /// </summary>
    async void VideoCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox c) return;
        var codec = VideoHardwareForm.SelectedCodec(c);
        Model.SetConfig("VideoCodec", codec);
        var inline = Classes.Contains("inline");
        await VideoHardwareForm.PopulateDevicesAsync(inline ? InlineEncoderDeviceCombo : EncoderDeviceCombo, inline ? InlineEncoderDevicePanel : EncoderDevicePanel, codec, Model.GetConfig("EncoderDevice", ""), FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService), VideoDeviceProbe);
    }

    /// <summary>
    /// Stores the selected item's tag as read by VideoHardwareForm, the same value written on
    /// unload.
    /// </summary>
    void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    { if (!_loaded || Model == null || sender is not ComboBox c) return; Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(c)); }

    void InterlaceInputCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        // Reads the detail checkbox directly rather than the sender, matching how load and unload
        // use only that checkbox.
        Model.SetConfig("InterlaceInput", InterlaceInputCheck.IsChecked == true ? "True" : "False");
    }

    /// <summary>
    /// Text fields are saved when focus leaves the box, reading whichever TextBox raised the event,
    /// so one handler can serve both the inline and detail boxes.
    /// </summary>
    void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox t || Model == null) return;
        Model.SetConfig("ProcessingAppPath", t.Text ?? "");
    }

    void InputBufferBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox t || Model == null) return;
        // A null Text stores "1000"; an empty box stores an empty string.
        Model.SetConfig("InputBuffer", t.Text ?? "1000");
    }

    void ZmqPortBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox t || Model == null) return;
        // The value is stored as typed, with no parsing or range check.
        Model.SetConfig("ZmqPort", t.Text ?? "5000");
    }

    void StreamOutputBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox t || Model == null) return;
        // Writes only StreamOutput, which takes precedence over StreamOutputLink on the next load
        // once it is non-empty.
        Model.SetConfig("StreamOutput", t.Text ?? "");
    }

    void VideoBitrateBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox t || Model == null) return;
        // The bitrate text is stored verbatim, e.g. "4000k" keeps its suffix.
        Model.SetConfig("VideoBitrate", t.Text ?? "4000k");
    }
}
