/*
 * Edits a module's webcam transcoding settings, kept as string key/value config on the ModuleModel
 * found in DataContext. The "inline" style class decides which of two control sets is shown and
 * used: on load only that set is filled from config, and single values are written back as fields
 * lose focus or selections change. On unload all text fields are saved in one pass. The _loaded
 * flag is false while loading runs, so the change handlers ignore values being filled in by code;
 * it turns true only after the awaited codec and device probes finish. The browse buttons pick the
 * processing executable or overlay image and save the path at once.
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

public partial class WebcamTranscoderView : UserControl
{
    /// <summary>
    /// False from the start of OnViewLoaded until its awaits finish; every change handler returns
    /// early while it is false.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Set by the creator of the view and may stay null; passed on as is to the ffmpeg resolution
    /// and probe helpers.
    /// </summary>
    public IAppService? AppService { get; set; }
    public EncoderProbe? EncoderProbe { get; set; }
    public HardwareVideoDeviceProbe? VideoDeviceProbe { get; set; }

    public WebcamTranscoderView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
        BrowseOverlayBtn.Click += BrowseOverlayBtn_Click;
        // Both overlay buttons share one handler, which picks the target text box by the inline
        // class at click time.
        InlineBrowseOverlayBtn.Click += BrowseOverlayBtn_Click;
    }

    /// <summary>
    /// Read again on each access; null when DataContext is not a ModuleModel, and then every
    /// handler that checks it does nothing.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;

    private async void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        // Reset first so that a second Loaded, such as after re-attaching, also silences the
        // handlers while values are filled in again.
        _loaded = false;
        if (Model == null) return;

        // Only the visible set of controls is filled; the hidden set keeps whatever it had.
        var isInline = Classes.Contains("inline");
        InlinePanel.IsVisible = isInline;
        DetailPanel.IsVisible = !isInline;

        // The path box serves both layouts and is filled first because the ffmpeg path is worked
        // out from its text.
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");

        if (isInline)
        {
            InlineCameraRtspBox.Text = Model.GetConfig("CameraRtspLink", "");
            InlineUsernameBox.Text = Model.GetConfig("CameraUsername", "");
            InlinePasswordBox.Text = Model.GetConfig("CameraPassword", "");
            InlineChannelBox.Text = Model.GetConfig("CameraChannel", "1");
            InlineOutputStreamBox.Text = Model.GetConfig("OutputStreamLink", "");
            InlineOverlayImageBox.Text = Model.GetConfig("OverlayImagePath", "");
            InlineExternalAudioBox.Text = Model.GetConfig("ExternalAudioSource", "");
            InlineCustomArgsBox.Text = Model.GetConfig("CustomArgs", "");
            SelectComboItem(InlineCameraTypeCombo, Model.GetConfig("CameraType", "Generic"));
            SelectComboItem(InlineResolutionCombo, Model.GetConfig("Resolution", "1280x720"));
            // The stored codec is read once and used for both the codec list and the device list,
            // so the devices offered match that codec.
            var savedCodec = Model.GetConfig("VideoCodec", "H264 Fast");
            var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
            // While this awaits, _loaded is still false, so selections made by the population are
            // not written back to config.
            await VideoHardwareForm.PopulateCodecsAsync(InlineVideoCodecCombo, savedCodec, ffmpeg, EncoderProbe, true, false);
            await VideoHardwareForm.PopulateDevicesAsync(InlineEncoderDeviceCombo, InlineEncoderDevicePanel, savedCodec,
                Model.GetConfig("EncoderDevice", ""), ffmpeg, VideoDeviceProbe);
            // Set after the awaits but still before _loaded turns true, so this selection is not
            // saved either.
            SelectComboItem(InlineAudioCodecCombo, Model.GetConfig("AudioCodec", "aac"));
            SelectComboItem(InlineOverlayPositionCombo, Model.GetConfig("OverlayPosition", "top-left"));
        }
        else
        {
            CameraRtspBox.Text = Model.GetConfig("CameraRtspLink", "");
            UsernameBox.Text = Model.GetConfig("CameraUsername", "");
            PasswordBox.Text = Model.GetConfig("CameraPassword", "");
            ChannelBox.Text = Model.GetConfig("CameraChannel", "1");
            OutputStreamBox.Text = Model.GetConfig("OutputStreamLink", "");
            OverlayImageBox.Text = Model.GetConfig("OverlayImagePath", "");
            ExternalAudioBox.Text = Model.GetConfig("ExternalAudioSource", "");
            CustomArgsBox.Text = Model.GetConfig("CustomArgs", "");
            SelectComboItem(CameraTypeCombo, Model.GetConfig("CameraType", "Generic"));
            SelectComboItem(ResolutionCombo, Model.GetConfig("Resolution", "1280x720"));
            var savedCodec = Model.GetConfig("VideoCodec", "H264 Fast");
            var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
            await VideoHardwareForm.PopulateCodecsAsync(VideoCodecCombo, savedCodec, ffmpeg, EncoderProbe, true, false);
            await VideoHardwareForm.PopulateDevicesAsync(EncoderDeviceCombo, EncoderDevicePanel, savedCodec,
                Model.GetConfig("EncoderDevice", ""), ffmpeg, VideoDeviceProbe);
            SelectComboItem(AudioCodecCombo, Model.GetConfig("AudioCodec", "aac"));
            SelectComboItem(OverlayPositionCombo, Model.GetConfig("OverlayPosition", "top-left"));
        }
        // From here on, user edits in the handlers reach the config.
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        var isInline = Classes.Contains("inline");
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        // If the view unloads before loading finished, the device combo may not be filled yet, so
        // its selection is skipped to keep the stored device. The text boxes were filled before
        // the first await, so they hold the loaded values even in that case.
        if (_loaded)
            Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(isInline ? InlineEncoderDeviceCombo : EncoderDeviceCombo));
        // Only the boxes of the active layout are saved; the return keeps the hidden set's boxes
        // from overwriting the same keys. Combo values are not saved here; their handlers save
        // them as they change.
        if (isInline)
        {
            Model.SetConfig("CameraRtspLink", InlineCameraRtspBox.Text ?? "");
            Model.SetConfig("CameraUsername", InlineUsernameBox.Text ?? "");
            Model.SetConfig("CameraPassword", InlinePasswordBox.Text ?? "");
            Model.SetConfig("CameraChannel", InlineChannelBox.Text ?? "");
            Model.SetConfig("OutputStreamLink", InlineOutputStreamBox.Text ?? "");
            Model.SetConfig("OverlayImagePath", InlineOverlayImageBox.Text ?? "");
            Model.SetConfig("ExternalAudioSource", InlineExternalAudioBox.Text ?? "");
            Model.SetConfig("CustomArgs", InlineCustomArgsBox.Text ?? "");
            return;
        }
        Model.SetConfig("CameraRtspLink", CameraRtspBox.Text ?? "");
        Model.SetConfig("CameraUsername", UsernameBox.Text ?? "");
        Model.SetConfig("CameraPassword", PasswordBox.Text ?? "");
        Model.SetConfig("CameraChannel", ChannelBox.Text ?? "");
        Model.SetConfig("OutputStreamLink", OutputStreamBox.Text ?? "");
        Model.SetConfig("OverlayImagePath", OverlayImageBox.Text ?? "");
        Model.SetConfig("ExternalAudioSource", ExternalAudioBox.Text ?? "");
        Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? "");
    }

    /// <summary>
    /// Matches by OptionLabels.Value, not by display text, and the first match wins. With no match,
    /// such as a stored "1920x1080" absent from the list, item 0 is selected; since this runs while
    /// _loaded is false, that fallback is not saved and config keeps "1920x1080" until the user
    /// picks again. An empty combo is left as it is.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        for (int i = 0; i < combo.ItemCount; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && OptionLabels.Value(item) == value)
            { combo.SelectedIndex = i; return; }
        }
        if (combo.ItemCount > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// A null value becomes "", so no null string is passed to SetConfig.
    /// </summary>
    private static string ComboValue(ComboBox combo)
        => OptionLabels.Value(combo.SelectedItem) ?? "";

    /// <summary>
    /// The text is taken from the sender rather than a named box, so one handler can serve both the
    /// inline and the detail box for the same key.
    /// </summary>
    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("ProcessingAppPath", tb.Text ?? "");
    }

    private void CameraRtspBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("CameraRtspLink", tb.Text ?? "");
    }

    private void UsernameBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("CameraUsername", tb.Text ?? "");
    }

    private void PasswordBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("CameraPassword", tb.Text ?? "");
    }

    private void ChannelBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("CameraChannel", tb.Text ?? "");
    }

    private void OutputStreamBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OutputStreamLink", tb.Text ?? "");
    }

    private void OverlayImageBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("OverlayImagePath", tb.Text ?? "");
    }

    private void ExternalAudioBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("ExternalAudioSource", tb.Text ?? "");
    }

    private void CustomArgsBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("CustomArgs", tb.Text ?? "");
    }

    private void CameraTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The order of the checks differs from the text handlers, but the rule is the same: not
        // loaded, no model, or a wrong sender means nothing is saved.
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        Model.SetConfig("CameraType", ComboValue(cb));
    }

    private void ResolutionCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        Model.SetConfig("Resolution", ComboValue(cb));
    }

    /// <summary>
    /// A codec change saves the codec and then rebuilds the device list for it, passing the stored
    /// device so an earlier choice can be selected again if it is still offered.
    /// </summary>
    private async void VideoCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        var codec = VideoHardwareForm.SelectedCodec(cb);
        Model.SetConfig("VideoCodec", codec);
        var isInline = Classes.Contains("inline");
        await VideoHardwareForm.PopulateDevicesAsync(
            isInline ? InlineEncoderDeviceCombo : EncoderDeviceCombo,
            isInline ? InlineEncoderDevicePanel : EncoderDevicePanel,
            codec, Model.GetConfig("EncoderDevice", ""), FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService),
            VideoDeviceProbe);
    }

    private void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        // Stores the item's tag rather than its label, the same value OnViewUnloaded saves.
        Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(cb));
    }

    private void AudioCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        Model.SetConfig("AudioCodec", ComboValue(cb));
    }

    private void OverlayPositionCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null || sender is not ComboBox cb) return;
        Model.SetConfig("OverlayPosition", ComboValue(cb));
    }

    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        // Null when the control is not attached to a window, and then no picker opens.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        var provider = topLevel.StorageProvider;

        // The "*" pattern next to "*.exe" lets files without an extension be picked as the
        // executable.
        var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectFfmpegExecutable", "Select FFmpeg executable"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiExecutables", "Executables")) { Patterns = new[] { "*.exe", "*" } },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files")) { Patterns = new[] { "*" } }
            }
        });

        // A cancelled picker returns no files, which leaves the box and config as they were.
        if (result.Count > 0)
        {
            SoftwarePathBox.Text = result[0].Path.LocalPath;
            // Saved at once and not gated by _loaded, so a path browsed while loading still runs
            // is kept.
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    private async void BrowseOverlayBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        var provider = topLevel.StorageProvider;

        var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectOverlayImage", "Select overlay image"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiImageFiles", "Images")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp" } },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files")) { Patterns = new[] { "*" } }
            }
        });

        if (result.Count > 0)
        {
            // The target box is chosen again here, so a click on either overlay button writes into
            // the layout that is showing.
            var tb = Classes.Contains("inline") ? InlineOverlayImageBox : OverlayImageBox;
            tb.Text = result[0].Path.LocalPath;
            Model?.SetConfig("OverlayImagePath", tb.Text ?? "");
        }
    }
}
