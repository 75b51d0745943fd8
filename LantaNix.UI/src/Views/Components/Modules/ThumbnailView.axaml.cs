/*
 * Edits the thumbnail module's settings, stored as string key/value pairs on the ModuleModel found
 * in DataContext, and can grab one frame on demand to preview the framing. Loaded copies stored
 * values into the controls, with defaults, and only then turns on the write gate. From that point,
 * each focus loss or selection change saves one key through Write. Unloaded saves every field
 * again, and the browse buttons save their picked path directly. The frame grab writes a temporary
 * JPEG, shows it in the preview and deletes it.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules
{
    /// <summary>
    /// Form de configuração do módulo de thumbnails (modo single ou rolling; no rolling,
    /// com retenção em dias).
    /// Também tira a foto na hora, sem esperar o intervalo, para o operador conferir o
    /// enquadramento.
    /// </summary>
    public partial class ThumbnailView : UserControl
    {
        /// <summary>
        /// Gate for Write. It stays false until OnViewLoaded has filled every control, so selection
        /// changes raised while the form is being filled cannot overwrite stored values.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Opcional. Usado para localizar o ffmpeg quando o campo do software está vazio.
        /// </summary>
        public IAppService? AppService { get; set; }

        public ThumbnailView()
        {
            InitializeComponent();
            FormFieldValidation.AttachKnownFields(this);
            CheckInputBtn.Click += CheckInputBtn_Click;
            // Loaded must run before edits are saved, since Write ignores everything until then.
            // Unloaded saves every field again as a final pass.
            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;

            BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
            BrowseFolderBtn.Click += BrowseFolderBtn_Click;
            GrabFrameBtn.Click += GrabFrameBtn_Click;
        }

        /// <summary>Teste rápido do endereço de captura.</summary>
        private async void CheckInputBtn_Click(object? sender, RoutedEventArgs e)
        {
            var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
            await FormProbe.RunCheckAsync(CheckInputBtn, ProbeStatus, ffmpeg, InputStreamBox.Text ?? "");
        }

        /// <summary>
        /// Null when DataContext is not a ModuleModel. In that case loading and saving are skipped
        /// entirely.
        /// </summary>
        private ModuleModel? Model => DataContext as ModuleModel;

        private void OnViewLoaded(object? sender, RoutedEventArgs e)
        {
            // Returning here leaves _loaded false, so Write then ignores every later edit. The
            // browse buttons still write through Model?. if a model appears later.
            if (Model == null) return;
            SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
            InputStreamBox.Text = Model.GetConfig("InputStreamLink", "");
            // SelectCombo may change the selection. Any resulting SelectionChanged is ignored by
            // Write because _loaded is still false here.
            SelectCombo(InputTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
            IntervalBox.Text = Model.GetConfig("IntervalSeconds", "10");
            WidthBox.Text = Model.GetConfig("Width", "320");
            SelectCombo(ModeCombo, Model.GetConfig("Mode", "single"));
            RetentionBox.Text = Model.GetConfig("RetentionDays", "3");
            FolderBox.Text = Model.GetConfig("OutputFolder", "");
            CustomArgsBox.Text = Model.GetConfig("CustomArgs", "");
            // Retention visibility has to match the mode just selected, because the mode handler's
            // effect was not relied on while loading.
            UpdateModePanels();
            _loaded = true;
        }

        private void OnViewUnloaded(object? sender, RoutedEventArgs e)
        {
            // Every field is written, including ones that never lost focus. Empty boxes are stored
            // as "" rather than their defaults. Combos fall back to "Auto" or "single" when
            // nothing is selected.
            if (Model == null) return;
            Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
            Model.SetConfig("InputStreamLink", InputStreamBox.Text ?? "");
            Model.SetConfig("InputStreamType", Selected(InputTypeCombo) ?? "Auto");
            Model.SetConfig("IntervalSeconds", IntervalBox.Text ?? "");
            Model.SetConfig("Width", WidthBox.Text ?? "");
            Model.SetConfig("Mode", Selected(ModeCombo) ?? "single");
            Model.SetConfig("RetentionDays", RetentionBox.Text ?? "");
            Model.SetConfig("OutputFolder", FolderBox.Text ?? "");
            Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? "");
        }

        /// <summary>Mostra só o campo de retenção no modo rolling.</summary>
        private void UpdateModePanels()
        {
            // The comparison ignores case, so "Rolling" also shows the retention field. With no
            // selection the result is false, which hides the field.
            var rolling = string.Equals(Selected(ModeCombo), "rolling", StringComparison.OrdinalIgnoreCase);
            RetentionPanel.IsVisible = rolling;
        }

        private void ModeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateModePanels();
            Write("Mode", Selected(ModeCombo) ?? "single");
        }

        private void InputTypeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
            => Write("InputStreamType", Selected(InputTypeCombo) ?? "Auto");

        private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e) => Write("ProcessingAppPath", SoftwarePathBox.Text);
        private void InputStreamBox_LostFocus(object? sender, RoutedEventArgs e) => Write("InputStreamLink", InputStreamBox.Text);
        private void IntervalBox_LostFocus(object? sender, RoutedEventArgs e) => Write("IntervalSeconds", IntervalBox.Text);
        private void WidthBox_LostFocus(object? sender, RoutedEventArgs e) => Write("Width", WidthBox.Text);
        private void RetentionBox_LostFocus(object? sender, RoutedEventArgs e) => Write("RetentionDays", RetentionBox.Text);
        private void FolderBox_LostFocus(object? sender, RoutedEventArgs e) => Write("OutputFolder", FolderBox.Text);
        private void CustomArgsBox_LostFocus(object? sender, RoutedEventArgs e) => Write("CustomArgs", CustomArgsBox.Text);

        private void Write(string key, string? value)
        {
            if (!_loaded || Model == null) return;
            Model.SetConfig(key, value ?? "");
        }

        /// <summary>
        /// Cancelling the picker returns an empty list, so the existing path is kept. A picked file
        /// is saved at once, without going through the _loaded gate.
        /// </summary>
        private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
                AllowMultiple = false
            });
            if (files.Count > 0)
            {
                SoftwarePathBox.Text = files[0].Path.LocalPath;
                Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
            }
        }

        /// <summary>
        /// Works the same way as the software picker, but for the output folder and the
        /// "OutputFolder" key.
        /// </summary>
        private async void BrowseFolderBtn_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Localization.Get("thumbOutputFolder", "Output folder"),
                AllowMultiple = false
            });
            if (folders.Count > 0)
            {
                FolderBox.Text = folders[0].Path.LocalPath;
                Model?.SetConfig("OutputFolder", FolderBox.Text ?? "");
            }
        }

        // ===== foto instantânea =====

        /// <summary>
        /// Tira um frame da transmissão na hora, sem esperar o intervalo do módulo, e mostra
        /// no preview.
        /// O arquivo grabado é temporário, removido logo depois da leitura.
        /// </summary>
        private async void GrabFrameBtn_Click(object? sender, RoutedEventArgs e)
        {
            var url = InputStreamBox.Text ?? "";
            // A blank or whitespace-only address stops here, before the button is disabled. That
            // means the finally block has nothing to undo.
            if (string.IsNullOrWhiteSpace(url)) { FormProbe.Show(GrabStatus, Localization.Get("probeNoUrl", "Enter an address first"), false); return; }

            // Disabling the button stops a second grab while this one is awaited. The finally
            // block turns it back on in every path that follows.
            GrabFrameBtn.IsEnabled = false;
            PreviewFrame.IsVisible = false;
            FormProbe.Show(GrabStatus, Localization.Get("thumbGrabbing", "Taking a frame…"));

            // A Guid in "N" format gives a unique file name with no hyphens, so grabs never reuse
            // a leftover file.
            var temp = Path.Combine(Path.GetTempPath(), $"ec_preview_{Guid.NewGuid():N}.jpg");
            try
            {
                // An invalid or non-positive width falls back to 320. For example, "abc" or "0"
                // gives 320, while "640" gives 640.
                int width = int.TryParse(WidthBox.Text, out var w) && w > 0 ? w : 320;
                var ffmpeg = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);

                // The grab is given 25 seconds. Its result carries the Ok flag, and Error or
                // Summary for the status text.
                var result = await new LantaNix.Core.Services.MediaProbeService()
                    .GrabFrameAsync(ffmpeg, url, width, temp, TimeSpan.FromSeconds(25));

                if (!result.Ok)
                {
                    FormProbe.Show(GrabStatus, Localization.Get("thumbGrabFailed", "Could not take a frame") + ": " + result.Error, false);
                    // Returning still runs finally, which re-enables the button and removes any
                    // partial file.
                    return;
                }

                // The stream is closed when this statement ends, after the bitmap has been built
                // from it. This is what lets finally delete the file.
                await using (var fs = File.OpenRead(temp))
                    PreviewImage.Source = new Bitmap(fs);

                PreviewFrame.IsVisible = true;
                FormProbe.Show(GrabStatus, Localization.Get("thumbGrabOk", "Frame taken") + " — " + result.Summary, true);
            }
            catch (Exception ex)
            {
                FormProbe.Show(GrabStatus, ex.Message, false);
            }
            finally
            {
                GrabFrameBtn.IsEnabled = true;
                // Errors from deleting are swallowed, so cleanup never replaces the status message
                // already shown.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        private static string? Selected(ComboBox combo) => OptionLabels.Value(combo.SelectedItem);

        private static void SelectCombo(ComboBox combo, string value)
        {
            // The first item whose value matches, ignoring case, is selected.
            foreach (var it in combo.Items)
            {
                if (it is ComboBoxItem cbi &&
                    string.Equals(OptionLabels.Value(cbi), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
            // If nothing matched and nothing is selected, the first item is chosen. For example, a
            // stored "Foo" shows item 0, while an empty combo is left unchanged.
            if (combo.SelectedItem == null && combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }
    }
}
