/*
 * Builds, in code, Avalonia controls for items in the playout workspace: a card for one day of a
 * schedule week, and three text cells that show an item's Name. Each builder returns a new control
 * tree. Its bindings resolve against whatever DataContext the host gives it, so the bound item
 * must expose the property names used here. The day card sends pointer presses and moves to
 * handlers on the view passed in, so each card is tied to that view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Controls;
using LantaNix.UI.Converters;

namespace LantaNix.UI.Views.Pages
{
    public partial class PlayoutWorkspaceView : UserControl
    {
        private static class WorkspaceItemTemplates
        {
            public static Control BuildScheduleWeekDay(PlayoutWorkspaceView view)
            {
                var border = new Border
                {
                    Margin = new Thickness(3, 3, 3, 3),
                    Padding = new Thickness(7, 7, 7, 7)
                };
                border.Classes.Add("operator-section");
                // Tunnel routing lets the border see presses and moves on their way down, before
                // the day column or other children inside it. The false argument skips events that
                // are already marked handled.
                border.AddHandler(InputElement.PointerPressedEvent, view.ScheduleWeekDay_OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Tunnel, false);
                border.AddHandler(InputElement.PointerMovedEvent, view.ScheduleWeekDay_OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Tunnel, false);
                // GetResourceObservable keeps following the PrimaryBrush resource, so the brush
                // updates if that resource changes after the card is built.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("PrimaryBrush"));
                // The thickness comes from the item's IsOpenDay value, which
                // BoolToThicknessConverter turns into a Thickness.
                border.Bind(Border.BorderThicknessProperty, new Binding("IsOpenDay")
                {
                    Converter = BoolToThicknessConverter.Instance
                });

                var grid = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                    RowSpacing = 6
                };
                border.Child = grid;

                var header = new StackPanel
                {
                    Spacing = 0
                };
                grid.Children.Add(header);

                var weekdayText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                weekdayText.Bind(TextBlock.TextProperty, new Binding("WeekdayText"));
                header.Children.Add(weekdayText);

                var dayText = new TextBlock();
                dayText.Bind(TextBlock.TextProperty, new Binding("DayText"));
                dayText.Classes.Add("operator-help");
                header.Children.Add(dayText);

                var stateBadge = new StatusBadge
                {
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetRow(stateBadge, 1);
                stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
                stateBadge.Bind(StatusBadge.ToneProperty, new Binding("StateTone"));
                grid.Children.Add(stateBadge);

                var countsText = new TextBlock();
                Grid.SetRow(countsText, 2);
                countsText.Bind(TextBlock.TextProperty, new Binding("CountsText"));
                countsText.Classes.Add("operator-help");
                grid.Children.Add(countsText);

                // MinHeight keeps the column at least 220 tall even when the star row has little
                // space left.
                var dayColumn = new ScheduleDayColumn
                {
                    MinHeight = 220
                };
                Grid.SetRow(dayColumn, 3);
                // The item's Blocks value feeds the column's Segments.
                dayColumn.Bind(ScheduleDayColumn.SegmentsProperty, new Binding("Blocks"));
                grid.Children.Add(dayColumn);

                return border;
            }

            public static Control BuildNameText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            /// <summary>
            /// Long names are cut off with an ellipsis and stay on one line.
            /// </summary>
            public static Control BuildTrimmedNameText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                return text;
            }

            /// <summary>
            /// Long names wrap onto more lines, so the cell grows taller instead of cutting text.
            /// </summary>
            public static Control BuildWrappedNameText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                text.TextWrapping = TextWrapping.Wrap;
                return text;
            }
        }
    }
}
