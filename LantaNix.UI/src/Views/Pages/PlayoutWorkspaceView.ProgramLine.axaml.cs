/*
 * Builds two row layouts for the playout workspace: a program line and a program host row. Each
 * method returns a new Grid whose children bind by name to the row's data context. A program line
 * expects KindText, CanonicalRoot, CapacityText, StateText and Tone. A host row expects
 * EndpointName, StartedText, DurationText, StateText and Tone. Neither method keeps state, so
 * every call builds a fresh tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// 2* is the only star column, so column 1 takes all the width left over. With ellipsis
    /// trimming, a long root is cut short while the badges and capacity text keep their natural
    /// size. The first badge always has the Info tone; the last binds its tone.
    /// </summary>
    private Grid CreateProgramLine()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,2*,Auto,Auto"),
            ColumnSpacing = 9,
            Margin = new Thickness(0, 3),
            Children =
            {
                new StatusBadge { [!StatusBadge.TextProperty] = new Binding("KindText"), Tone = "Info" },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("CanonicalRoot"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("CapacityText"),
                    Classes = { "operator-help" },
                    VerticalAlignment = VerticalAlignment.Center
                },
                new StatusBadge { [Grid.ColumnProperty] = 3, [!StatusBadge.TextProperty] = new Binding("StateText"), [!StatusBadge.ToneProperty] = new Binding("Tone") }
            }
        };
    }
    /// <summary>
    /// The name and start time stack in the star column. The duration uses Consolas, a monospaced
    /// font, so its width stays steady as the digits change.
    /// </summary>
    private Grid CreateProgramHost()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 4),
            Children =
            {
                new StackPanel
                {
                    Spacing = 1,
                    Children =
                    {
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("EndpointName"), FontWeight = FontWeight.SemiBold },
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("StartedText"), Classes = { "operator-help" } }
                    }
                },
                new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("DurationText"), FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center },
                new StatusBadge { [Grid.ColumnProperty] = 2, [!StatusBadge.TextProperty] = new Binding("StateText"), [!StatusBadge.ToneProperty] = new Binding("Tone") }
            }
        };
    }
}
