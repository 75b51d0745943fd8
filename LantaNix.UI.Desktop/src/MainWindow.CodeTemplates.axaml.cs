/*
 * Builds the code-defined data templates that MainWindow's item lists use: process output lines
 * with a timestamp and a highlight background, priority and time-unit values turned into text by
 * converters, plain text lines, and player-link buttons placed in a wrap panel. Each template
 * ignores its item argument and builds new controls on every call, so item data reaches them only
 * through bindings on their DataContext. The output-line background also needs window-level
 * view-model settings, which CreateMainWinBinding reaches through the element named MainWin. Theme
 * colours are bound through resource observables, so they follow later resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Converters;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Binding to a property path below the element named MainWin.
    /// </summary>
    private Binding CreateMainWinBinding(string path)
    {
        // Looks up the name scope registered on this window, where the "#MainWin" element
        // reference is resolved. Holding it through a WeakReference keeps the binding from keeping
        // the scope alive.
        var nameScope = Avalonia.Controls.NameScope.GetNameScope(this);
        // For example, the path "DataContext.IsOutputHighlightEnabled" becomes
        // "#MainWin.DataContext.IsOutputHighlightEnabled". This reads the window's view model
        // rather than the output line that is the template's DataContext.
        return new Binding($"#MainWin.{path}")
        {
            NameScope = new WeakReference<INameScope?>(nameScope)
        };
    }

    /// <summary>
    /// One line of process output: timestamp and highlighted text.
    /// </summary>
    private IDataTemplate CreateOutputLineTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Padding = new Thickness(0, 1, 0, 1)
            };
            // The converter receives the four values in this order: the line text, the highlight
            // flag, the error patterns and the warning patterns. Reordering the bindings changes
            // what it reads at each position. A change to any of the four values recomputes the
            // background.
            border.Bind(Border.BackgroundProperty, new MultiBinding
            {
                Converter = OutputLineHighlightConverter.Instance,
                Bindings =
                {
                    new Binding("Line"),
                    CreateMainWinBinding("DataContext.IsOutputHighlightEnabled"),
                    CreateMainWinBinding("DataContext.MergedErrorPatterns"),
                    CreateMainWinBinding("DataContext.MergedWarningPatterns")
                }
            });

            // The first column is a fixed 58 pixels wide and holds the timestamp. The line text
            // takes all remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("58,*")
            };
            border.Child = grid;

            // StringFormat only formats TimestampUtc, so a value at 14:05:09 UTC shows as
            // "14:05:09" with no conversion to local time.
            var timestampText = new TextBlock
            {
                FontSize = 10,
                FontFamily = new FontFamily("Consolas,monospace"),
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("TimestampUtc") { StringFormat = "{0:HH:mm:ss}" }
            };
            // The observable re-applies "TextHint" whenever that resource changes, for example on
            // a theme switch.
            timestampText.Bind(TextBlock.ForegroundProperty, timestampText.GetResourceObservable("TextHint"));
            grid.Children.Add(timestampText);

            // Output lines are selectable so their text can be copied. NoWrap keeps each output
            // line on a single row.
            var lineText = new SelectableTextBlock
            {
                FontSize = 11,
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                TextWrapping = TextWrapping.NoWrap,
                LineHeight = 18,
                [!TextBlock.TextProperty] = new Binding("Line")
            };
            Grid.SetColumn(lineText, 1);
            lineText.Bind(TextBlock.ForegroundProperty, lineText.GetResourceObservable("TextPrimary"));
            grid.Children.Add(lineText);

            return border;
        });

    /// <summary>
    /// A Binding with no path binds to the item itself, and the converter maps that value to
    /// display text.
    /// </summary>
    private IDataTemplate CreateProcessPriorityTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = ProcessPriorityToTextConverter.Instance }
        });

    private IDataTemplate CreateTimeUnitTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = TimeUnitToLocalizedConverter.Instance }
        });

    /// <summary>
    /// Shows the item itself as monospace text. The horizontal panel holds only this one text
    /// block.
    /// </summary>
    private IDataTemplate CreatePlainLineTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 1, 0, 1)
            };

            var text = new TextBlock
            {
                FontSize = 11,
                FontFamily = new FontFamily("Consolas,monospace"),
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding()
            };
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));
            panel.Children.Add(text);

            return panel;
        });

    /// <summary>
    /// A WrapPanel as the items panel lets link buttons flow onto new rows when the width runs out.
    /// </summary>
    private ITemplate<Panel?> CreatePlayerLinksPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });

    /// <summary>
    /// A play link: button that plays on click and offers a remove command in its context menu.
    /// </summary>
    private IDataTemplate CreatePlayerLinkTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(4),
                FontSize = 12,
                Foreground = Brushes.White,
                [!ToolTip.TipProperty] = new Binding("Url")
            };
            button.Bind(Button.BackgroundProperty, button.GetResourceObservable("PrimaryBrush"));
            // Each button gets its own subscription to the window's click handler, and likewise
            // for the remove item below.
            button.Click += PlayerLink_Click;

            var removeItem = new MenuItem();
            removeItem.Bind(MenuItem.HeaderProperty, removeItem.GetResourceObservable("moduleContextRemove"));
            removeItem.Click += RemovePlayerLink_Click;
            button.ContextMenu = new ContextMenu
            {
                Items = { removeItem }
            };

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            button.Content = content;

            // The icon geometry is looked up once, when the template builds the button, and is not
            // observed afterwards. A resource that is not a Geometry gives null here.
            content.Children.Add(new PathIcon
            {
                Data = this.FindResource("IconPlay") as Geometry,
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center
            });

            content.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            });

            return button;
        });
}
