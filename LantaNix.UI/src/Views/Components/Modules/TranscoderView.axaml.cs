/*
 * Edits a transcoder module's settings held as string config keys on the bound ModuleModel,
 * covering input, hardware acceleration, filters and a list of transcode profile rows. Single
 * fields are written live through Write once the view is loaded, and FlushDraftFields writes every
 * field again on unload. Profiles live in an observable collection and are stored as one JSON
 * array under "Profiles" whenever the collection or a row changes. Decoder and encoder device
 * lists are filled asynchronously from probes. A refresh counter and a populating flag stop stale
 * refreshes and programmatic selection changes from writing config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules;

public partial class TranscoderView : UserControl
{
    /// <summary>
    /// Bound to ProfilesList in the constructor, so adding or removing rows here updates the list
    /// on screen and raises OnProfilesChanged.
    /// </summary>
    private readonly ObservableCollection<TranscodeProfileRow> _profiles = [];
    /// <summary>
    /// Codec names offered to new rows; starts unprobed and is narrowed by
    /// RefreshProfileCodecsAsync once a live encoder probe has run.
    /// </summary>
    private IReadOnlyList<string> _availableCodecs = VideoCodecCatalog.DisplayNamesForCurrentPlatform(true, true);
    /// <summary>
    /// Gates Write and the selection handlers so that filling controls from the model during load
    /// does not write the same values back.
    /// </summary>
    private bool _loaded = false;
    /// <summary>
    /// True while the decoder device combo is being repopulated, so
    /// HwAccelDeviceCombo_SelectionChanged ignores the selections that repopulation causes.
    /// </summary>
    private bool _populatingDecoderDevices;
    /// <summary>
    /// Incremented for each decoder device refresh and on unload; a refresh whose captured id no
    /// longer matches is treated as superseded.
    /// </summary>
    private int _decoderDeviceRefreshId;
    private int _templateReloadVersion;
    /// <summary>
    /// Set only when the controls hold values worth persisting; PersistProfiles and
    /// FlushDraftFields do nothing while it is false.
    /// </summary>
    private bool _draftFieldsReady;
    private ModuleModel? _templateObservedModel;

    public IAppService? AppService { get; set; }

    public HardwareDecodeProbe? DecoderProbe { get; set; }

    public EncoderProbe? EncoderProbe { get; set; }

    public HardwareVideoDeviceProbe? VideoDeviceProbe { get; set; }

    internal Func<Task>? InitializationGateForTests { get; set; }

    public TranscoderView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);

        CheckInputBtn.Click += CheckInputBtn_Click;
        CheckHwAccelBtn.Click += CheckHwAccelBtn_Click;
        // The picker writes the chosen address through Write, so a pick made before the view has
        // loaded is not stored.
        LocalAddressPicker.Attach(PickInterfaceBtn, InputInterfaceBox, ip => Write("InputInterfaceAddress", ip));
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;

        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
        AddProfileBtn.Click += (_, _) => AddProfile(new TranscodeProfileRow());
        ProfilesList.ItemsSource = _profiles;
        // Subscribed after ItemsSource is set; LoadProfiles detaches and reattaches this handler
        // around bulk loads.
        _profiles.CollectionChanged += OnProfilesChanged;
        // The flyout is built once, from the static preset and ladder tables.
        BuildPresetMenu();
    }

    private void CheckInputBtn_Click(object? sender, RoutedEventArgs e) => OnCheckInputClick(sender, e);

    private ModuleModel? Model => DataContext as ModuleModel;

    private async void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        // Published before awaiting so callers can await Initialization while the load is still
        // running.
        Initialization = ReloadTemplateValuesAsync();
        await Initialization;
    }

    public Task Initialization { get; private set; } = Task.CompletedTask;

    public Task ReloadTemplateValuesAsync()
    {
        var task = Task.CompletedTask;
        // A view that has already loaded gets a completed task instead of a second load, so
        // repeated calls do not overwrite edits made on screen.
        if (_loaded)
        {
            return task;
        }

        task = LoadFromModelAsync();
        Initialization = task;
        return task;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        // Counters are bumped before the flush so that async device refreshes still running see a
        // changed id and stop writing into the combos.
        DetachTemplateStatus();
        _templateReloadVersion++;
        _decoderDeviceRefreshId++;
        // Flush must run before _loaded is cleared: FlushDraftFields writes the device selections
        // only while _loaded is still true.
        FlushDraftFields();
        _loaded = false;
        _draftFieldsReady = false;
    }

    private void FlushDraftFields()
    {
        if (Model is null || !_draftFieldsReady)
        {
            return;
        }

        // Writes go straight to SetConfig because Write would skip them once _loaded is false; an
        // empty text box is stored as "".
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        Model.SetConfig("InputStreamLink", InputStreamBox.Text ?? "");
        Model.SetConfig("InputInterfaceAddress", InputInterfaceBox.Text ?? "");
        Model.SetConfig("InputStreamType", SelectedContent(InputTypeCombo) ?? "Auto");Model.SetConfig("StreamLatency", LatencyBox.Text ?? "");
        // The previous accelerator is read before the new one is written, so the comparison below
        // sees the stored value.
        var previous = Model.GetConfig("HwAccel", "none");
                        var hwAccel = SelectedHardwareAcceleration();

                Model.SetConfig("HwAccel", hwAccel);
                // While loaded, the device combos hold live choices for the current accelerator.
                // Otherwise, if the accelerator differs from the stored one, for example "none"
                // stored and another selected, the stored device is cleared.
                if (_loaded)
                {
                    Model.SetConfig("HwAccelDevice", SelectedDecoderDevice());
                    Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(EncoderDeviceCombo));
                }
                else if (previous != SelectedHardwareAcceleration())
                {
                    // Do not preserve a model-load device that belonged to another accelerator.
                    Model.SetConfig("HwAccelDevice", "");
                }
        Model.SetConfig("Deinterlace", SelectedContent(DeinterlaceCombo) ?? "Disable");
        Model.SetConfig("EnableDenoise", (DenoiseCheck.IsChecked ?? false) ? "true" : "false");
        Model.SetConfig("AudioTrack", AudioTrackBox.Text ?? "auto");
        Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? "");
        // Profiles are serialized last, under the same _draftFieldsReady guard as the fields
        // above.
        PersistProfiles();
    }

    // ----------------- profiles -----------------

    private void LoadProfiles(string json)
    {
        // Unhooked during the bulk load so that each Add does not trigger a JSON write and a
        // device refresh.
        _profiles.CollectionChanged -= OnProfilesChanged;
        foreach (var p in _profiles) p.PropertyChanged -= OnRowChanged;
        _profiles.Clear();

        List<ProfileDto>? list = null;
        try
        {
            // Blank text or JSON that fails to parse both end up as an empty list, so the view
            // shows no profiles instead of throwing.
            if (!string.IsNullOrWhiteSpace(json))
                list = System.Text.Json.JsonSerializer.Deserialize<List<ProfileDto>>(json, JsonOptions);
        }
        catch { list = null; }

        foreach (var dto in list ?? [])
        {
            var row = TranscodeProfileRow.From(dto);
            // Each row is hooked by hand here because OnProfilesChanged is unhooked while the rows
            // are added.
            row.PropertyChanged += OnRowChanged;
            _profiles.Add(row);
        }
        _profiles.CollectionChanged += OnProfilesChanged;
        UpdateEmptyHint();
    }

    private void OnProfilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Keeps row change handlers in step with collection membership, so removed rows stop
        // persisting edits.
        if (e.NewItems is not null) foreach (TranscodeProfileRow p in e.NewItems) p.PropertyChanged += OnRowChanged;
        if (e.OldItems is not null) foreach (TranscodeProfileRow p in e.OldItems) p.PropertyChanged -= OnRowChanged;
        PersistProfiles();
        UpdateEmptyHint();
        UpdateHardwareAccelerationUi();
        // Fire-and-forget; the encoder device list depends on which hardware codecs the profiles
        // now use.
        _ = RefreshEncoderDeviceUiAsync();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Row edits made before the draft is ready are neither saved nor used to refresh the
        // hardware UI.
        if (!_draftFieldsReady) return;
        PersistProfiles();
        UpdateHardwareAccelerationUi();
        // Only a codec change can alter which encoder devices apply, so other row edits skip the
        // device refresh.
        if (e.PropertyName == nameof(TranscodeProfileRow.VideoCodec)) _ = RefreshEncoderDeviceUiAsync();
    }

    /// <summary>Drops encoders that fail a live probe, per profile and auto-codec dropdown.</summary>
    private async Task RefreshProfileCodecsAsync()
    {
        // Starts from the full list. Only hardware names whose encoder the probe reported as
        // failing are removed; a name missing from the verdicts stays.
        var names = VideoCodecCatalog.DisplayNamesForCurrentPlatform(true, true).ToList();
        var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
        if (EncoderProbe is not null && File.Exists(ffmpeg))
        {
            try
            {
                var verdicts = await EncoderProbe.ProbeAsync(ffmpeg, VideoCodecCatalog.HardwareEncoders);
                // Only names for encoders the build actually reported but failed.
                names.RemoveAll(n => VideoCodecCatalog.IsHardware(n)
                    && verdicts.TryGetValue(VideoCodecCatalog.Resolve(n).Encoder, out var ok) && !ok);
            }
            catch { /* lists stay unprobed */ }
        }
        _availableCodecs = names;
        // Pushed to every existing row as well as stored for rows added later.
        foreach (var p in _profiles) p.SetCodecs(names);
    }

    private async Task RefreshEncoderDeviceUiAsync()
    {
        if (Model is null) return;
        // The first profile with a hardware codec decides which encoder devices are listed. With
        // no hardware codec in any profile, "H264 Veryfast" is used in its place.
        var selectedProfile = _profiles.Select(p => p.VideoCodec).FirstOrDefault(VideoCodecCatalog.IsHardware)
                              ?? "H264 Veryfast";
        await VideoHardwareForm.PopulateDevicesAsync(EncoderDeviceCombo, EncoderDevicePanel, selectedProfile,
            Model.GetConfig("EncoderDevice", ""), FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService),
            VideoDeviceProbe);
    }

    private async Task RefreshDecoderDeviceUiAsync(string? saved)
    {
        var method = SelectedHardwareAcceleration();
        // Captured before the await. If the user picks another accelerator, or another refresh
        // starts, the callback below turns false and the late result is dropped.
        var refreshId = ++_decoderDeviceRefreshId;
        var normalized = HardwareAccelerationCatalog.NormalizeDevice(saved);

        // The device panel is shown only for accelerators that accept an explicit device.
        HwAccelDevicePanel.IsVisible = HardwareAccelerationCatalog.SupportsExplicitDevice(method);
        _populatingDecoderDevices = true;
        try
        {
            await VideoHardwareForm.PopulateDecoderDevicesAsync(
                HwAccelDeviceCombo,
                HwAccelDevicePanel,
                method,
                normalized,
                FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService),
                VideoDeviceProbe,
                () => refreshId == _decoderDeviceRefreshId
                    && string.Equals(method, SelectedHardwareAcceleration(), StringComparison.Ordinal));
        }
        finally
        {
            // Only the newest refresh clears the flag. If refresh 1 finishes after refresh 2 has
            // started, 1 != 2 and the flag stays true while refresh 2 fills the combo.
            if (refreshId == _decoderDeviceRefreshId) _populatingDecoderDevices = false;
        }
    }

    private void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model is null) return;
        // Written directly instead of through Write, with the same loaded and model checks.
        Model.SetConfig("EncoderDevice", VideoHardwareForm.SelectedTag(EncoderDeviceCombo));
    }

    private void HwAccelDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || _populatingDecoderDevices) return;
        Write("HwAccelDevice", SelectedDecoderDevice());
        // The shown probe status is cleared because any result on screen belonged to the device
        // selected before.
        FormProbe.Show(HwAccelProbeStatus, "");
        UpdateHardwareAccelerationUi();
    }

    private void PersistProfiles()
    {
        if (Model is null || !_draftFieldsReady) return;
        // Every row is serialized in list order into one JSON array, replacing the whole stored
        // value.
        var dtos = _profiles.Select(r => r.ToDto()).ToList();
        Model.SetConfig("Profiles", System.Text.Json.JsonSerializer.Serialize(dtos, JsonOptions));
    }

    private void UpdateEmptyHint() => NoProfilesHint.IsVisible = _profiles.Count == 0;

    private void AddProfile(TranscodeProfileRow row)
    {
        row.SetCodecs(_availableCodecs);
        row.PropertyChanged += OnRowChanged;
        _profiles.Add(row);
        UpdateEmptyHint();
    }

    private void RemoveProfile_Click(object? sender, RoutedEventArgs e)
    {
        // Each remove button carries its row in Tag; any other sender is ignored.
        if (sender is Button { Tag: TranscodeProfileRow row })
        {
            row.PropertyChanged -= OnRowChanged;
            _profiles.Remove(row);
            UpdateEmptyHint();
        }
    }

    private void BuildPresetMenu()
    {
        var flyout = new MenuFlyout();
        // Presets add a single row; ladders below the separator add several rows, one AddProfile
        // call each.
        foreach (var (name, factory) in TranscodeProfileRow.Presets)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => AddProfile(factory());
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new Separator());
        foreach (var (name, factory) in TranscodeProfileRow.Ladders)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => { foreach (var row in factory()) AddProfile(row); };
            flyout.Items.Add(item);
        }
        AddPresetBtn.Flyout = flyout;
    }

    // ----------------- live writers -----------------

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("ProcessingAppPath", SoftwarePathBox.Text);

    /// <summary>
    /// Text fields persist on focus loss, not on each keystroke.
    /// </summary>
    private void InputStreamBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("InputStreamLink", InputStreamBox.Text);

    private void InputInterfaceBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("InputInterfaceAddress", InputInterfaceBox.Text);

    private void LatencyBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("StreamLatency", LatencyBox.Text);

    private void AudioTrackBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("AudioTrack", AudioTrackBox.Text);

    private void CustomArgsBox_LostFocus(object? sender, RoutedEventArgs e)
        => Write("CustomArgs", CustomArgsBox.Text);

    private void InputTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => Write("InputStreamType", SelectedContent(InputTypeCombo) ?? "Auto");

    private async void HwAccelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The device list is rebuilt for the new accelerator with the current device as the
        // preferred choice. The device is read again afterwards because the new list may not
        // contain it.
        Write("HwAccel", SelectedHardwareAcceleration());
        if (_loaded)
        {
            var selectedDevice = SelectedDecoderDevice();
            await RefreshDecoderDeviceUiAsync(selectedDevice);
            Write("HwAccelDevice", SelectedDecoderDevice());
        }

        UpdateHardwareAccelerationUi();
        // The cached result is looked up for the new accelerator and device pair.
        ShowCachedHardwareAccelerationResult();
    }

    private void DeinterlaceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        Write("Deinterlace", SelectedContent(DeinterlaceCombo) ?? "Disable");
        UpdateHardwareAccelerationUi();
    }

    private void DenoiseCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Write("EnableDenoise", (DenoiseCheck.IsChecked ?? false) ? "true" : "false");
        UpdateHardwareAccelerationUi();
    }

    /// <summary>
    /// Probes whether the selected FFmpeg build can open a minimal stream with the
    /// chosen hardware accelerator.
    /// </summary>
    private void CheckHwAccelBtn_Click(object? sender, RoutedEventArgs e) => OnCheckHwAccelClick(sender, e);

    private void Write(string key, string value)
    {
        // Before load, or without a model, writes are dropped; a null value is stored as "".
        if (!_loaded || Model is null) return;
        Model.SetConfig(key, value ?? "");
    }

    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
            AllowMultiple = false
        });

        // A cancelled picker returns no files and nothing changes.
        if (files.Count > 0)
        {
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            // Stored at once through Model directly, without the _loaded check that Write applies.
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    private static string? SelectedContent(ComboBox combo) => OptionLabels.Value(combo.SelectedItem);

    private string SelectedHardwareAcceleration()
        => HardwareAccelerationCatalog.NormalizeKey((HwAccelCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString());

    /// <summary>
    /// Accelerators without explicit device support always report "", so no device from another
    /// method is kept.
    /// </summary>
    private string SelectedDecoderDevice()
        => HardwareAccelerationCatalog.SupportsExplicitDevice(SelectedHardwareAcceleration())
            ? HardwareAccelerationCatalog.NormalizeDevice(VideoHardwareForm.SelectedTag(HwAccelDeviceCombo))
            : "";

    private void PopulateHardwareAccelerationOptions(string? savedValue)
    {
        HwAccelCombo.Items.Clear();

        // The list is cleared and rebuilt from the current platform's options, labelled through
        // Localization with fallbacks.
        foreach (var option in HardwareAccelerationCatalog.ForCurrentPlatform())
        {
            HwAccelCombo.Items.Add(new ComboBoxItem
            {
                Tag = option.Key,
                Content = Localization.Get(option.ResourceKey, option.FallbackLabel)
            });
        }

        var normalized = HardwareAccelerationCatalog.NormalizeKey(savedValue);
        // A saved accelerator that is known but belongs to another platform gets an extra item
        // tagged "other OS", so it can still be selected and is not silently replaced.
        if (HardwareAccelerationCatalog.IsKnown(savedValue)
            && !HardwareAccelerationCatalog.IsAvailableOnPlatform(normalized, HardwareAccelerationCatalog.CurrentPlatform))
        {
            HwAccelCombo.Items.Add(new ComboBoxItem
            {
                Tag = normalized,
                Content = $"{normalized} ({Localization.Get("transcoderHwWrongPlatformShort", "other OS")})"
            });
        }
    }

    private void SelectHardwareAcceleration(string value)
    {
        var normalized = HardwareAccelerationCatalog.NormalizeKey(value);
        // Tags are matched case-insensitively against the normalized key; with no match the first
        // option is chosen.
        foreach (var item in HwAccelCombo.Items)
        {
            if (item is ComboBoxItem comboItem
                && comboItem.Tag is not null
                && string.Equals(comboItem.Tag.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                HwAccelCombo.SelectedItem = comboItem;
                return;
            }
        }

        HwAccelCombo.SelectedIndex = 0;
    }

    /// <summary>Shows the remembered outcome of the last live FFmpeg probe, if any.</summary>
    private void ShowCachedHardwareAccelerationResult()
    {
        var method = SelectedHardwareAcceleration();
        // With no accelerator or no probe there is nothing to report, so the status is cleared.
        if (method == "none" || DecoderProbe is null)
        {
            FormProbe.Show(HwAccelProbeStatus, "");
            return;
        }

        var device = SelectedDecoderDevice();
        // Results are cached per accelerator and device pair, so switching devices can show a
        // different outcome.
        var cached = DecoderProbe.GetCached(method, device);
        if (cached is null)
        {
            // The null state shows this message as neither success nor failure.
            FormProbe.Show(HwAccelProbeStatus,
                Localization.Get("transcoderHwNotChecked", "Not checked on this machine"), null);
            return;
        }

        // A failed probe shows its error text after the localized message.
        FormProbe.Show(HwAccelProbeStatus,
            cached.Available
                ? Localization.Get("transcoderHwAvailable", "Hardware decoder is available")
                : $"{Localization.Get("transcoderHwUnavailable", "Hardware decoder is unavailable")}: {cached.Error}",
            cached.Available);
    }
}
