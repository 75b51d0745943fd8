/*
 * Binds a module's processing program and its config file to two text boxes, keeping them in the
 * ModuleModel under the keys ProcessingAppPath and ProcessingAppConfig. Both values are read into
 * the boxes when the view loads and written back when it unloads. In between, focus loss, the two
 * file pickers and the config editor dialog each write their own key at once, so the model stays
 * current before unloading. The editor is given the current config path and program path, and its
 * saved path replaces the box value. Without a ModuleModel as DataContext, nothing is loaded or
 * saved.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LantaNix.Core.Crypto;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Views.Dialogs;

namespace LantaNix.UI.Views.Components.Modules;

public partial class CustomProcessView : UserControl
{
    /// <summary>
    /// Set only after the boxes have been filled from the model. The focus-loss handlers check it
    /// so they cannot write the boxes' initial empty text over stored values.
    /// </summary>
    private bool _loaded;

    public CustomProcessView()
    {
        InitializeComponent();
        FormFieldValidation.AttachKnownFields(this);
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        BrowseSoftwareBtn.Click += BrowseSoftwareBtn_Click;
        BrowseConfigBtn.Click += BrowseConfigBtn_Click;
        EditConfigBtn.Click += EditConfigBtn_Click;
    }

    /// <summary>
    /// Null whenever DataContext is unset or is not a ModuleModel, so every handler checks for it
    /// or uses a null-conditional call.
    /// </summary>
    private ModuleModel? Model => DataContext as ModuleModel;

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        SoftwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        ConfigPathBox.Text = Model.GetConfig("ProcessingAppConfig", "");
        _loaded = true;
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (Model == null) return;
        Model.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        Model.SetConfig("ProcessingAppConfig", ConfigPathBox.Text ?? "");
    }

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("ProcessingAppPath", tb.Text ?? "");
    }

    private void ConfigPathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_loaded || sender is not TextBox tb || Model == null) return;
        Model.SetConfig("ProcessingAppConfig", tb.Text ?? "");
    }

    private async void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        // The Executables filter lists "*" next to "*.exe" so that programs without an extension
        // can also be chosen.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectExecutable", "Select executable"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiExecutables", "Executables"))
                { Patterns = new[] { "*.exe", "*" } },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files"))
                { Patterns = new[] { "*" } }
            }
        });

        // Count is zero when the picker is cancelled, which leaves both the box and the model
        // unchanged.
        if (files.Count > 0)
        {
            SoftwarePathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppPath", SoftwarePathBox.Text ?? "");
        }
    }

    private async void BrowseConfigBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Get("fileDlgSelectConfigFile", "Select config file"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localization.Get("uiConfigFiles", "Config files"))
                { Patterns = new[] { "*.ffc", "*.conf", "*.txt", "*" } },
                new FilePickerFileType(Localization.Get("uiAllFiles", "All files"))
                { Patterns = new[] { "*" } }
            }
        });

        if (files.Count > 0)
        {
            ConfigPathBox.Text = files[0].Path.LocalPath;
            Model?.SetConfig("ProcessingAppConfig", ConfigPathBox.Text ?? "");
        }
    }

    private async void EditConfigBtn_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // The editor is shown modally with an owner Window, so the handler does nothing when the
        // top level is not a Window.
        if (topLevel is not Window win) return;

        var currentPath = ConfigPathBox.Text?.Trim() ?? "";
        string originalContent = "";
        bool isNew = false;

        // A path that is set but points to no file is kept as it is and opened as a new config.
        // Only an empty path gets a suggested location.
        if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
        {
            // Read and decrypt if needed
            originalContent = ConfigDecryptor.ReadConfigFile(currentPath) ?? "";
        }
        else
        {
            // New config - generate suggested path
            isNew = true;
            if (string.IsNullOrEmpty(currentPath))
            {
                var dir = OperatingSystem.IsWindows()
                    ? @"C:\Transcoder"
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix");
                // For example, a model Id of abc on Linux gives ~/.lantanix/abc.ffc. With no
                // model, a fresh GUID in "N" form (32 hex digits, no dashes) names the file.
                var id = Model?.Id ?? Guid.NewGuid().ToString("N");
                currentPath = System.IO.Path.Combine(dir, $"{id}.ffc");
            }
        }

        var processingApp = SoftwarePathBox.Text?.Trim();
        // Falls back to ffmpeg when no program path is entered.
        if (string.IsNullOrEmpty(processingApp)) processingApp = "ffmpeg";
        var editorWin = new ConfigEditorWindow(currentPath, originalContent, isNew, processingApp);
        await editorWin.ShowDialog(win);

        // Only a save updates anything. The editor's ConfigPath may differ from the path passed
        // in, and the box and model take the editor's value.
        if (editorWin.Saved)
        {
            ConfigPathBox.Text = editorWin.ConfigPath;
            Model?.SetConfig("ProcessingAppConfig", editorWin.ConfigPath);
        }
    }
}
