namespace LantaNix.UI.Views.Components.Modules;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;

/// <summary>
/// Visual editor for the Screen Capture module's config keys.
/// </summary>
public partial class ScreenCaptureView : UserControl
{
    /// <summary>The "none" entry at the head of the audio-device pickers.</summary>
    private const string NoneItem = "—";

    /// <summary>
    /// Every change handler below returns early while this is false. Filling the pickers and
    /// preselecting saved values therefore cannot write back over the stored configuration.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Maps each audio-device display name to its device identifier, keyed ordinally.
    /// </summary>
    private readonly Dictionary<string, string> _audioDevicePaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets or sets the encoder probe supplied by the host.
    /// </summary>
    public EncoderProbe? EncoderProbe { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ScreenCaptureView"/> class.
    /// </summary>
    public ScreenCaptureView()
    {
        this.InitializeComponent();
        // Attached before any handler is wired, so the known fields are set up before the first
        // user edit.
        FormFieldValidation.AttachKnownFields(this);
        Loaded += this.OnViewLoaded;
        Unloaded += this.OnViewUnloaded;
        BrowseSoftwareBtn.Click += this.BrowseSoftwareBtn_Click;
        RefreshDevicesBtn.Click += (_, _) => this.RefreshAudioDevices();
        RefreshMonitorsBtn.Click += (_, _) => this.RefreshMonitors();
        PickWindowBtn.Click += this.PickWindowBtn_Click;
        PickRegionBtn.Click += this.PickRegionBtn_Click;

        // Vendor hardware encoders are selected per codec by `VideoHardwareForm`,
        // not by widening this list.
        foreach (string codec in VideoCodecCatalog.DisplayNamesForCurrentPlatform(false, false).Where(c => !VideoCodecCatalog.IsHardware(c)))
        {
            // Only the software codec names are listed here. The hardware choice for the selected
            // codec goes into the separate encoder-device picker.
            VideoCodecCombo.Items.Add(OptionLabels.CreateChoice(codec));
        }
    }

    /// <summary>
    /// Gets the configuration model supplied by the panel as the view's data context.
    /// </summary>
    private ModuleModel? Model => this.DataContext as ModuleModel;

    /// <summary>
    /// Gets or sets the device enumerator used to list audio inputs and enumerate
    /// visible windows. Supplied by the host.
    /// </summary>
    public IDeviceEnumerator? DeviceEnumerator { get; set; }

    /// <summary>
    /// Gets or sets the application service used to resolve the ffmpeg
    /// for hardware-encoder probing.
    /// </summary>
    public IAppService? AppService { get; set; }

    /// <summary>
    /// Gets or sets the cached discovery of video capture devices offered when a
    /// hardware encoder is selected.
    /// </summary>
    public HardwareVideoDeviceProbe? VideoDeviceProbe { get; set; }

    /// <summary>
    /// Writes every text value back to the model on teardown as a safety net for fields
    /// whose <c>LostFocus</c> never fired (e.g. the view was closed mid-edit).
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (this.Model is null)
        {
            return;
        }

        // Unlike the per-field handlers, teardown does not check the loaded flag. Each key is
        // rewritten from whatever the controls hold at that moment.
        this.Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? string.Empty);
        this.Model.SetConfig("CaptureTarget", SelectedContent(TargetCombo) ?? "desktop");
        this.Model.SetConfig("CaptureEngine", SelectedContent(EngineCombo) ?? "auto");
        this.Model.SetConfig("Framerate", FramerateBox.Text ?? string.Empty);
        this.Model.SetConfig("WindowTitle", WindowTitleBox.Text ?? string.Empty);
        // Falls back to "0" when no monitor item is selected, so an index is always written.
        this.Model.SetConfig("MonitorIndex", SelectedMonitorIndex());
        // Region values go through the same helper as the region boxes, which keeps the four keys
        // in step.
        this.WriteRegion();
        this.Model.SetConfig("VideoBitrate", VideoBitrateBox.Text ?? string.Empty);
        this.Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(EncoderDeviceCombo));
        this.Model.SetConfig("Gop", GopBox.Text ?? string.Empty);
        this.Model.SetConfig("AudioBitrate", AudioBitrateBox.Text ?? string.Empty);
        this.Model.SetConfig("OutputUrl", OutputUrlBox.Text ?? string.Empty);
        this.Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? string.Empty);
    }

    /// <summary>
    /// Enumerates the host's audio devices and populates both pickers, preselecting the
    /// saved devices and keeping them even when they are no longer present.
    /// </summary>
    private void RefreshAudioDevices()
    {
        // The saved values are read before the map is cleared. They are needed to preselect
        // entries and to carry over devices that are no longer listed.
        string saved = this.Model?.GetConfig("AudioDevice", string.Empty) ?? string.Empty;
        string saved2 = this.Model?.GetConfig("AudioDevice2", string.Empty) ?? string.Empty;

        // Enumeration may fail or yield nothing; the pickers then hold only their
        // "none" item plus the saved devices, if any.
        List<DeviceInfo> available = new();
        try
        {
            if (this.DeviceEnumerator is not null)
            {
                // The list stays empty when there is no enumerator, the same as when enumeration
                // throws.
                available.AddRange(this.DeviceEnumerator.GetAudioDevices());
            }
        }
        catch
        {
            // Leave the list to the saved value below.
        }

        // The map is rebuilt from scratch on each refresh, so stale display names from an earlier
        // enumeration do not linger.
        this._audioDevicePaths.Clear();

        // The empty identifier is the leading "None" choice each picker starts with.
        this._audioDevicePaths[NoneItem] = string.Empty;
        foreach (DeviceInfo device in available)
        {
            // The display name is the map key and the device identifier is the value. Only the key
            // has to be unique, so two devices may share a friendly name.
            string name = device.Name;

            // A listing may carry duplicate friendly names; suffix the later ones so
            // both stay selectable and the saved device resolves unambiguously.
            int duplicate = 2;
            // For example, three devices named "Mic" become "Mic", "Mic (2)" and "Mic (3)". The
            // counter restarts at 2 for each device.
            while (this._audioDevicePaths.ContainsKey(name))
            {
                name = $"{device.Name} ({duplicate++})";
            }

            // Assigned by key, so a later device can never replace an earlier one under the same
            // display name.
            this._audioDevicePaths[name] = device.DevicePath;
        }

        // This runs after the live devices are added, so a saved identifier is carried over only
        // when no listed device already has it. Both saved values are checked against the same
        // map.
        this.AddDisconnectedDevice(saved);
        this.AddDisconnectedDevice(saved2);
        // Both pickers are filled from the same finished map. They offer identical choices and
        // differ only in what is preselected.
        FillCombo(AudioDeviceCombo, this._audioDevicePaths, saved);
        FillCombo(AudioDevice2Combo, this._audioDevicePaths, saved2);

        // Show the hint on Windows when no loopback device is detected.
        bool hasLoopback = this._audioDevicePaths.Keys
            .Any(n => LoopbackMarkers.Any(marker => n.Contains(marker, StringComparison.OrdinalIgnoreCase)));
        // The hint is shown only on Windows. It appears there whenever no name contains a loopback
        // marker, and that includes the case where enumeration failed.
        LoopbackHint.IsVisible = !hasLoopback && OperatingSystem.IsWindows();
    }

    /// <summary>
    /// Carries a saved device that is no longer in the running-device list over as a
    /// real entry, so the next save preserves the selection instead of erasing it.
    /// </summary>
    /// <param name="path">The saved device identifier; empty means none.</param>
    private void AddDisconnectedDevice(string path)
    {
        // The check is against identifiers, not display names. A saved device that is still
        // present keeps its friendly name rather than appearing twice.
        if (string.IsNullOrEmpty(path) || this._audioDevicePaths.Values.Contains(path))
        {
            return;
        }

        // With no friendly name known, the identifier is both the label and the tag, so saving
        // writes back the same identifier.
        this._audioDevicePaths[path] = path;
    }

    /// <summary>
    /// Fills a picker's items from a display name to device identifier map and preselects
    /// the matching entry.
    /// </summary>
    /// <param name="combo">The device picker to populate.</param>
    /// <param name="devices">The display name to device identifier map.</param>
    /// <param name="selected">The value to preselect.</param>
    private static void FillCombo(ComboBox combo, Dictionary<string, string> devices, string selected)
    {
        // Clearing the items can change the selection. That change is only persisted once the view
        // has loaded.
        combo.Items.Clear();
        foreach (KeyValuePair<string, string> device in devices)
        {
            // The tag holds the identifier, so reading the selection back never depends on the
            // possibly suffixed label.
            combo.Items.Add(new ComboBoxItem { Content = device.Key, Tag = device.Value });
        }

        // Matching uses the value read from each item, case-insensitively. With no match the
        // picker falls back to its first entry, the "none" item.
        SelectCombo(combo, selected);
    }

    /// <summary>
    /// Persists the first audio device when the picker changes.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private void AudioDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        // When nothing is selected this writes an empty identifier, the same value the "none"
        // entry carries.
        this.Model.SetConfig("AudioDevice", SelectedDevicePath(AudioDeviceCombo));
    }

    /// <summary>
    /// Persists the second audio device when its picker changes.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private void AudioDevice2Combo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("AudioDevice2", SelectedDevicePath(AudioDevice2Combo));
    }

    /// <summary>
    /// Returns the device identifier of a picker's selected item, or empty when there is
    /// none (the leading "None" entry carries an empty tag).
    /// </summary>
    /// <param name="combo">The device picker.</param>
    /// <returns>The selected device identifier.</returns>
    private static string SelectedDevicePath(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    /// <summary>
    /// Lists the host's displays by 0-based index, restoring the saved monitor index.
    /// </summary>
    private void RefreshMonitors()
    {
        // "0" is used both when no model is bound and when the key is absent.
        string saved = this.Model?.GetConfig("MonitorIndex", "0") ?? "0";

        this.MonitorCombo.Items.Clear();
        // There is no screen list when the view is not hosted in a Window. The count is then 0 and
        // the loop is skipped.
        Screens? screens = (TopLevel.GetTopLevel(this) as Window)?.Screens;
        int count = screens?.ScreenCount ?? 0;
        for (int i = 0; i < count; i++)
        {
            // The count is above zero only when the screen list exists, so the list is never read
            // when it is missing.
            PixelRect bounds = screens!.All[i].Bounds;
            // For example, a 1920 by 1080 display at index 1 reads "1 — 1920×1080". The index is
            // stored as the tag.
            string label = $"{i} — {bounds.Width}×{bounds.Height}";
            if (screens.All[i].IsPrimary)
            {
                label += "  (" + Localization.Get("captureMonitorPrimary", "primary") + ")";
            }

            this.MonitorCombo.Items.Add(new ComboBoxItem { Content = label, Tag = i.ToString() });
        }

        // No screens enumerated: keep the saved index as an item.
        if (this.MonitorCombo.Items.Count == 0)
        {
            // Without this item, the saved index would be replaced by "0" on the next save.
            this.MonitorCombo.Items.Add(new ComboBoxItem { Content = saved, Tag = saved });
        }

        foreach (object? it in this.MonitorCombo.Items)
        {
            // Tags are compared with exact string equality, so a saved value only matches an index
            // written in the same form.
            if (it is ComboBoxItem item && (string?)item.Tag == saved)
            {
                this.MonitorCombo.SelectedItem = item;
                break;
            }
        }

        if (this.MonitorCombo.SelectedItem is null)
        {
            // The list always has at least one item here, so index 0 exists.
            this.MonitorCombo.SelectedIndex = 0;
        }
    }

    private string SelectedMonitorIndex() =>
        (this.MonitorCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "0";

    /// <summary>
    /// Persists the selected monitor and prefills the region fields from its bounds.
    /// </summary>
    private void MonitorCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        string index = this.SelectedMonitorIndex();
        this.Model.SetConfig("MonitorIndex", index);

        // A non-numeric index, such as a saved value carried over as-is, skips the region prefill.
        if (int.TryParse(index, out int i))
        {
            Screens? screens = (TopLevel.GetTopLevel(this) as Window)?.Screens;
            // Bounds are checked because the saved index may refer to a display that is no longer
            // connected.
            if (screens is not null && i >= 0 && i < screens.ScreenCount)
            {
                PixelRect bounds = screens.All[i].Bounds;
                // This overwrites any region the user typed, using the monitor's own rectangle.
                this.RegionXBox.Text = bounds.X.ToString();
                this.RegionYBox.Text = bounds.Y.ToString();
                this.RegionWBox.Text = bounds.Width.ToString();
                this.RegionHBox.Text = bounds.Height.ToString();
                // Setting Text does not raise LostFocus, so the prefilled region is persisted
                // explicitly.
                this.WriteRegion();
            }
        }
    }

    /// <summary>
    /// Opens a flyout listing the capturable top-level windows, so the title field is
    /// filled without retyping a title.
    /// </summary>
    private void PickWindowBtn_Click(object? sender, RoutedEventArgs e)
    {
        MenuFlyout menu = new();
        List<DeviceInfo> windows = new();
        try
        {
            if (this.DeviceEnumerator is not null)
            {
                windows.AddRange(this.DeviceEnumerator.GetCapturableWindows());
            }
        }
        catch
        {
            // Leave the menu empty on failure.
        }

        // Do not offer this application's own window in the picker.
        string ownTitle = (TopLevel.GetTopLevel(this) as Window)?.Title ?? string.Empty;
        if (!string.IsNullOrEmpty(ownTitle))
        {
            // For windows, the device path holds the window title; the click handler below uses it
            // as the title too. Only an exact, case-sensitive match to this window's title is
            // removed.
            windows.RemoveAll(w => string.Equals(w.DevicePath, ownTitle, StringComparison.Ordinal));
        }

        if (windows.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Localization.Get("capturePickWindowEmpty", "No windows found"),
                IsEnabled = false,
            });
        }
        else
        {
            foreach (DeviceInfo window in windows)
            {
                // Copied into a local for each item, so every menu entry keeps its own title.
                string title = window.DevicePath;
                MenuItem item = new() { Header = window.Name };
                item.Click += (_, _) =>
                {
                    this.WindowTitleBox.Text = title;
                    // This write skips the loaded check and goes straight to the model.
                    this.Model?.SetConfig("WindowTitle", title);
                };
                menu.Items.Add(item);
            }
        }

        // If enumeration failed or found nothing, the menu still opens with one disabled entry.
        menu.ShowAt(this.PickWindowBtn);
    }

    /// <summary>
    /// Shows the target-specific source panel for the selected monitor, window or region.
    /// Desktop capture uses the whole screen and needs no extra panel.
    /// </summary>
    private void UpdateTargetPanels()
    {
        // A missing selection is treated as desktop, so all three panels are hidden.
        string target = SelectedContent(TargetCombo) ?? "desktop";
        this.WindowPanel.IsVisible = target == "window";
        this.MonitorPanel.IsVisible = target == "monitor";
        this.RegionPanel.IsVisible = target == "region";
    }

    /// <summary>
    /// Persists the selected capture target and shows its fields.
    /// </summary>
    private void TargetCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // The panels are updated before the guard, so they follow the picker even while the view
        // is loading.
        this.UpdateTargetPanels();
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("CaptureTarget", SelectedContent(TargetCombo) ?? "desktop");
    }

    /// <summary>
    /// Persists the selected capture engine.
    /// </summary>
    private void EngineCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("CaptureEngine", SelectedContent(EngineCombo) ?? "auto");
    }

    /// <summary>
    /// Persists the newly selected codec, then lists the hardware encoders this host can
    /// use for it.
    /// </summary>
    private async void VideoCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        string codec = VideoHardwareForm.SelectedCodec(VideoCodecCombo);
        // An empty codec name is replaced by "H264 Veryfast" before saving, so the key is never
        // stored empty.
        this.Model.SetConfig("VideoCodec", codec.Length > 0 ? codec : "H264 Veryfast");

        // The encoder list is filled only after the codec is saved. Its preselection uses the
        // encoder already stored, and ffmpeg is found from the path currently typed.
        await VideoHardwareForm.PopulateDevicesAsync(
            EncoderDeviceCombo,
            EncoderDevicePanel,
            codec,
            this.Model.GetConfig("EncoderDevice", string.Empty),
            FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, this.AppService),
            this.VideoDeviceProbe);
    }

    /// <summary>
    /// Persists the selected hardware encoder.
    /// </summary>
    private void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(EncoderDeviceCombo));
    }

    /// <summary>
    /// Persists the selected audio codec immediately.
    /// </summary>
    private void AudioCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("AudioCodec", SelectedContent(AudioCodecCombo) ?? "aac");
    }

    /// <summary>
    /// Persists the "Include cursor" toggle.
    /// </summary>
    private void DrawMouseCheck_Changed(object? sender, RoutedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        // Booleans are stored as the lowercase strings "true" and "false". A null, indeterminate
        // state counts as false.
        this.Model.SetConfig("DrawMouse", this.DrawMouseCheck.IsChecked == true ? "true" : "false");
    }

    /// <summary>
    /// Persists the "Region border" toggle.
    /// </summary>
    private void ShowBorderCheck_Changed(object? sender, RoutedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("ShowRegionBorder", this.ShowBorderCheck.IsChecked == true ? "true" : "false");
    }

    /// <summary>Persists the processing-application path field when it loses focus.</summary>
    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("ProcessingAppPath", SoftwarePathBox.Text);

    /// <summary>Persists the framerate field when it loses focus.</summary>
    private void FramerateBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("Framerate", FramerateBox.Text);

    /// <summary>Persists the window-title field when it loses focus.</summary>
    private void WindowTitleBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("WindowTitle", WindowTitleBox.Text);

    /// <summary>Persists the video-bitrate field when it loses focus.</summary>
    private void VideoBitrateBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("VideoBitrate", VideoBitrateBox.Text);

    /// <summary>Persists the GOP field when it loses focus.</summary>
    private void GopBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("Gop", GopBox.Text);

    /// <summary>Persists the audio-bitrate field when it loses focus.</summary>
    private void AudioBitrateBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("AudioBitrate", AudioBitrateBox.Text);

    /// <summary>Persists the output field when it loses focus.</summary>
    private void OutputUrlBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("OutputUrl", OutputUrlBox.Text);

    /// <summary>Persists the custom-arguments field when it loses focus.</summary>
    private void CustomArgsBox_LostFocus(object? sender, RoutedEventArgs? e) =>
        this.Write("CustomArgs", CustomArgsBox.Text);

    /// <summary>
    /// Persists the four region fields (shared handler for X/Y/W/H).
    /// </summary>
    private void RegionBox_LostFocus(object? sender, RoutedEventArgs? e)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        // All four region keys are written together, whichever box lost focus.
        this.WriteRegion();
    }

    /// <summary>
    /// Writes the X/Y/W/H boxes back under the <c>Region{X,Y,Width,Height}</c> keys.
    /// </summary>
    private void WriteRegion()
    {
        // Only the model is checked here, not the loaded flag, because teardown and monitor
        // prefill call this too.
        if (this.Model is null)
        {
            return;
        }

        this.Model.SetConfig("RegionX", this.RegionXBox.Text ?? string.Empty);
        this.Model.SetConfig("RegionY", this.RegionYBox.Text ?? string.Empty);
        this.Model.SetConfig("RegionWidth", this.RegionWBox.Text ?? string.Empty);
        this.Model.SetConfig("RegionHeight", this.RegionHBox.Text ?? string.Empty);
    }

    /// <summary>
    /// Central field write-back: no-op until the view has loaded and a model is bound.
    /// </summary>
    /// <param name="key">The configuration key the field maps to.</param>
    /// <param name="value">The field's current text.</param>
    private void Write(string key, string? value)
    {
        if (!this._loaded || this.Model is null)
        {
            return;
        }

        // A null text is stored as an empty string, never as a missing key.
        this.Model.SetConfig(key, value ?? string.Empty);
    }

    /// <summary>
    /// Opens a file picker for the processing executable and records the chosen path.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        IStorageProvider provider = topLevel.StorageProvider;

        // Executables have no extension on macOS/Linux, hence the "*" pattern.
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiExecutables", "Executables"))
                {
                    // "*.exe" suits Windows. "*" lets the extension-less executables of other
                    // platforms be picked.
                    Patterns = new[] { "*.exe", "*" },
                },
            },
        });

        // A cancelled picker returns no files, and the current path is then left as it is.
        if (files.Count > 0)
        {
            // The local file-system path is stored, not the URI form.
            this.SoftwarePathBox.Text = files[0].Path.LocalPath;
            this.Model?.SetConfig("ProcessingAppPath", this.SoftwarePathBox.Text ?? string.Empty);
        }
    }

    /// <summary>
    /// Returns the value of the combo's selected item.
    /// </summary>
    /// <param name="combo">The combo box to read.</param>
    /// <returns>The selected value.</returns>
    private static string SelectedContent(ComboBox combo) => OptionLabels.Value(combo.SelectedItem);

    /// <summary>
    /// Selects the combo item whose value matches <paramref name="value"/>; when nothing
    /// matches and nothing is selected, selects the first item.
    /// </summary>
    /// <param name="combo">The combo box to update.</param>
    /// <param name="value">The value to select (matched case-insensitively).</param>
    private static void SelectCombo(ComboBox combo, string value)
    {
        foreach (object? it in combo.Items)
        {
            // Case-insensitive, so saved values differing only in case from an item still select
            // it.
            if (it is ComboBoxItem item && string.Equals(OptionLabels.Value(item), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // Nothing matched: fall back to the first item when nothing is selected.
        if (combo.SelectedItem is null && combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }
}
