/*
 * Builds, in code, one bordered card for a live input row: a protocol badge, name and audio lines,
 * source and return lines, loudness and state badges, and probe and edit buttons. Text and badge
 * bindings resolve against the DataContext the card inherits. The two buttons instead reach
 * commands on the DataContext of the element named PlayoutWorkspaceRoot, through bindings looked
 * up in the name scope the caller passes. So that scope must contain that root element, and the
 * loudness badge is registered in it as well.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages
{
    public partial class PlayoutWorkspaceView : UserControl
    {
        private static Border BuildLiveInputCard(INameScope nameScope)
        {
            var card = new Border();
            // Dynamic resource bindings let the card's brushes follow later resource changes, such
            // as a theme switch, instead of fixing them when the card is built.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBg"));
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorder"));
            card.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            card.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
            card.Margin = new Thickness(0d, 0d, 0d, 9d);
            card.Padding = new Thickness(12d, 12d, 12d, 12d);

            var grid = new Grid();
            card.Child = grid;
            // Name and source share the width left after the three Auto columns in a 2:3 ratio;
            // with 500 pixels left over, the name gets 200 and the source 300.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(2d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            grid.ColumnSpacing = 9d;

            var protocolBadge = new StatusBadge();
            // No column is set, so the badge stays in the default column 0.
            grid.Children.Add(protocolBadge);
            protocolBadge.Bind(StatusBadge.TextProperty, new Binding("ProtocolText"));
            protocolBadge.Tone = "Info";
            protocolBadge.VerticalAlignment = VerticalAlignment.Center;

            var namePanel = new StackPanel();
            grid.Children.Add(namePanel);
            Grid.SetColumn(namePanel, 1);
            namePanel.Spacing = 2d;
            namePanel.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            namePanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 14d;
            nameText.FontWeight = FontWeight.SemiBold;
            // Trimming only applies because the star column limits the width; a long name ends in
            // an ellipsis instead of pushing the other columns aside.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var audioText = new TextBlock();
            namePanel.Children.Add(audioText);
            audioText.Bind(TextBlock.TextProperty, new Binding("AudioText"));
            audioText.Classes.Add("operator-help");

            var sourcePanel = new StackPanel();
            grid.Children.Add(sourcePanel);
            Grid.SetColumn(sourcePanel, 2);
            sourcePanel.Spacing = 2d;
            sourcePanel.VerticalAlignment = VerticalAlignment.Center;

            var sourceText = new TextBlock();
            sourcePanel.Children.Add(sourceText);
            sourceText.Bind(TextBlock.TextProperty, new Binding("SourceUri"));
            sourceText.FontFamily = new FontFamily("Consolas");
            sourceText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
            sourceText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip repeats the full source so it can still be read when the line above is
            // trimmed.
            sourceText.Bind(ToolTip.TipProperty, new Binding("SourceUri"));

            var returnText = new TextBlock();
            sourcePanel.Children.Add(returnText);
            returnText.Bind(TextBlock.TextProperty, new Binding("ReturnText"));
            returnText.Classes.Add("operator-help");

            var statusPanel = new StackPanel();
            grid.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 3);
            statusPanel.Orientation = Orientation.Horizontal;
            statusPanel.Spacing = 6d;
            statusPanel.VerticalAlignment = VerticalAlignment.Center;

            var loudnessBadge = new StatusBadge();
            statusPanel.Children.Add(loudnessBadge);
            loudnessBadge.Name = "LiveInputLoudnessBadge";
            // The badge is registered in the caller's scope as well as named, so code holding that
            // scope can find it by this name.
            nameScope.Register("LiveInputLoudnessBadge", loudnessBadge);
            loudnessBadge.Bind(StatusBadge.TextProperty, new Binding("LevelledText"));
            loudnessBadge.Tone = "Info";
            // The loudness badge is shown only while IsLevelled is true.
            loudnessBadge.Bind(Visual.IsVisibleProperty, new Binding("IsLevelled"));
            loudnessBadge.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutLiveInputLoudnessHint"));

            var stateBadge = new StatusBadge();
            statusPanel.Children.Add(stateBadge);
            stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
            // Unlike the fixed Info tone of the other badges, the state badge's tone comes from
            // the item, so its colour can change with the state.
            stateBadge.Bind(StatusBadge.ToneProperty, new Binding("StateTone"));

            var actionPanel = new StackPanel();
            grid.Children.Add(actionPanel);
            Grid.SetColumn(actionPanel, 4);
            actionPanel.Orientation = Orientation.Horizontal;
            actionPanel.Spacing = 6d;
            actionPanel.VerticalAlignment = VerticalAlignment.Center;

            var probeButton = new Button();
            actionPanel.Children.Add(probeButton);
            probeButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutLiveProbeRun"));
            // The '#' path starts at the named workspace root, so the command comes from the
            // workspace's data context rather than from this item.
            probeButton.Bind(Button.CommandProperty, CreateRootBinding("#PlayoutWorkspaceRoot.DataContext.ProbeLiveInputCommand", nameScope));
            // An empty binding passes the card's own DataContext, the live input item, as the
            // command parameter.
            probeButton.Bind(Button.CommandParameterProperty, new Binding());
            probeButton.Classes.Add("operator-secondary");

            var editButton = new Button();
            actionPanel.Children.Add(editButton);
            editButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutEdit"));
            editButton.Bind(Button.CommandProperty, CreateRootBinding("#PlayoutWorkspaceRoot.DataContext.EditLiveInputCommand", nameScope));
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            editButton.Classes.Add("operator-secondary");

            return card;
        }

        /// <summary>
        /// The name scope is set on the binding so the element named after '#' can be looked up. It
        /// is held through a WeakReference, so the binding does not keep the scope alive.
        /// </summary>
        private static Binding CreateRootBinding(string path, INameScope nameScope)
        {
            return new Binding(path) { NameScope = new WeakReference<INameScope>(nameScope) };
        }
    }
}
