/*
 * Backs the transcoder form's hardware-decoder and input-stream check buttons, validates and
 * commits the edited draft, and loads the form from the module's stored config. Both check
 * handlers resolve the ffmpeg path from the software path box and report their results through
 * FormProbe into a status control. CommitDraftAsync waits for Initialization, validates the
 * visible, enabled fields inside the enclosing module card, and throws before anything is flushed
 * if any field is invalid. LoadFromModelAsync fills the fields synchronously, then runs several
 * async refreshes, and stops early whenever a newer load has started.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.BuiltIn.Transcoder.Templates;
using LantaNix.Core.Services;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.UI.Views.Components.Modules;

public partial class TranscoderView : UserControl
{
    /// <summary>
    /// Plain settings bag for one output profile; Enabled, QualityLevel (23) and Gop (50) keep
    /// these defaults whenever their setters are not called.
    /// </summary>
    internal sealed class ProfileDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public bool Enabled { get; set; } = true;
        public string Container { get; set; }
        public string Resolution { get; set; }
        public int CustomWidth { get; set; }
        public int CustomHeight { get; set; }
        public string Fps { get; set; }
        public string VideoCodec { get; set; }
        public string EncoderDevice { get; set; }
        public string RateMode { get; set; }
        public string VideoBitrate { get; set; }
        public int QualityLevel { get; set; } = 23;
        public int Gop { get; set; } = 50;
        public string AudioCodec { get; set; }
        public string AudioBitrate { get; set; }
        public int AudioChannels { get; set; }
        public int AudioSampleRate { get; set; }
    }

    private async void OnCheckHwAccelClick(object? sender, RoutedEventArgs e)
    {
        var hwAccel = SelectedHardwareAcceleration();
        // "none" means no hardware acceleration is selected, so there is nothing to probe.
        if (hwAccel == "none")
            return;

        if (DecoderProbe == null)
        {
            FormProbe.Show(HwAccelProbeStatus,
                Localization.Get("transcoderHwProbeUnavailable", "Hardware check service is unavailable"), false);
            return;
        }

        var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
        var device = SelectedDecoderDevice();
        // Disabled while the probe is awaited, so a second click cannot start an overlapping
        // probe.
        CheckHwAccelBtn.IsEnabled = false;
        // Passes null instead of true or false, separating this in-progress message from the
        // success and failure results below.
        FormProbe.Show(HwAccelProbeStatus, Localization.Get("transcoderHwChecking", "Checking hardware decoder…"), null);
        try
        {
            var result = await DecoderProbe.ProbeAsync(ffmpeg, hwAccel, device, true, CancellationToken.None);
            FormProbe.Show(HwAccelProbeStatus,
                result.Available
                    ? Localization.Get("transcoderHwAvailable", "Hardware decoder is available")
                    : Localization.Get("transcoderHwUnavailable", "Hardware decoder is unavailable") + ": " + result.Error,
                result.Available);
        }
        catch (Exception ex)
        {
            FormProbe.Show(HwAccelProbeStatus, ex.Message, false);
        }
        finally
        {
            // hwAccel was captured before the await, so this uses the selection as it was at click
            // time.
            CheckHwAccelBtn.IsEnabled = hwAccel != "none";
        }
    }

    private async void OnCheckInputClick(object? sender, RoutedEventArgs e)
    {
        var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
        // A null input text is sent as an empty string.
        await FormProbe.RunCheckAsync(CheckInputBtn, ProbeStatus, ffmpeg, InputStreamBox.Text ?? "");
    }

    internal async Task CommitDraftAsync()
    {
        await Initialization;

        // Validation is limited to the nearest ancestor Border named "ModuleCard", or to this view
        // if there is none.
        Control root = this.GetVisualAncestors().OfType<Border>().FirstOrDefault(border => border.Name == "ModuleCard")
            ?? (Control)this;

        var hasErrors = false;
        // Hidden or disabled boxes are skipped, so fields that are switched off cannot block a
        // commit.
        foreach (var box in root.GetVisualDescendants().OfType<TextBox>()
                     .Where(box => box.IsEffectivelyVisible && box.IsEffectivelyEnabled))
        {
            var rule = FormFieldValidation.GetRule(box);
            if (rule == FormFieldRule.None)
                continue;
            var error = FormFieldValidation.Validate(rule, box.Text);
            if (error != null)
            {
                // Errors are set on every failing box before the throw, so the user sees all of
                // them at once.
                DataValidationErrors.SetErrors(box, new object[] { error });
                hasErrors = true;
            }
        }

        if (hasErrors)
            throw new TranscoderTemplateException("invalid-draft", null);

        // A second pass catches validation errors already set on any control, including those that
        // are not text boxes and were not set by the loop above.
        if (root.GetVisualDescendants().OfType<Control>().Any(control =>
                control.IsEffectivelyVisible && control.IsEffectivelyEnabled && DataValidationErrors.GetHasErrors(control)))
            throw new TranscoderTemplateException("invalid-draft", null);

        // Reached only when both checks pass, so an invalid draft is never flushed.
        FlushDraftFields();
        AttachTemplateStatus();
    }

    private async Task LoadFromModelAsync()
    {
        if (Model == null)
            return;

        // Each load takes a new version number; if another load starts during an await, the
        // versions no longer match and this one stops.
        var version = ++_templateReloadVersion;
        _loaded = false;
        // Marked ready again once the synchronous fills finish; _loaded becomes true only after
        // every async refresh has completed.
        _draftFieldsReady = false;

        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        InputStreamBox.Text = Model.GetConfig("InputStreamLink", "");
        InputInterfaceBox.Text = Model.GetConfig("InputInterfaceAddress", "");
        SelectCombo(InputTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
        LatencyBox.Text = Model.GetConfig("StreamLatency", "1000");

        var hwAccel = Model.GetConfig("HwAccel", "none");
        var hwAccelDevice = HardwareAccelerationCatalog.NormalizeDevice(Model.GetConfig("HwAccelDevice", ""));
        PopulateHardwareAccelerationOptions(hwAccel);
        SelectHardwareAcceleration(hwAccel);

        SelectCombo(DeinterlaceCombo, Model.GetConfig("Deinterlace", "Disable"));
        AudioTrackBox.Text = Model.GetConfig("AudioTrack", "auto");
        // Only the exact string "true" turns denoise on.
        DenoiseCheck.IsChecked = Model.GetConfig("EnableDenoise", "false") == "true";
        CustomArgsBox.Text = Model.GetConfig("CustomArgs", "");
        LoadProfiles(Model.GetConfig("Profiles", ""));
        _draftFieldsReady = true;

        // An optional test hook, awaited before the version is checked again.
        var gate = InitializationGateForTests;
        if (gate != null)
            await gate();
        if (version != _templateReloadVersion)
            return;

        await RefreshProfileCodecsAsync();
        if (version != _templateReloadVersion)
            return;

        // The stored device is used only if the stored acceleration was actually selected; if it
        // was missing from the populated options, an empty device is passed.
        await RefreshDecoderDeviceUiAsync(SelectedHardwareAcceleration() == hwAccel ? hwAccelDevice : "");
        if (version != _templateReloadVersion)
            return;

        await RefreshEncoderDeviceUiAsync();
        if (version != _templateReloadVersion)
            return;

        _loaded = true;
        UpdateHardwareAccelerationUi();
        ShowCachedHardwareAccelerationResult();
        AttachTemplateStatus();
    }
}
