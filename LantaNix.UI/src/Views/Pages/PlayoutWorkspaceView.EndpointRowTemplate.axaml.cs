/*
 * Builds, in code, the controls for one endpoint row: a six-column grid whose cells bind by
 * property name to whatever object becomes the row's data context. Name and variant stack in
 * column 0, protocol and requirement in column 1, a status badge in 2, confidence text in 3, and
 * activity, encoder and error lines in column 4; column 5 gets no child. Smaller lines share the
 * "operator-help" class or font-size and brush resources looked up dynamically, so a theme change
 * restyles rows already built.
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
    private static class EndpointRowTemplate
    {
        /// <summary>
        /// Each call returns a new grid; none of its bindings names a source, so all of them
        /// resolve against the DataContext the grid inherits from wherever it is placed.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,2*,Auto,Auto,2*,Auto"),
                ColumnSpacing = 9,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var namePanel = new StackPanel { Spacing = 1 };
            // No Grid.SetColumn call follows, so namePanel stays in the default column 0.
            grid.Children.Add(namePanel);

            var endpointName = new TextBlock { FontWeight = FontWeight.SemiBold };
            namePanel.Children.Add(endpointName);
            endpointName.Bind(TextBlock.TextProperty, new Binding("EndpointName"));

            var variantName = new TextBlock();
            namePanel.Children.Add(variantName);
            variantName.Bind(TextBlock.TextProperty, new Binding("VariantName"));
            variantName.Classes.Add("operator-help");

            var protocolPanel = new StackPanel { Spacing = 1 };
            grid.Children.Add(protocolPanel);
            Grid.SetColumn(protocolPanel, 1);

            var protocol = new TextBlock();
            protocolPanel.Children.Add(protocol);
            protocol.Bind(TextBlock.TextProperty, new Binding("Protocol"));

            var requirement = new TextBlock();
            protocolPanel.Children.Add(requirement);
            requirement.Bind(TextBlock.TextProperty, new Binding("RequirementText"));
            requirement.Classes.Add("operator-help");

            var badge = new StatusBadge();
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            badge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
            badge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));

            var confidence = new TextBlock();
            grid.Children.Add(confidence);
            Grid.SetColumn(confidence, 3);
            confidence.Bind(TextBlock.TextProperty, new Binding("ConfidenceText"));
            confidence.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
            confidence.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            confidence.VerticalAlignment = VerticalAlignment.Center;

            var activityPanel = new StackPanel { Spacing = 1 };
            grid.Children.Add(activityPanel);
            Grid.SetColumn(activityPanel, 4);

            var activity = new TextBlock();
            activityPanel.Children.Add(activity);
            activity.Bind(TextBlock.TextProperty, new Binding("ActivityText"));
            activity.FontFamily = new FontFamily("Consolas");
            activity.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));

            var encoder = new TextBlock();
            activityPanel.Children.Add(encoder);
            encoder.Bind(TextBlock.TextProperty, new Binding("EncoderText"));
            encoder.FontFamily = new FontFamily("Consolas");
            encoder.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
            encoder.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // ObjectConverters.IsNotNull hides this line only when EncoderText is null; an empty
            // string keeps it visible and still takes up a line.
            encoder.Bind(Visual.IsVisibleProperty, new Binding("EncoderText") { Converter = ObjectConverters.IsNotNull });

            var error = new TextBlock();
            activityPanel.Children.Add(error);
            error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
            error.Classes.Add("operator-help");
            error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LogWarningBrush"));
            // Long error text is cut with an ellipsis at the width of column 4.
            error.TextTrimming = TextTrimming.CharacterEllipsis;
            error.Bind(Visual.IsVisibleProperty, new Binding("ErrorText") { Converter = ObjectConverters.IsNotNull });

            return grid;
        }
    }
}
