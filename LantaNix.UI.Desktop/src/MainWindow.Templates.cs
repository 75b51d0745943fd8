/*
 * Builds the code-defined data templates the window uses for module cards, enum labels, removable
 * chips, output log lines and names. Each template accepts any item and creates a fresh control
 * tree per item, with the text bound to the item itself or to one of its properties. Colours come
 * from BindResource, so they follow resource changes. The output-line template also binds to the
 * window's DataContext for wrapping, highlight patterns and search text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Converters;

namespace LantaNix.UI.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Binds to the resource observable rather than reading the value once, so the property updates
    /// whenever the resource under that key changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// The empty Binding passes the item itself as content. ModuleCardTemplate is looked up every
    /// time a host is built, and a missing or non-template resource leaves ContentTemplate null.
    /// </summary>
    private IDataTemplate CreateModuleCardHostTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding(),
            ContentTemplate = this.FindResource("ModuleCardTemplate") as IDataTemplate
        });

    /// <summary>
    /// The item, a process priority value, is shown as text through a shared converter instance.
    /// </summary>
    private static IDataTemplate CreateProcessPriorityTextTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = ProcessPriorityToTextConverter.Instance }
        });

    private static IDataTemplate CreateTimeUnitTextTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = TimeUnitToLocalizedConverter.Instance }
        });

    /// <summary>
    /// The "*,Auto" grid gives the text all the width the button does not need, so long values are
    /// cut with an ellipsis and the close button stays visible.
    /// </summary>
    private IDataTemplate CreateRemovableChipTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) =>
        {
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            BindResource(text, TextBlock.ForegroundProperty, "TextSecondary");

            var removeButton = new Button
            {
                Content = new PathIcon
                {
                    Data = this.FindResource("IconClose") as Geometry,
                    Width = 12,
                    Height = 12
                }
            };
            Grid.SetColumn(removeButton, 1);
            BindResource(removeButton, ToolTip.TipProperty, "moduleContextRemove");
            removeButton.Classes.Add("operator-icon");

            var chip = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 2, 0, 0),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { text, removeButton }
                }
            };
            BindResource(chip, Border.BackgroundProperty, "CodeBg");
            return chip;
        });

    private IDataTemplate CreateOutputLineTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) =>
        {
            // The timestamp shows the value of TimestampUtc as given, with no time-zone
            // conversion, for example 14:05:09, in a fixed 58-unit column.
            var timestamp = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TimestampUtc") { StringFormat = "{0:HH:mm:ss}" },
                FontSize = 10,
                FontFamily = new FontFamily("Consolas,monospace"),
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(timestamp, TextBlock.ForegroundProperty, "TextHint");

            // A SelectableTextBlock lets the user select and copy log text.
            var line = new SelectableTextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Line"),
                FontSize = 11,
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                [!TextBlock.TextWrappingProperty] = new Binding("DataContext.IsDetailWrapEnabled")
                {
                    Source = this,
                    Converter = BoolToTextWrappingConverter.Instance
                },
                Margin = new Thickness(0),
                LineHeight = 16
            };
            Grid.SetColumn(line, 1);
            BindResource(line, TextBlock.ForegroundProperty, "TextPrimary");

            // The inner border colours the line from the error and warning patterns, and only when
            // highlighting is enabled, as the converter receives that flag.
            var lineHighlight = new Border
            {
                CornerRadius = new CornerRadius(2),
                [!Border.BackgroundProperty] = new MultiBinding
                {
                    Converter = OutputLineHighlightConverter.Instance,
                    Bindings =
                    {
                        new Binding("Line"),
                        new Binding("DataContext.IsOutputHighlightEnabled") { Source = this },
                        new Binding("DataContext.MergedErrorPatterns") { Source = this },
                        new Binding("DataContext.MergedWarningPatterns") { Source = this }
                    }
                },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("58,*"),
                    Children = { timestamp, line }
                }
            };

            // The search highlight sits on the outer border. It shows in the one-unit strips above
            // and below the inner border, and behind it wherever the inner converter gives no
            // background.
            return new Border
            {
                Padding = new Thickness(0, 1, 0, 1),
                [!Border.BackgroundProperty] = new MultiBinding
                {
                    Converter = SearchHighlightConverter.Instance,
                    Bindings =
                    {
                        new Binding("Line"),
                        new Binding("DataContext.DetailSearchText") { Source = this }
                    }
                },
                Child = lineHighlight
            };
        });

    /// <summary>
    /// Shows the item's Name property, trimmed with an ellipsis when it does not fit.
    /// </summary>
    private static IDataTemplate CreateNameTextTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
}
