/*
 * Builds in code the item templates for the settings page's lists. One template shows each item's
 * DisplayName, and two render warning and error pattern rows. Each pattern row is a rounded,
 * padded border around a two-column grid holding the item's text and a remove button. The
 * templates are static and shared by every instance of the view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LantaNix.UI.Views.Pages;

public partial class SettingsView : UserControl
{
    private static readonly IDataTemplate DisplayNameTemplate =
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName")
        });

    private static readonly IDataTemplate WarningPatternTemplate =
        new FuncDataTemplate<object>((_, _) => BuildWarningPatternRow());

    /// <summary>
    /// Error rows differ from warning rows: they use a larger font and trim overflowing text with
    /// an ellipsis instead of taking a themed foreground.
    /// </summary>
    private static readonly IDataTemplate ErrorPatternTemplate =
        new FuncDataTemplate<object>((_, _) => BuildErrorPatternRow());

    private static Control BuildWarningPatternRow()
    {
        var text = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontFamily = new FontFamily("Consolas,monospace"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource lets the text colour follow theme changes at runtime.
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));

        return BuildPatternRow(text, CreateRemoveButton("RemoveWarningPatternCommand"));
    }

    private static Control BuildErrorPatternRow()
    {
        var text = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        return BuildPatternRow(text, CreateRemoveButton("RemoveErrorPatternCommand"));
    }

    private static Control BuildPatternRow(TextBlock text, Button removeButton)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        grid.Children.Add(text);
        grid.Children.Add(removeButton);

        var border = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(10, 6, 10, 6),
            Margin = new Avalonia.Thickness(0, 2, 0, 2),
            Child = grid
        };
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SectionBg"));
        return border;
    }

    private static Button CreateRemoveButton(string commandName)
    {
        var button = new Button
        {
            Content = "x",
            [!Button.CommandProperty] = new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            },
            [!Button.CommandParameterProperty] = new Binding()
        };
        Grid.SetColumn(button, 1);
        button.Classes.Add("removeBtn");
        return button;
    }
}
