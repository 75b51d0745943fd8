/*
 * Builds the row controls in code for the missed-item list and the as-run list, plus a plain name
 * item. Each builder returns a new control tree, so every call yields controls for one row only.
 * Text and badge state come from bindings whose string paths resolve at runtime against the
 * DataContext the row inherits. Font sizes follow the "PlayoutFontXS" resource whenever it
 * changes. Both rows use the same column gap and vertical margin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildMissedItemRow()
    {
        // Star columns share the width left after the 90-pixel column, the auto-sized badge and
        // three 9-pixel gaps. At 400 px wide with a 60 px badge, 223 px remain, so Name gets about
        // 149 px and Category about 74 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(2, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(90, GridUnitType.Pixel),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            ColumnSpacing = 9,
            Margin = new Thickness(0, 2, 0, 2)
        };

        // No column is set, so Name sits in column 0 by default, and ellipsis trimming keeps long
        // names inside their star column.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var category = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(category, 1);
        category.Bind(TextBlock.TextProperty, new Binding("CategoryText"));
        category.Classes.Add("operator-help");
        grid.Children.Add(category);

        // A fixed-width font keeps delivery values of equal length lined up from row to row.
        var delivery = new TextBlock { FontFamily = new FontFamily("Consolas") };
        Grid.SetColumn(delivery, 2);
        delivery.Bind(TextBlock.TextProperty, new Binding("DeliveryText"));
        delivery.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
        grid.Children.Add(delivery);

        var badge = new StatusBadge();
        Grid.SetColumn(badge, 3);
        badge.Bind(StatusBadge.TextProperty, new Binding("Missed"));
        badge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        grid.Children.Add(badge);

        return grid;
    }

    private static Control BuildAsRunRow()
    {
        // The two fixed columns keep start time and duration aligned down the list. Four 9-pixel
        // gaps take 36 px before the star columns split the remaining width 2:1 between Title and
        // Block.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(150, GridUnitType.Pixel),
                new ColumnDefinition(70, GridUnitType.Pixel),
                new ColumnDefinition(2, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            ColumnSpacing = 9,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var started = new TextBlock { FontFamily = new FontFamily("Consolas") };
        started.Bind(TextBlock.TextProperty, new Binding("StartedText"));
        started.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
        grid.Children.Add(started);

        var duration = new TextBlock { FontFamily = new FontFamily("Consolas") };
        Grid.SetColumn(duration, 1);
        duration.Bind(TextBlock.TextProperty, new Binding("Duration"));
        duration.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
        grid.Children.Add(duration);

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var block = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(block, 3);
        block.Bind(TextBlock.TextProperty, new Binding("Block"));
        block.Classes.Add("operator-help");
        grid.Children.Add(block);

        // The auto-sized result column takes the width its text needs without trimming, so the
        // star columns absorb any shortfall.
        var result = new TextBlock();
        Grid.SetColumn(result, 4);
        result.Bind(TextBlock.TextProperty, new Binding("ResultText"));
        result.Classes.Add("operator-help");
        grid.Children.Add(result);

        return grid;
    }

    /// <summary>
    /// Returns a bare text block bound to Name, with no layout or styling of its own.
    /// </summary>
    private static Control BuildNameItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        return name;
    }
}
