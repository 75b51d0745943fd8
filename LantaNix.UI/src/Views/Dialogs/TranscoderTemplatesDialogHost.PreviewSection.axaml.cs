/*
 * Builds, in code, the visual tree for a preview section: a padded card whose title and list of
 * label/value rows come from bindings on the data context. Bindings resolve by property name at
 * runtime, so the item must expose Accent, Title and Rows, and each row must expose Label and
 * Value. The SectionBg and TextMuted theme resources are bound dynamically, so they follow later
 * resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LantaNix.UI.Views.Dialogs;

public partial class TranscoderTemplatesDialogHost : UserControl
{
    private static IDataTemplate CreatePreviewSectionTemplate()
    {
        // The data item is ignored; a new tree is built each time, and its bindings read the item
        // through the data context.
        return new FuncDataTemplate<object>((_, nameScope) => BuildPreviewSection(nameScope));
    }

    private static Border BuildPreviewSection(INameScope nameScope)
    {
        var section = new Border
        {
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 9)
        };
        section.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SectionBg"));
        // Only the left border is 3 wide, so Accent shows as a stripe on the left edge.
        section.Bind(Border.BorderBrushProperty, new Binding("Accent"));

        var content = new StackPanel
        {
            Spacing = 8
        };
        section.Child = content;

        var title = new TextBlock
        {
            Name = "PreviewSectionTitle",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // With a null scope, the title is simply not registered for name lookup.
        nameScope?.Register("PreviewSectionTitle", title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
        content.Children.Add(title);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPreviewRow())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        content.Children.Add(rows);

        return section;
    }

    private static Grid BuildPreviewRow()
    {
        // Labels get a fixed 130-pixel column; values take the remaining width, and both wrap.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        row.Children.Add(label);

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // The label is left in the default column 0.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        row.Children.Add(value);

        return row;
    }
}
