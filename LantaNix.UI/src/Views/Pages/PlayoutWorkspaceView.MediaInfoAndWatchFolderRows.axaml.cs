/*
 * Builds, in code rather than markup, the rows of two lists in the playout workspace: one
 * describing media info and one describing a watch folder. Each row is a bordered grid whose texts
 * and badges bind by property name to the item it displays, so the builders keep no data
 * themselves. The watch-folder row's edit button reaches past its item to the workspace's own data
 * context and hands the item over as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// Static because it reads nothing from the view. The fixed 110-pixel first column keeps
    /// headers aligned from row to row, and the star column takes whatever width the badge column
    /// leaves.
    /// </summary>
    private static Control BuildMediaInfoRow()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 7, 0, 1)
        };
        // Binding to the resource observable, rather than reading the brush once, lets the border
        // follow "CardBorder" when that resource changes or resolves after the row joins the tree.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("CardBorder"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 9
        };
        border.Child = grid;

        var header = new TextBlock { FontWeight = FontWeight.SemiBold };
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        grid.Children.Add(header);

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var codec = new TextBlock();
        codec.Bind(TextBlock.TextProperty, new Binding("CodecText"));
        details.Children.Add(codec);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("operator-help");
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        details.Children.Add(detail);

        var flags = new StatusBadge { Tone = "Info" };
        Grid.SetColumn(flags, 2);
        flags.Bind(StatusBadge.TextProperty, new Binding("FlagsText"));
        // The badge is hidden whenever HasFlags is false, whatever FlagsText holds.
        flags.Bind(Visual.IsVisibleProperty, new Binding("HasFlags"));
        grid.Children.Add(flags);

        return border;
    }

    /// <summary>The watch-folder manager's rows, set on its list when the view is built.</summary>
    private IDataTemplate CreateWatchFolderItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildWatchFolderRow());

    /// <summary>
    /// An instance method, unlike the media-info builder, because the edit binding needs this
    /// view's name scope. The template calls it once for each row it builds.
    /// </summary>
    private Control BuildWatchFolderRow()
    {
        var border = new Border { Margin = new Thickness(0, 0, 0, 7) };
        border.Classes.Add("operator-section");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 9
        };
        border.Child = grid;

        var texts = new StackPanel { Spacing = 2 };
        grid.Children.Add(texts);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        // Ellipsis trimming keeps a long path to a single line, so the badge and button keep their
        // Auto widths.
        var path = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        path.Classes.Add("operator-help");
        path.Bind(TextBlock.TextProperty, new Binding("CanonicalPath"));
        texts.Children.Add(path);

        var status = new StatusBadge();
        Grid.SetColumn(status, 1);
        status.Bind(StatusBadge.TextProperty, new Binding("StatusText"));
        status.Bind(StatusBadge.ToneProperty, new Binding("StatusTone"));
        grid.Children.Add(status);

        var editButton = new Button();
        Grid.SetColumn(editButton, 2);
        editButton.Classes.Add("operator-secondary");
        editButton.Bind(ContentControl.ContentProperty, editButton.GetResourceObservable("playoutEdit"));
        // The row's DataContext is the watch-folder item, so the command is looked up on the
        // element named PlayoutWorkspaceRoot through this view's name scope. The weak reference
        // does not keep that scope alive.
        editButton.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.EditMediaWatchFolderCommand")
        {
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // An empty Binding targets the DataContext itself, so the command receives this row's
        // item.
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(editButton);

        return border;
    }
}
