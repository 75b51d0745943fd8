/*
 * Binds the SRT gateway module's settings form to the ModuleModel in DataContext, storing each
 * setting as a string under a fixed config key. On Loaded every control is filled from stored
 * values or per-key defaults, and only then is the _loaded flag raised. After that, lost-focus,
 * selection-change and check-box handlers write single keys back, and Unloaded writes every key
 * again through WriteAll. The passphrase is validated as it is typed. Two buttons run an input
 * probe and pick the processing executable from a file dialog.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.SrtGateway;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Components.Modules;

public partial class SrtGatewayView : UserControl
{
    /// <summary>
    /// Stays false until OnViewLoaded has filled every control. Write-back handlers test it, so the
    /// change events raised by that filling do not push half-loaded values into the config. Nothing
    /// here sets it back to false.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Handed to FormProbe.ResolveFfmpeg together with the software path text when the input check
    /// runs; it may be null.
    /// </summary>
    public IAppService? AppService { get; set; }

    public SrtGatewayView()
    {
        InitializeComponent();

        FormFieldValidation.AttachKnownFields(this);
        CheckInputBtn.Click += CheckInputBtn_Click;

        // "Pick" (networking tools) fills the Local Address box with a chosen local
        // IP — the socket-bind target (`localaddr`). Applying it calls the same
        // persist path as a manual edit.
        LocalAddressPicker.Attach(PickLocalAddrBtn, LocalAddrBox,
            ip => Model?.SetConfig("LocalAddr", ip));

        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;

        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;

        // PropertyChanged fires for every PasswordBox property, so only TextProperty changes go
        // on. Validation runs on each text change, including the one made during load. The config
        // is written only once loading has finished.
        PassphraseBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != PasswordBox.TextProperty)
            {
                return;
            }

            ValidatePassphrase();
            if (_loaded && Model != null)
            {
                Model.SetConfig("Passphrase", PassphraseBox.Text ?? "");
            }
        };
    }

    /// <summary>
    /// The probe gets whatever the path box holds, even if empty, and an empty string when the
    /// input URL box is null.
    /// </summary>
    private async void CheckInputBtn_Click(object? sender, RoutedEventArgs e)
    {
        var software = FormProbe.ResolveFfmpeg(SoftwarePathBox.Text, AppService);
        await FormProbe.RunCheckAsync(CheckInputBtn, ProbeStatus, software,
            InputUrlBox.Text ?? "");
    }

    /// <summary>
    /// Read from DataContext on each access, so it is null whenever the context is not a
    /// ModuleModel; every handler checks that before using it.
    /// </summary>
    private new ModuleModel? Model => DataContext as ModuleModel;

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;

        SelectCombo(EngineCombo, Model.GetConfig("Engine", "ffmpeg"));
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        InputUrlBox.Text = Model.GetConfig("InputUrl", "");
        OutputUrlBox.Text = Model.GetConfig("OutputUrl", "");

        // Legacy `Mode` is removed: each URL now has its own dial direction
        // (SRT supports per-connection dial, so a one-source relay can pull
        // from one side and push to another).
        var legacyMode = Model.GetConfig("Mode", "");
        // Uses the old shared Mode value only as the default for keys that are not yet stored. For
        // example, a stored Mode of "caller" with no InputMode selects "caller" for input. With no
        // Mode at all, input gets "listener" and output gets "caller". WriteAll never writes Mode.
        SelectCombo(InputModeCombo, Model.GetConfig("InputMode",
            string.IsNullOrEmpty(legacyMode) ? "listener" : legacyMode));
        SelectCombo(OutputModeCombo, Model.GetConfig("OutputMode",
            string.IsNullOrEmpty(legacyMode) ? "caller" : legacyMode));

        LatencyBox.Text = Model.GetConfig("Latency", "120");
        PassphraseBox.Text = Model.GetConfig("Passphrase", "");
        ValidatePassphrase();
        SelectCombo(PbKeyLenCombo, Model.GetConfig("PbKeyLen", "16"));
        StreamIdBox.Text = Model.GetConfig("StreamId", "");
        MaxbwBox.Text = Model.GetConfig("Maxbw", "-1");
        LocalAddrBox.Text = Model.GetConfig("LocalAddr", "");
        StatsPacketsBox.Text = Model.GetConfig("StatsReportPackets", "0");
        SelectCombo(StatsFormatCombo, Model.GetConfig("StatsFormat", "default"));
        SelectCombo(LogLevelCombo, Model.GetConfig("LogLevel", "warn"));
        // Only the exact, case-sensitive string "false" unchecks the box. A missing key, "False"
        // or any other text leaves it checked.
        AutoReconnectCheck.IsChecked = Model.GetConfig("AutoReconnect", "true") != "false";
        CustomArgsBox.Text = Model.GetConfig("CustomArgs", "");

        // Called explicitly because SelectCombo may leave the engine selection unchanged, in which
        // case no SelectionChanged event updates the SLT panel.
        UpdateEngineDependentVisibility();
        // Raised last, so that change events fired by the assignments above are ignored by the
        // write-back handlers.
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        // Stores every field again, which also catches any value the per-field handlers have not
        // yet written.
        WriteAll();
    }

    /// <summary>
    /// Combo fallbacks match the load defaults. Text boxes instead fall back to an empty string, so
    /// a cleared Latency box is stored as "" rather than "120". Unlike the per-field handlers, this
    /// method does not check _loaded.
    /// </summary>
    private void WriteAll()
    {
        if (Model == null) return;

        Model.SetConfig("Engine", SelectedContent(EngineCombo) ?? "ffmpeg");
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        Model.SetConfig("InputUrl", InputUrlBox.Text ?? "");
        Model.SetConfig("OutputUrl", OutputUrlBox.Text ?? "");
        Model.SetConfig("InputMode", SelectedContent(InputModeCombo) ?? "listener");
        Model.SetConfig("OutputMode", SelectedContent(OutputModeCombo) ?? "caller");
        Model.SetConfig("Latency", LatencyBox.Text ?? "");
        Model.SetConfig("Passphrase", PassphraseBox.Text ?? "");
        Model.SetConfig("PbKeyLen", SelectedContent(PbKeyLenCombo) ?? "16");
        Model.SetConfig("StreamId", StreamIdBox.Text ?? "");
        Model.SetConfig("Maxbw", MaxbwBox.Text ?? "");
        Model.SetConfig("LocalAddr", LocalAddrBox.Text ?? "");
        Model.SetConfig("StatsReportPackets", StatsPacketsBox.Text ?? "");
        Model.SetConfig("StatsFormat", SelectedContent(StatsFormatCombo) ?? "default");
        Model.SetConfig("LogLevel", SelectedContent(LogLevelCombo) ?? "warn");
        Model.SetConfig("AutoReconnect", AutoReconnectCheck.IsChecked == true ? "true" : "false");
        Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? "");
    }

    // SLT-only fields are shown only when the engine is srt-live-transmit.
    // CustomArgs stays visible for both engines.
    private void UpdateEngineDependentVisibility()
    {
        // The compare ignores case. With no selection the result is false, which hides the panel.
        var isSlt = string.Equals(SelectedContent(EngineCombo),
            "srt-live-transmit", StringComparison.OrdinalIgnoreCase);
        SltPanel.IsVisible = isSlt;
    }

    private static string? SelectedContent(ComboBox combo) => OptionLabels.Value(combo.SelectedItem);

    /// <summary>
    /// Selects the first ComboBoxItem whose option value matches, ignoring case, so "FFMPEG" finds
    /// an "ffmpeg" item; items that are not ComboBoxItem are skipped. With no match, an existing
    /// selection is kept and an empty selection falls to index 0. An empty combo is left as it is.
    /// </summary>
    private static void SelectCombo(ComboBox combo, string value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi && string.Equals(OptionLabels.Value(cbi), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = cbi;
                return;
            }
        }

        if (combo.SelectedItem == null && combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    // ===== Per-field write-back =====

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
    }

    private void InputUrlBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("InputUrl", InputUrlBox.Text ?? "");
    }

    private void OutputUrlBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("OutputUrl", OutputUrlBox.Text ?? "");
    }

    private void LatencyBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("Latency", LatencyBox.Text ?? "");
    }

    private void PassphraseBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        // The error is shown again, but the text is stored whatever the result, so an invalid
        // passphrase is still persisted.
        ValidatePassphrase();
        Model.SetConfig("Passphrase", PassphraseBox.Text ?? "");
    }

    private void ValidatePassphrase()
    {
        // Maps the validator's result to a localized message: one for a bad length, one for bad
        // characters, and null for anything else.
        var err = SrtPassphraseValidation.Validate(PassphraseBox.Text) switch
        {
            SrtPassphraseError.Length => Localization.Get(
                "validationSrtPassphrase",
                "SRT password: 10–79 UTF-8 bytes. Latin letters count as 1 byte, Cyrillic as 2."),
            SrtPassphraseError.Characters => Localization.Get(
                "validationSrtPassphraseCharacters",
                "SRT password cannot contain control characters, invalid Unicode, or only spaces."),
            _ => null,
        };
        // A null message clears the box's validation errors, and a message sets it as the only
        // error.
        DataValidationErrors.SetErrors(PassphraseBox, err is null ? null : new object[] { err });
    }

    private void StreamIdBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("StreamId", StreamIdBox.Text ?? "");
    }

    private void MaxbwBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("Maxbw", MaxbwBox.Text ?? "");
    }

    private void LocalAddrBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("LocalAddr", LocalAddrBox.Text ?? "");
    }

    private void StatsPacketsBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("StatsReportPackets", StatsPacketsBox.Text ?? "");
    }

    private void CustomArgsBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("CustomArgs", CustomArgsBox.Text ?? "");
    }

    // ===== ComboBox selection changes =====

    private void EngineCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Runs before the _loaded check, so the SLT panel follows the engine even while the form
        // is loading.
        UpdateEngineDependentVisibility();
        if (!_loaded || Model == null) return;
        Model.SetConfig("Engine", SelectedContent(EngineCombo) ?? "ffmpeg");
    }

    private void ModeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The same handler is attached to both Input and Output combos.
        // Persist both even if only one fired so the user's previous
        // choice isn't lost on one edit.
        if (!_loaded || Model == null) return;
        Model.SetConfig("InputMode", SelectedContent(InputModeCombo) ?? "listener");
        Model.SetConfig("OutputMode", SelectedContent(OutputModeCombo) ?? "caller");
    }

    private void PbKeyLenCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("PbKeyLen", SelectedContent(PbKeyLenCombo) ?? "16");
    }

    private void StatsFormatCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("StatsFormat", SelectedContent(StatsFormatCombo) ?? "default");
    }

    private void LogLevelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        Model.SetConfig("LogLevel", SelectedContent(LogLevelCombo) ?? "warn");
    }

    private void AutoReconnectCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || Model == null) return;
        // Any state other than checked, including the null indeterminate state, is stored as
        // "false".
        Model.SetConfig("AutoReconnect", AutoReconnectCheck.IsChecked == true ? "true" : "false");
    }

    // ===== Browse @ ProcessingAppPath =====

    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // A view not attached to a window has no top level, so the click does nothing.
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiExecutables", "Executables"))
                {
                    // The executables filter also accepts "*", so binaries without an .exe
                    // extension can be chosen from it.
                    Patterns = new[] { "*.exe", "*" }
                },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files")) { Patterns = new[] { "*" } }
            }
        });

        // Cancelling the dialog returns an empty list, and the current path is kept.
        if (files.Count > 0)
        {
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            // Setting Text from code raises no LostFocus, so the path is saved here directly; this
            // does not depend on _loaded.
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }
}
