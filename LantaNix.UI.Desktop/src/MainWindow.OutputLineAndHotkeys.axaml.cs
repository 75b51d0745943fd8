/*
 * Builds the visual row for one process output entry and maps keyboard shortcuts to main-window
 * actions. Each row binds to the entry's Line, TimestampUtc and ModuleName. Its search highlight
 * and error/warning coloring are read from the window's view model. Resolve turns a key and
 * modifier combination into a MainWindowHotkey. ModuleTypeOf gives the module type text for the
 * hotkeys that add a module.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI;
using LantaNix.UI.Controls;
using LantaNix.UI.Converters;
using LantaNix.Update;
using LibVLCSharp.Shared;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Avalonia.Threading;

namespace LantaNix.UI.Desktop;

/// <summary>
/// Main window for Lantanix Desktop.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one row of the process output list: timestamp, module name and the output line.
    /// </summary>
    private Control BuildProcessOutputLine()
    {
        // The bottom border of 1 acts as a separator line between consecutive rows.
        var row = new Border
        {
            Padding = new Thickness(4, 2, 4, 2),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("SeparatorBrush"));
        // Source = this makes the second path resolve from the window rather than the row's item,
        // so the converter gets the line plus the window view model's current search text.
        row.Bind(Border.BackgroundProperty, new MultiBinding
        {
            Converter = SearchHighlightConverter.Instance,
            Bindings =
            {
                new Binding("Line"),
                new Binding("DataContext.ProcessOutput.HighlightText") { Source = this }
            }
        });

        var highlight = new Border
        {
            CornerRadius = new CornerRadius(2)
        };
        // A nested border holds the error/warning background, so it is drawn over the row's search
        // background inside the row padding. The converter receives the line, the enable flag and
        // both merged pattern sets.
        highlight.Bind(Border.BackgroundProperty, new MultiBinding
        {
            Converter = OutputLineHighlightConverter.Instance,
            Bindings =
            {
                new Binding("Line"),
                new Binding("DataContext.ProcessOutput.IsOutputHighlightEnabled") { Source = this },
                new Binding("DataContext.ProcessOutput.MergedErrorPatterns") { Source = this },
                new Binding("DataContext.ProcessOutput.MergedWarningPatterns") { Source = this }
            }
        });
        row.Child = highlight;

        // Fixed widths of 65 and 130 pixels keep the time and module columns aligned across rows;
        // the line takes the remaining width.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("65,130,*")
        };
        highlight.Child = columns;

        var time = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,monospace"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The binding formats the UTC value as is, with no local-time conversion, so 14:03:07 UTC
        // shows as 14:03:07.
        time.Bind(TextBlock.TextProperty, new Binding("TimestampUtc") { StringFormat = "{0:HH:mm:ss}" });
        time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("TextHint"));
        columns.Children.Add(time);

        var moduleName = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(moduleName, 1);
        moduleName.Bind(TextBlock.TextProperty, new Binding("ModuleName"));
        moduleName.Bind(TextBlock.ForegroundProperty, moduleName.GetResourceObservable("PrimaryBrush"));
        columns.Children.Add(moduleName);

        // SelectableTextBlock lets the user select and copy output text. NoWrap keeps every entry
        // one line tall.
        var line = new SelectableTextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,monospace"),
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(line, 2);
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("TextPrimary"));
        columns.Children.Add(line);

        return row;
    }
}

public enum MainWindowHotkey
{
    None,
    ToggleWorkspace,
    StartSelectedModule,
    StopSelectedModule,
    RestartSelectedModule,
    ToggleLogs,
    AddCustomProcess,
    AddGroup,
    ImportModule,
    AddControlledCustomProcess,
    AddStreamRecorder,
    AddInputDirectShow,
    AddWebTranscoderHd,
    AddWebRadio,
    AddWebcamTranscoder
}

public static class MainWindowHotkeys
{
#nullable enable
    /// <summary>
    /// Checks run in a fixed order. Ctrl+Shift+P works in any workspace. F5 with no modifier, Shift
    /// or Ctrl+Shift controls the selected module only in the transcoder workspace. Ctrl+F5 passes
    /// those checks and reaches the switch as AddWebRadio.
    /// </summary>
    public static MainWindowHotkey Resolve(Key key, KeyModifiers modifiers, bool isTranscoderWorkspace)
    {
        if (modifiers == (KeyModifiers.Control | KeyModifiers.Shift) && key == Key.P)
            return MainWindowHotkey.ToggleWorkspace;

        if (key == Key.F5 && isTranscoderWorkspace)
        {
            if (modifiers == KeyModifiers.None)
                return MainWindowHotkey.StartSelectedModule;
            if (modifiers == KeyModifiers.Shift)
                return MainWindowHotkey.StopSelectedModule;
            if (modifiers == (KeyModifiers.Control | KeyModifiers.Shift))
                return MainWindowHotkey.RestartSelectedModule;
        }

        // Everything below requires exactly Control with no other modifier. For example,
        // Ctrl+Shift+L or Alt+F5 returns None here.
        if (modifiers != KeyModifiers.Control)
            return MainWindowHotkey.None;

        if (key == Key.L)
            return MainWindowHotkey.ToggleLogs;

        // Ctrl+L is handled before this check, so it toggles logs in any workspace. All add/import
        // shortcuts below apply only in the transcoder workspace.
        if (!isTranscoderWorkspace)
            return MainWindowHotkey.None;

        return key switch
        {
            Key.N => MainWindowHotkey.AddCustomProcess,
            Key.G => MainWindowHotkey.AddGroup,
            Key.I => MainWindowHotkey.ImportModule,
            Key.F1 => MainWindowHotkey.AddControlledCustomProcess,
            Key.F2 => MainWindowHotkey.AddStreamRecorder,
            Key.F3 => MainWindowHotkey.AddInputDirectShow,
            Key.F4 => MainWindowHotkey.AddWebTranscoderHd,
            Key.F5 => MainWindowHotkey.AddWebRadio,
            Key.F6 => MainWindowHotkey.AddWebcamTranscoder,
            _ => MainWindowHotkey.None
        };
    }
#nullable restore

    /// <summary>
    /// Returns lowercase type text for each hotkey that adds a specific module kind. AddGroup,
    /// ImportModule and every other value give null.
    /// </summary>
    public static string? ModuleTypeOf(MainWindowHotkey hotkey) => hotkey switch
    {
        MainWindowHotkey.AddCustomProcess => "custom process",
        MainWindowHotkey.AddControlledCustomProcess => "controlled custom process",
        MainWindowHotkey.AddStreamRecorder => "stream recorder",
        MainWindowHotkey.AddInputDirectShow => "input directshow",
        MainWindowHotkey.AddWebTranscoderHd => "web transcoder hd",
        MainWindowHotkey.AddWebRadio => "web radio",
        MainWindowHotkey.AddWebcamTranscoder => "webcam transcoder 720p",
        _ => null
    };
}
