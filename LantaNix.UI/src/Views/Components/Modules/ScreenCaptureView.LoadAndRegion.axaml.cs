/*
 * Fills the screen-capture form from the model's saved config when the view loads, and lets the
 * user draw a capture region on screen that is written back into the four region fields. Loading
 * reads each setting with a fallback default, refreshes the monitor and audio lists, then awaits
 * codec and encoder-device population before updating the target panels. Region picking opens a
 * picker window, waits for it to close, and copies its result into the fields before calling
 * WriteRegion.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Playout.Contracts;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LantaNix.UI.Views.Components.Modules;

public partial class ScreenCaptureView : UserControl
{
    private async void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model != null)
        {
            SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
            SelectCombo(TargetCombo, Model.GetConfig("CaptureTarget", "desktop"));
            SelectCombo(EngineCombo, Model.GetConfig("CaptureEngine", "auto"));
            FramerateBox.Text = Model.GetConfig("Framerate", "25");
            // Any stored value other than "false" checks the box, so a missing or odd value means
            // on; ShowRegionBorder below is the opposite and is checked only by "true".
            DrawMouseCheck.IsChecked = Model.GetConfig("DrawMouse", "true") != "false";

            WindowTitleBox.Text = Model.GetConfig("WindowTitle", "");
            RefreshMonitors();
            RegionXBox.Text = Model.GetConfig("RegionX", "0");
            RegionYBox.Text = Model.GetConfig("RegionY", "0");
            RegionWBox.Text = Model.GetConfig("RegionWidth", "1280");
            RegionHBox.Text = Model.GetConfig("RegionHeight", "720");
            ShowBorderCheck.IsChecked = Model.GetConfig("ShowRegionBorder", "false") == "true";
            RefreshAudioDevices();

            var savedCodec = Model.GetConfig("VideoCodec", "H264 Veryfast");
            var savedEncDevice = Model.GetConfig("EncoderDevice", "");
            // SoftwarePathBox is filled first because the ffmpeg location is resolved from its
            // text.
            var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
            await VideoHardwareForm.PopulateCodecsAsync(
                VideoCodecCombo, savedCodec, ffmpeg, EncoderProbe, includeCopy: false);
            // Devices are listed for the saved codec string, not for whatever the codec combo
            // ended up selecting.
            await VideoHardwareForm.PopulateDevicesAsync(
                EncoderDeviceCombo, EncoderDevicePanel, savedCodec, savedEncDevice,
                ffmpeg, VideoDeviceProbe);
            VideoBitrateBox.Text = Model.GetConfig("VideoBitrate", "4000k");
            GopBox.Text = Model.GetConfig("Gop", "50");
            SelectCombo(AudioCodecCombo, Model.GetConfig("AudioCodec", "aac"));
            AudioBitrateBox.Text = Model.GetConfig("AudioBitrate", "128k");
            OutputUrlBox.Text = Model.GetConfig("OutputUrl", "");
            CustomArgsBox.Text = Model.GetConfig("CustomArgs", "");
            UpdateTargetPanels();
            // Set only after both awaits finish; with no Model it stays unset.
            _loaded = true;
        }
    }

    private void PickRegionBtn_Click(object? sender, RoutedEventArgs e) => PickRegionFromScreen();

    private async void PickRegionFromScreen()
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        RegionPickerWindow? picker = null;
        try
        {
            picker = new RegionPickerWindow();
            // Pre-seed from the current fields so the user sees their existing region.
            picker.CoverAllScreens();
            // Seeding needs all four fields to parse and a positive size, so for example a width
            // of "0" opens the picker with no initial region.
            if (int.TryParse(RegionXBox.Text, out var x) &&
                int.TryParse(RegionYBox.Text, out var y) &&
                int.TryParse(RegionWBox.Text, out var w) &&
                int.TryParse(RegionHBox.Text, out var h) &&
                w > 0 && h > 0)
            {
                picker.SetInitialRegion(new Avalonia.PixelRect(x, y, w, h));
            }

            // Turns the picker's Closed event into an awaitable task; TrySetResult ignores any
            // repeat raise.
            var closed = new TaskCompletionSource();
            picker.Closed += (_, _) => closed.TrySetResult();

            picker.Show();
            picker.Activate();
            await closed.Task;
            win?.Activate();

            var result = picker.Result;
            // A null Result leaves the fields unchanged, as does a missing Model.
            if (result is { } r && Model != null)
            {
                RegionXBox.Text = r.X.ToString();
                RegionYBox.Text = r.Y.ToString();
                RegionWBox.Text = r.Width.ToString();
                RegionHBox.Text = r.Height.ToString();
                WriteRegion();
            }
        }
        catch (Exception)
        {
            // Any failure just tries to close the picker, and errors from closing are swallowed;
            // the exception is not rethrown.
            try { picker?.Close(); } catch { }
        }
    }
}
