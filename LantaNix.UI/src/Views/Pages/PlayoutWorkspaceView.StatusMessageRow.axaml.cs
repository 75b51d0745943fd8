/*
 * Builds one status message row, a badge beside wrapping text, with every value bound by property
 * name to the row's data context.
 */
namespace LantaNix.UI.Views.Pages;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Controls;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildStatusMessageRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 7,
            Margin = new Thickness(0, 2),
        };

        // The badge sits in column 0, the Auto column, so it takes only the width its text needs.
        var badge = new StatusBadge();
        badge.Bind(StatusBadge.TextProperty, new Binding("Severity"));
        badge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        grid.Children.Add(badge);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the star column; without this call the text would share column 0 and overlap
        // the badge.
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(message);

        return grid;
    }
}
