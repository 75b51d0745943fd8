/*
 * Builds one row of the media job list in code: a three-column grid holding the file name and an
 * optional error line, a status badge, and a progress bar. Every value comes from bindings by
 * property name, so the row shows whatever job item becomes its inherited data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;
#nullable disable
namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildMediaJobRow()
    {
        // Column 0 takes whatever width is left after the auto-sized badge and the fixed 140-pixel
        // progress column.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(2, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(140, GridUnitType.Pixel)
            },
            ColumnSpacing = 9,
            Margin = new Thickness(0, 3, 0, 3)
        };
        // Hides the whole row when the bound item's IsVisible is false.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var details = new StackPanel
        {
            Spacing = 2
        };

        var fileName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        details.Children.Add(fileName);

        var errorMessage = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        errorMessage.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorMessage.Classes.Add("operator-help");
        // A dynamic resource, so the brush follows theme changes at runtime.
        errorMessage.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LogErrorBrush"));
        // The error line is shown only while ErrorMessage is not null.
        errorMessage.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage")
        {
            Converter = ObjectConverters.IsNotNull
        });
        details.Children.Add(errorMessage);

        row.Children.Add(details);

        var state = new StatusBadge();
        Grid.SetColumn(state, 1);
        state.Bind(StatusBadge.TextProperty, new Binding("StateText"));
        state.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        row.Children.Add(state);

        // The 0–100 range makes ProgressPercent a percentage, so 42 fills 42% of the bar.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            MinWidth = 0,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(progress, 2);
        progress.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
        row.Children.Add(progress);

        return row;
    }
}
