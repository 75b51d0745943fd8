/*
 * Edits one relay module's configuration through its ModuleModel DataContext, reading every key
 * when the view loads and writing each field back as it changes. Single-value fields write on
 * focus loss or selection change. Destinations live in an observable collection of rows, and any
 * change to the collection or to a tracked row reserializes the whole list into the "Outputs" key.
 * The _loaded flag gates all writes, so filling the controls during load writes nothing, nor does
 * anything after unload. A row must pass through Track for its own edits to be saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>
/// Settings form of the relay module: one input, many destinations. Pasted URL lists are turned
/// into destinations by <see cref="RelayOutputParser"/>; the destinations are stored as the JSON
/// list the relay module reads from "Outputs".
/// </summary>
public sealed class RelayView : UserControl
{
    /// <summary>
    /// Stored names are camel case: Url, Enabled and Format become url, enabled and format. Loading
    /// reads them back case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions OutputsJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ObservableCollection<RelayOutputRow> _outputs = [];
    private readonly TextBox _softwarePathBox = new();
    private readonly TextBox _inputStreamBox = new();
    private readonly ComboBox _inputTypeCombo = new();
    private readonly TextBox _latencyBox = new();
    private readonly ComboBox _audioModeCombo = new();
    private readonly TextBox _audioBitrateBox = new();
    private readonly TextBox _importBox = new() { AcceptsReturn = true, Height = 70, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBox _customArgsBox = new();
    /// <summary>
    /// False while the controls are filled from the model and after unload; Write and
    /// PersistOutputs do nothing while it is false.
    /// </summary>
    private bool _loaded;

    public IAppService? AppService { get; set; }

    private ModuleModel? Model => DataContext as ModuleModel;

    public RelayView()
    {
        foreach (var type in new[] { "Auto", "RTSP over TCP", "RTSP over UDP" })
            _inputTypeCombo.Items.Add(OptionLabels.CreateChoice(type));
        foreach (var mode in new[] { "copy", "aac" })
            _audioModeCombo.Items.Add(OptionLabels.CreateChoice(mode));

        var importBtn = new Button { [!ContentControl.ContentProperty] = new DynamicResourceExtension("relayImportOutputs") };
        importBtn.Click += (_, _) => ImportOutputs();
        var addBtn = new Button { [!ContentControl.ContentProperty] = new DynamicResourceExtension("relayAddOutput") };
        // Adding the row triggers a save through CollectionChanged; Track makes its later edits
        // save too.
        addBtn.Click += (_, _) => _outputs.Add(Track(new RelayOutputRow()));

        // Each generated row gets its RelayOutputRow as DataContext, which the bindings and the
        // remove handler in BuildOutputRow rely on.
        var outputsList = new ItemsControl { ItemsSource = _outputs, ItemTemplate = new FuncDataTemplate<RelayOutputRow>((_, _) => BuildOutputRow()) };

        Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Field("processSoftware", _softwarePathBox),
                Field("processInputStreamLink", _inputStreamBox),
                Field("processInputStreamType", _inputTypeCombo),
                Field("processStreamLatency", _latencyBox),
                Field("relayAudioMode", _audioModeCombo),
                Field("captureAudioBitrate", _audioBitrateBox),
                Label("relayOutputs"),
                outputsList,
                addBtn,
                Field("relayImportHint", _importBox),
                importBtn,
                Field("moduleCustomArgs", _customArgsBox)
            }
        };

        _softwarePathBox.LostFocus += (_, _) => Write("ProcessingAppPath", _softwarePathBox.Text);
        _inputStreamBox.LostFocus += (_, _) => Write("InputStreamLink", _inputStreamBox.Text);
        _latencyBox.LostFocus += (_, _) => Write("StreamLatency", _latencyBox.Text);
        _audioBitrateBox.LostFocus += (_, _) => Write("AudioBitrate", _audioBitrateBox.Text);
        _customArgsBox.LostFocus += (_, _) => Write("CustomArgs", _customArgsBox.Text);
        // Selection changes made by Select during load are dropped because _loaded is false then.
        _inputTypeCombo.SelectionChanged += (_, _) => Write("InputStreamType", OptionLabels.Value(_inputTypeCombo.SelectedItem));
        _audioModeCombo.SelectionChanged += (_, _) => Write("AudioMode", OptionLabels.Value(_audioModeCombo.SelectedItem));
        // Covers add, remove and clear; the clear in OnViewLoaded runs while _loaded is false and
        // so writes nothing.
        _outputs.CollectionChanged += (_, _) => PersistOutputs();
        Loaded += OnViewLoaded;
        Unloaded += (_, _) => _loaded = false;
    }

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (Model is null) return;
        // Reset here because Loaded can fire again after a reload of the model; setting the
        // controls below must not write back.
        _loaded = false;
        _softwarePathBox.Text = Model.GetConfig("ProcessingAppPath", "");
        _inputStreamBox.Text = Model.GetConfig("InputStreamLink", "");
        Select(_inputTypeCombo, Model.GetConfig("InputStreamType", "Auto"));
        _latencyBox.Text = Model.GetConfig("StreamLatency", "1000");
        Select(_audioModeCombo, Model.GetConfig("AudioMode", "copy"));
        _audioBitrateBox.Text = Model.GetConfig("AudioBitrate", "128k");
        _customArgsBox.Text = Model.GetConfig("CustomArgs", "");
        _outputs.Clear();
        try
        {
            var json = Model.GetConfig("Outputs", "");
            // Missing or blank Outputs gives no rows, and the JSON text "null" gives null, handled
            // by rows ?? [] below. Malformed JSON throws before any row is added and is swallowed,
            // leaving the list empty.
            var rows = string.IsNullOrWhiteSpace(json) ? null
                : JsonSerializer.Deserialize<RelayOutputRow[]>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            foreach (var row in rows ?? []) _outputs.Add(Track(row));
        }
        catch (JsonException) { }
        // Only from here on do edits write to the model.
        _loaded = true;
    }

    /// <summary>Adds the URLs found in the import box that are not destinations yet.</summary>
    internal void ImportOutputs()
    {
        // The parser gets the existing URLs so those already present are skipped; each new row is
        // added separately, so each one causes its own save.
        foreach (var parsed in RelayOutputParser.Parse(_importBox.Text, _outputs.Select(o => o.Url)))
            _outputs.Add(Track(new RelayOutputRow { Url = parsed.Url, Format = parsed.Format }));
        // Cleared even when nothing new was found.
        _importBox.Text = "";
    }

    internal ObservableCollection<RelayOutputRow> Outputs => _outputs;

    internal TextBox ImportBox => _importBox;

    private RelayOutputRow Track(RelayOutputRow row)
    {
        // Any property change on the row, such as the Enabled checkbox or the Url text,
        // reserializes and saves the whole list.
        row.PropertyChanged += (_, _) => PersistOutputs();
        return row;
    }

    private void PersistOutputs()
    {
        if (!_loaded) return;
        // The anonymous type limits stored fields to Url, Enabled and Format, written in the
        // collection's order.
        Write("Outputs", JsonSerializer.Serialize(_outputs.Select(o => new { o.Url, o.Enabled, o.Format }), OutputsJsonOptions));
    }

    private void Write(string key, string? value)
    {
        if (!_loaded || Model is null) return;
        // A null value is stored as an empty string.
        Model.SetConfig(key, value ?? "");
    }

    private Control BuildOutputRow()
    {
        var enabled = new CheckBox { VerticalAlignment = VerticalAlignment.Center, [!CheckBox.IsCheckedProperty] = new Binding("Enabled") };
        var url = new TextBox { [!TextBox.TextProperty] = new Binding("Url") };
        url.Classes.Add("sentry-mask");
        // The choices come from the row's Formats and the chosen value is bound to its Format.
        var format = new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Binding("Formats"), [!ComboBox.SelectedItemProperty] = new Binding("Format") };
        var remove = new Button { Content = "x" };
        remove.Classes.Add("removeBtn");
        remove.Click += (s, _) =>
        {
            // The button inherits the row as DataContext from the item template, so the row it
            // sits in is the one removed.
            if ((s as Control)?.DataContext is RelayOutputRow row) _outputs.Remove(row);
        };
        Grid.SetColumn(url, 1);
        Grid.SetColumn(format, 2);
        Grid.SetColumn(remove, 3);
        // Columns: checkbox sized to content, URL filling the rest, format fixed at 100, remove
        // button sized to content.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,100,Auto"), ColumnSpacing = 6, Children = { enabled, url, format, remove } };
    }

    private static void Select(ComboBox combo, string value)
    {
        // Matched case-insensitively against each item's value, so a stored "AAC" selects "aac".
        // An unknown value falls back to the first item, which during load writes nothing back.
        for (var i = 0; i < combo.ItemCount; i++)
            if (string.Equals(OptionLabels.Value(combo.Items[i]), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        if (combo.ItemCount > 0) combo.SelectedIndex = 0;
    }

    private static TextBlock Label(string key) => new() { [!TextBlock.TextProperty] = new DynamicResourceExtension(key) };

    private static StackPanel Field(string key, Control editor) => new() { Spacing = 3, Children = { Label(key), editor } };
}
