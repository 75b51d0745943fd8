using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using LantaNix.Core.Crypto;
using LantaNix.UI.Editor;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// Editor for a process's config file (ffmpeg arguments): syntax colours, completion, tooltips,
/// presets and the validator's verdict. Saved is true once the text was written to ConfigPath;
/// .ffc files are written encrypted by ConfigDecryptor.
/// </summary>
public sealed class ConfigEditorWindow : Window
{
    private readonly TextEditor _editor;
    private readonly TextBox _pathBox;
    private readonly TextBlock _validation;
    private readonly FfmpegCompletionProvider _completion;
    private readonly FfmpegTooltipProvider _tooltips;

    public bool Saved { get; private set; }

    public string ConfigPath { get; private set; }

    public string ProcessingApp { get; }

    public ConfigEditorWindow(string configPath, string content, bool isNew, string processingApp)
    {
        ConfigPath = configPath;
        ProcessingApp = processingApp;
        Title = Localization.Get(isNew ? "configEditorNewTitle" : "configEditorTitle", isNew ? "New configuration" : "Edit configuration");
        Width = 1280;
        Height = 600;
        MinWidth = 600;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _pathBox = new TextBox { Text = configPath };
        _editor = new TextEditor
        {
            Text = content,
            FontFamily = new FontFamily("Consolas,Courier New,monospace"),
            FontSize = 13,
            WordWrap = true,
            ShowLineNumbers = true
        };
        _editor.TextArea.TextView.LineTransformers.Add(new FFmpegSyntaxColorizer());
        _completion = new FfmpegCompletionProvider(_editor);
        _tooltips = new FfmpegTooltipProvider(_editor);
        _validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // The block builder beside the text reads the command line in and writes its own back;
        // the flag keeps a generated text from being read back into the builder.
        var builder = new VisualBlockBuilder();
        var fromBuilder = false;
        // The flag is cleared straight after the assignment, so it covers only the text change
        // this assignment raises, not later edits by the user.
        builder.ConfigGenerated += args => { fromBuilder = true; _editor.Text = args; fromBuilder = false; };
        // This sync runs before the text handler is attached, so the builder starts from the
        // opening content.
        builder.SyncFromText(content);
        _editor.TextChanged += (_, _) =>
        {
            // Validation runs on every text change, whether it comes from typing, the builder or a
            // chosen preset.
            ShowValidation();
            if (!fromBuilder) builder.SyncFromText(_editor.Text ?? "");
        };

        var presets = new ComboBox
        {
            ItemsSource = PresetManager.Instance.Presets.Select(PresetManager.DisplayName).ToList(),
            PlaceholderText = Localization.Get("configEditorPresets", "Presets"),
            MinWidth = 200
        };
        presets.SelectionChanged += (_, _) =>
        {
            // Choosing a preset replaces the whole text, and unsaved edits are lost. The index
            // maps straight into Presets because the list is built from Presets in the same order.
            if (presets.SelectedIndex >= 0)
                _editor.Text = PresetManager.Instance.Presets[presets.SelectedIndex].Config;
        };

        // The editor keeps the user's own presets: the current text is saved under a name, and a
        // selected user preset can be deleted (built-ins stay).
        var presetName = new TextBox { Watermark = Localization.Get("configEditorPresetName", "Preset name"), MinWidth = 200 };
        var savePreset = new Button { Content = Localization.Get("configEditorSavePreset", "Save preset") };
        savePreset.Click += (_, _) =>
        {
            var name = presetName.Text?.Trim() ?? "";
            // A blank name or blank text is ignored without any message.
            if (name.Length == 0 || string.IsNullOrWhiteSpace(_editor.Text)) return;
            PresetManager.Instance.Save(PresetManager.Instance.CreatePreset(name, "custom", _editor.Text));
            // The list is rebuilt after every change to Presets so that indices keep matching
            // Presets.
            presets.ItemsSource = PresetManager.Instance.Presets.Select(PresetManager.DisplayName).ToList();
            presetName.Text = "";
        };
        var deletePreset = new Button { Content = Localization.Get("configEditorDeletePreset", "Delete preset") };
        deletePreset.Click += (_, _) =>
        {
            if (presets.SelectedIndex < 0) return;
            PresetManager.Instance.Delete(PresetManager.Instance.Presets[presets.SelectedIndex].Id);
            presets.ItemsSource = PresetManager.Instance.Presets.Select(PresetManager.DisplayName).ToList();
        };

        var save = new Button { Content = Localization.Get("uiSave", "Save") };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = Localization.Get("uiCancel", "Cancel") };
        cancel.Click += (_, _) => Close();

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Docking presets right and adding the path box last lets the path box fill the remaining
        // width.
        DockPanel.SetDock(presets, Dock.Right);
        top.Children.Add(presets);
        top.Children.Add(_pathBox);

        var presetActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { presetName, savePreset, deletePreset } };
        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var closeActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, save }
        };
        DockPanel.SetDock(presetActions, Dock.Left);
        buttons.Children.Add(presetActions);
        buttons.Children.Add(closeActions);

        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Buttons are added before the validation text, so the text sits just above them. The
        // editor is added last and fills whatever space is left.
        DockPanel.SetDock(_validation, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(buttons);
        root.Children.Add(_validation);
        var side = new ScrollViewer { Content = builder, Width = 430, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        root.Children.Add(_editor);
        Content = root;

        Closed += (_, _) =>
        {
            _completion.Detach();
            _tooltips.Detach();
        };
        // The initial Text was set before TextChanged was subscribed, so the first verdict has to
        // be computed here.
        ShowValidation();
    }

    private void ShowValidation()
    {
        var result = FfmpegConfigValidator.Validate(_editor.Text ?? "");
        _validation.Text = result.Issues.Count == 0
            ? Localization.Get("configValidOk", "No problems found")
            : string.Join(Environment.NewLine, result.Issues.Select(i => Localization.Get(i.MessageKey, i.Fallback)));
        // Errors take precedence over warnings when choosing the colour.
        _validation.Foreground = result.HasErrors ? Brushes.IndianRed : result.HasWarnings ? Brushes.Orange : Brushes.SeaGreen;
    }

    private void Save()
    {
        var path = _pathBox.Text?.Trim() ?? "";
        // With an empty path nothing happens, and the window stays open.
        if (path.Length == 0) return;
        try
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            ConfigDecryptor.WriteConfigFile(path, _editor.Text ?? "");
            // ConfigPath and Saved change only after the write succeeds, so a failed save keeps
            // the old path and leaves Saved false.
            ConfigPath = path;
            Saved = true;
            Close();
        }
        catch (Exception ex)
        {
            // The error replaces the validator's verdict until the next text change.
            _validation.Text = ex.Message;
            _validation.Foreground = Brushes.IndianRed;
        }
    }
}
