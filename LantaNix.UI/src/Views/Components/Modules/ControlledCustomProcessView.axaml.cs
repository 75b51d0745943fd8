/*
 * Keeps a module's processing-app settings in step between five text boxes and the ModuleModel
 * found in DataContext: the executable path, the config file path, the webhook server, the trigger
 * parameter and the frequency. The boxes are filled from stored config when the view loads. Values
 * are written back when a box loses focus, after a file is picked or the editor saves, and all
 * together on unload. The edit button opens a config editor dialog, either on the decrypted
 * contents of an existing file or on a new file at a given or generated path.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LantaNix.Core;
using LantaNix.Core.Crypto;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Views.Dialogs;

namespace LantaNix.UI.Views.Components.Modules;

public partial class ControlledCustomProcessView : UserControl
{
    /// <summary>
    /// Set only after OnViewLoaded has filled the boxes, so lost-focus handlers write nothing
    /// before the boxes hold the stored values.
    /// </summary>
    private bool _loaded;

    public ControlledCustomProcessView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);

        Loaded += OnViewLoaded;

        // Save config on unload
        Unloaded += (_, _) =>
        {
            // With no ModuleModel at unload nothing is saved; otherwise all five values are
            // written, changed or not, and null text becomes an empty string.
            if (Model == null) return;
            Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
            Model.SetConfig("ProcessingAppConfig", ConfigPathBox.Text ?? "");
            Model.SetConfig("WebhookServer", WebhookServerBox.Text ?? "");
            Model.SetConfig("WebhookTriggerParam", TriggerParamBox.Text ?? "");
            Model.SetConfig("WebhookFrequency", FrequencyBox.Text ?? "");
        };

        // Browse and edit buttons
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
        BrowseConfigBtn.Click += BrowseConfigBtn_Click;
        EditConfigBtn.Click += EditConfigBtn_Click;
    }

    /// <summary>
    /// Evaluated on each access, so a DataContext that changes between calls is picked up; it is
    /// null when DataContext is not a ModuleModel.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        ConfigPathBox.Text = Model.GetConfig("ProcessingAppConfig", "");
        WebhookServerBox.Text = Model.GetConfig("WebhookServer", "");
        TriggerParamBox.Text = Model.GetConfig("WebhookTriggerParam", "");
        // Frequency falls back to "30" when nothing is stored, while the other fields fall back to
        // empty.
        FrequencyBox.Text = Model.GetConfig("WebhookFrequency", "30");
        _loaded = true;
    }

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Each lost-focus handler uses this same guard: it returns before load, when the sender is
        // not a TextBox, or when there is no model.
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("ProcessingAppPath", box.Text ?? "");
    }

    private void ConfigPathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("ProcessingAppConfig", box.Text ?? "");
    }

    private void WebhookServerBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("WebhookServer", box.Text ?? "");
    }

    private void TriggerParamBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("WebhookTriggerParam", box.Text ?? "");
    }

    private void FrequencyBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox box || Model == null) return;
        Model.SetConfig("WebhookFrequency", box.Text ?? "");
    }

    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // TopLevel is null when the control is not attached to a visual tree, and then no picker
        // opens.
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType($"{Localization.Get("uiExecutables", "Executables")}") { Patterns = ["*.exe", "*"] },
                new FilePickerFileType($"{Localization.Get("uiAllFiles", "All files")}") { Patterns = ["*"] }
            ]
        });

        // A cancelled picker returns no files, which leaves the box and the config unchanged.
        if (files.Count > 0)
        {
            // LocalPath turns the picked file's URI into a plain filesystem path before it is
            // stored.
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    private async void BrowseConfigBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectConfigFile", "Select config file"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType($"{Localization.Get("uiConfigFiles", "Config files")}") { Patterns = ["*.ffc", "*.conf", "*.txt", "*"] },
                new FilePickerFileType($"{Localization.Get("uiAllFiles", "All files")}") { Patterns = ["*"] }
            ]
        });

        if (files.Count > 0)
        {
            ConfigPathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppConfig", ConfigPathBox.Text ?? "");
        }
    }

    private async void EditConfigBtn_Click(object? sender, RoutedEventArgs e)
    {
        // ShowDialog needs an owning Window, so under a top level that is not a Window the button
        // does nothing.
        var topWindow = TopLevel.GetTopLevel(this) as Window;
        if (topWindow == null) return;

        var configPath = ConfigPathBox.Text?.Trim() ?? "";
        var content = "";
        var isNew = false;

        // There are three cases: an empty path gives a new file at a generated path; a path whose
        // file is missing gives a new file at that path with empty content; an existing file is
        // read and decrypted.
        if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
        {
            isNew = true;
            if (string.IsNullOrEmpty(configPath))
            {
                // Auto-generate path in a per-platform default directory, named after the module
                var dir = OperatingSystem.IsWindows() ? "C:\\Transcoder" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix");
                // For example, a module whose Id is "abc" on Linux gets ~/.lantanix/abc.ffc; with
                // no model, a fresh 32-character GUID names the file instead.
                var channelId = Model?.Id ?? Guid.NewGuid().ToString("N");
                configPath = Path.Combine(dir, $"{channelId}.ffc");
            }
        }
        else
        {
            // Read and decrypt
            content = ConfigDecryptor.ReadConfigFile(configPath) ?? "";
        }

        // "ffmpeg" is used only when Text is null; an empty or whitespace-only box passes an empty
        // string.
        var executablePath = SoftwarePathBox.Text?.Trim() ?? "ffmpeg";
        var editorWin = new ConfigEditorWindow(configPath, content, isNew, executablePath);

        // Awaiting until the dialog closes ensures Saved and ConfigPath are read only after the
        // user has finished editing.
        await editorWin.ShowDialog(topWindow);

        // Update ConfigPathBox with the config file path
        if (editorWin.Saved)
        {
            // The path comes from the editor, so a generated path for a new file also reaches the
            // box and the stored config.
            ConfigPathBox.Text = editorWin.ConfigPath;
            Model?.SetConfig("ProcessingAppConfig", editorWin.ConfigPath);
        }
    }
}
