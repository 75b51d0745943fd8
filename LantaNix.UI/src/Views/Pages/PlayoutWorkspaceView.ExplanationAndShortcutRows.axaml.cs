/*
 * Builds two row layouts in code, each filled by bindings to the row's DataContext: an explanation
 * row that pairs a heading and value with a reason, and a shortcut row that shows either a
 * key-and-description pair or a full-width header. Each call returns a new Grid, so rows share no
 * controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildExplanationRow()
    {
        // The fixed 170-unit first column lines up headings across rows, and the reason text takes
        // the remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var heading = new StackPanel { Spacing = 1 };
        row.Children.Add(heading);

        var what = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        what.Bind(TextBlock.TextProperty, new Binding("What"));
        // The font size is looked up from the PlayoutFontS resource at runtime, so it follows
        // changes to that resource.
        what.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontS"));
        heading.Children.Add(what);

        var value = new TextBlock { TextWrapping = TextWrapping.Wrap };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontS"));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        heading.Children.Add(value);

        var why = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(why, 1);
        why.Bind(TextBlock.TextProperty, new Binding("Why"));
        why.Classes.Add("operator-help");
        row.Children.Add(why);

        return row;
    }

    private static Control BuildShortcutRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var keys = new TextBlock();
        keys.Bind(TextBlock.TextProperty, new Binding("KeysText"));
        keys.Classes.Add("operator-key");
        // "!IsHeader" negates IsHeader. Keys and description hide on header rows while the header
        // below shows, so only one layout is visible for any value.
        keys.Bind(Visual.IsVisibleProperty, new Binding("!IsHeader"));
        row.Children.Add(keys);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(Visual.IsVisibleProperty, new Binding("!IsHeader"));
        row.Children.Add(description);

        var header = new TextBlock { Margin = new Thickness(0, 8, 0, 2) };
        // The header spans both columns so its text can use the full row width, and it reuses
        // Description as its label.
        Grid.SetColumnSpan(header, 2);
        header.Bind(TextBlock.TextProperty, new Binding("Description"));
        header.Classes.Add("operator-column");
        header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        row.Children.Add(header);

        return row;
    }
}
