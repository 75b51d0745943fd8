/*
 * Builds list-row visuals for the playout workspace in code: a name-and-source row, single name
 * text blocks, and a pending media file row with a remove button. Each builder call creates new
 * controls and shares no state with other calls. Bindings use relative paths, so they resolve
 * against whatever DataContext the returned control ends up with.
 */
#pragma warning disable AVLN3001

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace LantaNix.UI.Views.Pages
{
    public partial class PlayoutWorkspaceView : global::Avalonia.Controls.UserControl
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// Stacks the item's Name above its SourceUri, one unit apart, with the source shown in
            /// the smaller help style.
            /// </summary>
            public static Control BuildSourceItem()
            {
                var panel = new StackPanel { Spacing = 1 };

                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                panel.Children.Add(nameText);

                var sourceText = new TextBlock();
                sourceText.Bind(TextBlock.TextProperty, new Binding("SourceUri"));
                sourceText.Classes.Add("operator-help");
                // Long source URIs are cut with an ellipsis when the row is too narrow, instead of
                // wrapping or widening the list.
                sourceText.TextTrimming = TextTrimming.CharacterEllipsis;
                panel.Children.Add(sourceText);

                return panel;
            }

            /// <summary>
            /// Each of the numbered name builders returns its own new TextBlock bound to Name, so
            /// every call yields a separate control that can be placed in its own parent.
            /// </summary>
            public static Control BuildNameText1()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText2()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText3()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText4()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText5()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText6()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText7()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildNameText8()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static Control BuildPendingMediaFileItem()
            {
                // The star column takes all width left after the Auto button column, so long file
                // names are trimmed rather than pushing the remove button out of view.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Margin = new Thickness(0, 3)
                };

                var infoPanel = new StackPanel { Spacing = 1 };
                grid.Children.Add(infoPanel);

                var fileNameText = new TextBlock();
                fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
                // The file name is set in semibold above the path so it reads as the row's main
                // label.
                fileNameText.FontWeight = FontWeight.SemiBold;
                fileNameText.TextTrimming = TextTrimming.CharacterEllipsis;
                infoPanel.Children.Add(fileNameText);

                var fullPathText = new TextBlock();
                fullPathText.Bind(TextBlock.TextProperty, new Binding("FullPath"));
                fullPathText.Classes.Add("operator-help");
                // Full paths are usually the longest text in the row, so they are trimmed with an
                // ellipsis just like the name.
                fullPathText.TextTrimming = TextTrimming.CharacterEllipsis;
                infoPanel.Children.Add(fullPathText);

                var removeButton = new Button();
                grid.Children.Add(removeButton);
                // Column 1 is the Auto column, so the button sits at the right edge and sizes to
                // its single glyph.
                Grid.SetColumn(removeButton, 1);
                removeButton.Content = "×";
                // The binding looks up the workspace view, so the command is taken from the
                // workspace's DataContext rather than from the row's file item, which carries no
                // such command.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemovePendingMediaFileCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) }
                });
                // An empty binding has no path, so it takes the row's DataContext itself, the file
                // item, and the command receives the file to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                removeButton.Classes.Add("operator-icon");
                // The tooltip follows the resource under this key, so it updates when that
                // resource is replaced instead of keeping the value read when the row was built.
                removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("playoutMediaRemoveFile"));

                return grid;
            }
        }
    }
}
