/*
 * Builds data-template controls in code for the playout workspace. The nine name builders and the
 * trimmed variant each return a new TextBlock bound to the item's Name. The schedule row builder
 * returns a four-column grid showing start time, title, duration and a status badge. Every call
 * creates new controls, so no instance is shared between items, and all bindings resolve against
 * the DataContext of the item that hosts the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildNameItem1() => CreateNameText();

        public static Control BuildNameItem2() => CreateNameText();

        public static Control BuildNameItem3() => CreateNameText();

        public static Control BuildNameItem4() => CreateNameText();

        public static Control BuildNameItem5() => CreateNameText();

        /// <summary>
        /// Same as the plain name text, plus an ellipsis that appears only when the available width
        /// cuts the name short.
        /// </summary>
        public static Control BuildTrimmedNameItem()
        {
            var text = CreateNameText();
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static Control BuildNameItem6() => CreateNameText();

        public static Control BuildNameItem7() => CreateNameText();

        public static Control BuildNameItem8() => CreateNameText();

        public static Control BuildNameItem9() => CreateNameText();

        public static Control BuildScheduleRow()
        {
            // Only the title column stretches. In a 500-pixel row, margins take 20, three gaps
            // take 30, the fixed columns take 206 and a 60-pixel badge takes 60, which leaves 184
            // for the title.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(96, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                Margin = new Thickness(10, 5, 10, 5)
            };

            // Has no Grid.SetColumn call, so it stays in column 0, the 96-pixel start column.
            var startText = new TextBlock();
            row.Children.Add(startText);
            startText.Bind(TextBlock.TextProperty, new Binding("StartText"));
            startText.FontFamily = new FontFamily("Consolas");
            // Follows the PlayoutFontXS resource through an observable, so the size updates if
            // that resource changes.
            startText.Bind(TextBlock.FontSizeProperty, startText.GetResourceObservable("PlayoutFontXS"));

            var titleText = new TextBlock();
            row.Children.Add(titleText);
            Grid.SetColumn(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var durationText = new TextBlock();
            row.Children.Add(durationText);
            Grid.SetColumn(durationText, 2);
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
            durationText.FontFamily = new FontFamily("Consolas");
            durationText.Bind(TextBlock.FontSizeProperty, durationText.GetResourceObservable("PlayoutFontXS"));

            var statusBadge = new StatusBadge();
            row.Children.Add(statusBadge);
            Grid.SetColumn(statusBadge, 3);
            statusBadge.Bind(StatusBadge.TextProperty, new Binding("StatusText"));
            statusBadge.Bind(StatusBadge.ToneProperty, new Binding("StatusTone"));

            return row;
        }

        /// <summary>
        /// Shared by every name builder, so the Name binding path is set in one place.
        /// </summary>
        private static TextBlock CreateNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }
    }
}
