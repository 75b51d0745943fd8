/*
 * Builds one schedule rule card in code: a bordered grid showing the rule's name and summary, a
 * status badge, and four buttons that act on that rule. Plain bindings such as "Name" or
 * "StateText" resolve against the card's own DataContext, which is the rule item. Each button's
 * command binding instead walks up to the enclosing PlayoutWorkspaceView and reads the command
 * from that view's DataContext. The empty Binding() passes the rule item itself as the command
 * parameter. Brushes, icons and labels are DynamicResource lookups, so replacing those resources
 * at runtime updates cards that already exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// Static and free of shared state, so each call returns a new, independent tree. The card sets
    /// no DataContext of its own, so its bindings stay unresolved until one is assigned or
    /// inherited from a parent. The RelativeSource command bindings also resolve only after the
    /// card is placed inside a PlayoutWorkspaceView.
    /// </summary>
    private static Border BuildScheduleRuleCard()
    {
        // Column 0 is star-sized and takes whatever width the five Auto columns leave over. The
        // text stack sets no Grid.Column, so it falls into column 0 and is the part that shrinks
        // when the card narrows. The badge and buttons use columns 1 to 5 in left-to-right order:
        // state badge, move earlier, move later, toggle, edit. Only the two move buttons bind
        // IsEnabled, to CanMoveEarlier and CanMoveLater, so the first and last rules can disable
        // them. The toggle and edit buttons have no such binding, so whether they are enabled is
        // left to their commands.
        return new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("CardBg"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 0, 7),
            Padding = new Thickness(11),
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        // Keeps the name line and the summary line close together as one block.
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // Both text lines trim with an ellipsis instead of wrapping, so
                                // long names never push the badge and buttons out of the card.
                                FontWeight = FontWeight.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                [!TextBlock.TextProperty] = new Binding("Name")
                            },
                            new TextBlock
                            {
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Classes = { "operator-help" },
                                [!TextBlock.TextProperty] = new Binding("SummaryText")
                            }
                        }
                    },

                    new StatusBadge
                    {
                        [Grid.ColumnProperty] = 1,
                        [!StatusBadge.TextProperty] = new Binding("StateText"),
                        [!StatusBadge.ToneProperty] = new Binding("StateTone")
                    },

                    new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "rule-move-earlier" },
                        [!Button.CommandProperty] = new Binding("DataContext.MoveScheduleRuleEarlierCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) } },
                        [!Button.CommandParameterProperty] = new Binding(),
                        [!IsEnabledProperty] = new Binding("CanMoveEarlier"),
                        [!ToolTip.TipProperty] = new DynamicResourceExtension("playoutMoveEarlier"),
                        Padding = new Thickness(7, 2),
                        Content = new PathIcon
                        {
                            [!PathIcon.DataProperty] = new DynamicResourceExtension("IconArrowUp"),
                            Width = 12,
                            Height = 12
                        }
                    },

                    new Button
                    {
                        [Grid.ColumnProperty] = 3,
                        Classes = { "rule-move-later" },
                        [!Button.CommandProperty] = new Binding("DataContext.MoveScheduleRuleLaterCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) } },
                        [!Button.CommandParameterProperty] = new Binding(),
                        [!IsEnabledProperty] = new Binding("CanMoveLater"),
                        [!ToolTip.TipProperty] = new DynamicResourceExtension("playoutMoveLater"),
                        Padding = new Thickness(7, 2),
                        Content = new PathIcon
                        {
                            [!PathIcon.DataProperty] = new DynamicResourceExtension("IconArrowDown"),
                            Width = 12,
                            Height = 12
                        }
                    },

                    new Button
                    {
                        [Grid.ColumnProperty] = 4,
                        Classes = { "rule-toggle", "operator-secondary" },
                        [!ContentControl.ContentProperty] = new DynamicResourceExtension("playoutRuleToggle"),
                        [!Button.CommandProperty] = new Binding("DataContext.ToggleScheduleRuleCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) } },
                        [!Button.CommandParameterProperty] = new Binding()
                    },

                    new Button
                    {
                        [Grid.ColumnProperty] = 5,
                        [!Button.CommandProperty] = new Binding("DataContext.EditScheduleRuleCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) } },
                        [!Button.CommandParameterProperty] = new Binding(),
                        [!ToolTip.TipProperty] = new DynamicResourceExtension("playoutEdit"),
                        Padding = new Thickness(7, 2),
                        Content = new PathIcon
                        {
                            [!PathIcon.DataProperty] = new DynamicResourceExtension("IconSettings"),
                            Width = 12,
                            Height = 12
                        }
                    }
                }
            }
        };
    }
}
