/*
 * Builds a horizontal header row with a semi-bold title beside a status badge, all filled by
 * bindings to the inherited data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildSummaryHeader()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5d,
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new TextBlock();
        panel.Children.Add(title);
        // The binding names only a path with no source, so the text resolves once the panel
        // inherits a DataContext from where it is placed.
        title.Bind(TextBlock.TextProperty, new Binding("WindowText"));
        title.FontWeight = FontWeight.SemiBold;
        title.VerticalAlignment = VerticalAlignment.Center;

        var badge = new StatusBadge();
        panel.Children.Add(badge);
        // Badge text and tone bind to separate properties of that same context.
        badge.Bind(StatusBadge.TextProperty, new Binding("SummaryText"));
        badge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));

        return panel;
    }
}
