/*
 * Builds the visual tree for one media row card in code and returns its outer bordered card. The
 * card's text and badges are bound by property name to the row's data context. Colours, font sizes
 * and labels come from dynamic resources. An optional name scope, taken from the service provider,
 * is used to register the age-rating badge. The same scope lets the details button bind to a
 * command on the element named PlayoutWorkspaceRoot rather than on the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private partial class RowBuilders
    {
        /// <summary>
        /// If the provider returns no INameScope, the badge registration is skipped, but the card
        /// is still built.
        /// </summary>
        public static object BuildMediaRowCard(IServiceProvider serviceProvider)
        {
            // The as cast yields null when the service is missing or has another type, so later
            // uses go through a null-conditional call.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            var border = new Border
            {
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(7.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 7.0),
                Padding = new Thickness(11.0)
            };
            // Dynamic resources keep tracking the resource key, so these brushes change when the
            // resource changes.
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBg"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorder"));

            // Only column 1 is star-sized, so it takes all width the five Auto columns leave.
            // Columns hold, in order: thumbnail, text lines, technical info, QC badge,
            // availability badge and action panel.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,2*,Auto,Auto,Auto,Auto"),
                ColumnSpacing = 10.0
            };
            border.Child = grid;

            var fileThumbnail = new FileThumbnail();
            // No column is set here, so the thumbnail sits in column 0 by default.
            grid.Children.Add(fileThumbnail);
            fileThumbnail.Bind(FileThumbnail.SourcePathProperty, new Binding("ThumbnailPath"));

            var stackPanel = new StackPanel
            {
                Spacing = 2.0
            };
            grid.Children.Add(stackPanel);
            Grid.SetColumn(stackPanel, 1);

            var textBlock = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stackPanel.Children.Add(textBlock);
            textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));

            var textBlock2 = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stackPanel.Children.Add(textBlock2);
            textBlock2.Bind(TextBlock.TextProperty, new Binding("MetadataText"));
            textBlock2.Classes.Add("operator-help");
            // The metadata line hides when HasMetadata is false, and the stack panel then gives it
            // no space.
            textBlock2.Bind(Visual.IsVisibleProperty, new Binding("HasMetadata"));

            var textBlock3 = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stackPanel.Children.Add(textBlock3);
            textBlock3.Bind(TextBlock.TextProperty, new Binding("CanonicalPath"));
            textBlock3.Classes.Add("operator-help");

            var textBlock4 = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stackPanel.Children.Add(textBlock4);
            textBlock4.Bind(TextBlock.TextProperty, new Binding("QcDetails"));
            textBlock4.Classes.Add("operator-help");
            textBlock4.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LogWarningBrush"));
            // IsNotNull only tests for null, so an empty QcDetails string still shows an empty
            // warning line.
            textBlock4.Bind(Visual.IsVisibleProperty, new Binding("QcDetails")
            {
                Converter = ObjectConverters.IsNotNull
            });

            var stackPanel2 = new StackPanel
            {
                Spacing = 1.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(stackPanel2);
            Grid.SetColumn(stackPanel2, 2);

            var textBlock5 = new TextBlock();
            stackPanel2.Children.Add(textBlock5);
            textBlock5.Bind(TextBlock.TextProperty, new Binding("TechnicalText"));
            textBlock5.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));

            // Consolas is monospaced, so duration digits keep equal widths from row to row.
            var textBlock6 = new TextBlock
            {
                FontFamily = new FontFamily("Consolas")
            };
            stackPanel2.Children.Add(textBlock6);
            textBlock6.Bind(TextBlock.TextProperty, new Binding("DurationText"));
            textBlock6.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
            textBlock6.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));

            var statusBadge = new StatusBadge();
            grid.Children.Add(statusBadge);
            Grid.SetColumn(statusBadge, 3);
            statusBadge.Bind(StatusBadge.TextProperty, new Binding("QcText"));
            statusBadge.Bind(StatusBadge.ToneProperty, new Binding("QcTone"));

            var statusBadge2 = new StatusBadge();
            grid.Children.Add(statusBadge2);
            Grid.SetColumn(statusBadge2, 4);
            statusBadge2.Bind(StatusBadge.TextProperty, new Binding("AvailabilityText"));
            statusBadge2.Bind(StatusBadge.ToneProperty, new Binding("AvailabilityTone"));

            var stackPanel3 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(stackPanel3);
            Grid.SetColumn(stackPanel3, 5);

            var statusBadge3 = new StatusBadge
            {
                Name = "MediaAgeRatingBadge"
            };
            stackPanel3.Children.Add(statusBadge3);
            // Registering the name lets name-based lookups in that scope find this badge. It is
            // skipped when no scope was supplied.
            nameScope?.Register("MediaAgeRatingBadge", statusBadge3);
            statusBadge3.Bind(StatusBadge.TextProperty, new Binding("AgeRatingLabel"));
            // Unlike the QC and availability badges, this tone is a fixed value and not bound to
            // the data.
            statusBadge3.Tone = "Muted";
            statusBadge3.Bind(Visual.IsVisibleProperty, new Binding("HasAgeRating"));
            statusBadge3.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutMediaAgeRating"));

            var statusBadge4 = new StatusBadge();
            stackPanel3.Children.Add(statusBadge4);
            statusBadge4.Bind(StatusBadge.TextProperty, new Binding("RestrictionText"));
            statusBadge4.Tone = "Warning";
            statusBadge4.Bind(Visual.IsVisibleProperty, new Binding("HasRestriction"));

            var button = new Button();
            stackPanel3.Children.Add(button);
            button.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutMediaDetails"));
            // The # prefix resolves the element named PlayoutWorkspaceRoot through the given name
            // scope. The path then reads EditMediaAssetCommand from that element's DataContext,
            // not from the row. The weak reference stops the binding from keeping the scope alive.
            button.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.EditMediaAssetCommand")
            {
                NameScope = new WeakReference<INameScope?>(nameScope)
            });
            // A path-less Binding yields the row's own data context, so the command receives the
            // media item of this card.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Classes.Add("operator-secondary");

            // The border is the root of the tree; every other control hangs under it through the
            // grid.
            return border;
        }
    }
}
