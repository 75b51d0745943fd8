/*
 * Builds the rows shown in the playout workspace's lists in code, as grids whose children are
 * bound by property name to each row's data context. Each builder makes a fresh Grid, adds text
 * blocks and StatusBadge controls to columns, and returns it as an object. Only the log entry row
 * uses serviceProvider, to resolve a named-element command binding and a static icon resource.
 */
#nullable enable
namespace LantaNix.UI.Views.Pages
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using LantaNix.UI.Controls;

    public partial class PlayoutWorkspaceView : UserControl
    {
        private partial class RowBuilders
        {
            /// <summary>
            /// The name sits in the star column with ellipsis trimming, so a long endpoint name is
            /// cut short while the state badge keeps its natural width in the Auto column.
            /// </summary>
            public static object BuildEndpointStatusRow(IServiceProvider serviceProvider)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8
                };

                var endpointName = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // With no source given, the binding resolves against the DataContext the row
                // receives, so these property names must exist on the bound item.
                endpointName.Bind(TextBlock.TextProperty, new Binding("EndpointName"));
                grid.Children.Add(endpointName);

                var stateBadge = new StatusBadge();
                Grid.SetColumn(stateBadge, 1);
                stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
                stateBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
                grid.Children.Add(stateBadge);

                return grid;
            }

            /// <summary>
            /// Mirrors the endpoint row with the columns swapped: the badge takes its natural width
            /// first and the message fills what is left.
            /// </summary>
            public static object BuildSeverityMessageRow(IServiceProvider serviceProvider)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 8
                };

                // No Grid.SetColumn call here, so the badge stays in column 0 by default.
                var severityBadge = new StatusBadge();
                severityBadge.Bind(StatusBadge.TextProperty, new Binding("SeverityText"));
                severityBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
                grid.Children.Add(severityBadge);

                var message = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(message, 1);
                message.Bind(TextBlock.TextProperty, new Binding("Message"));
                grid.Children.Add(message);

                return grid;
            }

            public static object BuildLogEntryNoteRow(IServiceProvider serviceProvider)
            {
                // The 90-wide first column keeps start times aligned from row to row, the star
                // column holds the title and note, and the two Auto columns fit the result badge
                // and the note button.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("90,*,Auto,Auto"),
                    ColumnSpacing = 9,
                    Margin = new Thickness(0, 3, 0, 3)
                };

                var started = new TextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                started.Bind(TextBlock.TextProperty, new Binding("StartedText"));
                // A dynamic resource lets the font size follow later changes to PlayoutFontXS.
                started.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
                grid.Children.Add(started);

                var details = new StackPanel
                {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                var title = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.Bind(ToolTip.TipProperty, new Binding("EventId"));
                details.Children.Add(title);

                var note = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                note.Classes.Add("operator-help");
                // When HasNote is false the note is hidden, so the stack panel shrinks to the
                // title alone and stays vertically centred.
                note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
                details.Children.Add(note);

                var resultBadge = new StatusBadge();
                Grid.SetColumn(resultBadge, 2);
                resultBadge.Bind(StatusBadge.TextProperty, new Binding("ResultText"));
                resultBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
                grid.Children.Add(resultBadge);

                var noteButton = new Button
                {
                    Padding = new Thickness(4)
                };
                Grid.SetColumn(noteButton, 3);
                noteButton.Classes.Add("operator-icon");
                // The command comes from the DataContext of the element named PlayoutWorkspaceRoot
                // rather than from the row item, and serviceProvider is passed so the # reference
                // can be resolved.
                noteButton.Bind(Button.CommandProperty,
                    new ReflectionBindingExtension("#PlayoutWorkspaceRoot.DataContext.BeginAsRunNoteCommand").ProvideValue(serviceProvider));
                // An empty Binding passes the row's own item as the parameter, which tells the
                // command which entry to annotate.
                noteButton.Bind(Button.CommandParameterProperty, new Binding());
                noteButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutAsRunAddNote"));
                grid.Children.Add(noteButton);

                var icon = new PathIcon
                {
                    Width = 14,
                    Height = 14
                };
                // The icon is resolved once at build time, so unlike the font size it will not
                // follow later resource changes.
                icon.SetValue(PathIcon.DataProperty, new StaticResourceExtension("IconEdit").ProvideValue(serviceProvider));
                noteButton.Content = icon;

                return grid;
            }
        }
    }
}
