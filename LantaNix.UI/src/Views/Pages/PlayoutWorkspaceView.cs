/*
 * Builds one row of a graphics-layer list in code: a nine-column grid whose cells bind to
 * properties of the row's data item, such as Layer, SwatchColour, KindText and StateText. Font
 * size, colours and tooltips come from dynamic resources, so they update whenever those resources
 * change. The solo and edit buttons reach commands on the DataContext of the element named
 * PlayoutWorkspaceRoot, and each passes the row's own item as its parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;
using LantaNix.UI.Converters;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private Grid BuildGraphicsLayerRow()
    {
        // The view's name scope is captured so the solo and edit button bindings can look up
        // PlayoutWorkspaceRoot by name.
        var nameScope = Avalonia.Controls.NameScope.GetNameScope(this);

        // Columns match the children in order: layer and swatch sized to content, kind fixed at
        // 90, then detail, target and window splitting the remaining width 1.4 : 1.6 : 1.2, and
        // finally badge, solo and edit sized to content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,90,1.4*,1.6*,1.2*,Auto,Auto,Auto"),
            ColumnSpacing = 10.0,
            Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
        };

        // No column is set on this block, so it falls into column 0 by default.
        var layerText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center
        };
        layerText.Bind(TextBlock.TextProperty, new Binding("Layer"));
        layerText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontM"));
        layerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        grid.Children.Add(layerText);

        // The swatch is filled with the colour converted from the SwatchColour hex string, and
        // ClipToBounds keeps the child thumbnail within the swatch.
        var swatch = new Border
        {
            Width = 44.0,
            Height = 26.0,
            CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
            BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
            ClipToBounds = true
        };
        Grid.SetColumn(swatch, 1);
        swatch.Bind(Border.BackgroundProperty, new Binding("SwatchColour") { Converter = HexToBrushConverter.Instance });
        swatch.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorder"));
        // The thumbnail is the same size as the swatch and covers its colour only while
        // HasThumbnail is true.
        var thumbnail = new FileThumbnail
        {
            Width = 44.0,
            Height = 26.0
        };
        thumbnail.Bind(FileThumbnail.SourcePathProperty, new Binding("ThumbnailPath"));
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        swatch.Child = thumbnail;
        grid.Children.Add(swatch);

        var kindText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(kindText, 2);
        kindText.Bind(TextBlock.TextProperty, new Binding("KindText"));
        grid.Children.Add(kindText);

        var detailText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detailText, 3);
        detailText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        // The tooltip repeats the detail text so the full value can still be read when the
        // ellipsis trims it.
        detailText.Bind(ToolTip.TipProperty, new Binding("DetailText"));
        grid.Children.Add(detailText);

        var targetText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(targetText, 4);
        targetText.Bind(TextBlock.TextProperty, new Binding("TargetText"));
        targetText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        grid.Children.Add(targetText);

        var windowText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(windowText, 5);
        windowText.Bind(TextBlock.TextProperty, new Binding("WindowText"));
        windowText.Classes.Add("operator-help");
        grid.Children.Add(windowText);

        var stateBadge = new StatusBadge();
        Grid.SetColumn(stateBadge, 6);
        stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
        stateBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        grid.Children.Add(stateBadge);

        var soloButton = new ToggleButton
        {
            Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
        };
        Grid.SetColumn(soloButton, 7);
        // Because the binding is two-way, a click writes the new IsSolo value back to the row
        // item, and the same click also runs the bound command.
        soloButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSolo") { Mode = BindingMode.TwoWay });
        soloButton.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.ToggleSoloGraphicsLayerCommand")
        {
            NameScope = new WeakReference<INameScope?>(nameScope)
        });
        // An empty binding passes the row's data item itself as the command parameter.
        soloButton.Bind(Button.CommandParameterProperty, new Binding());
        soloButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutGraphicsSolo"));
        // If the resource is missing or is not a Geometry, the cast yields null and the icon draws
        // nothing.
        soloButton.Content = new PathIcon
        {
            Data = this.FindResource("IconPlay") as Geometry,
            Width = 11.0,
            Height = 11.0
        };
        grid.Children.Add(soloButton);

        var editButton = new Button
        {
            Padding = new Thickness(6.0, 2.0, 6.0, 2.0)
        };
        Grid.SetColumn(editButton, 8);
        editButton.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.EditGraphicsLayerCommand")
        {
            NameScope = new WeakReference<INameScope?>(nameScope)
        });
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        editButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutEdit"));
        editButton.Content = new PathIcon
        {
            Data = this.FindResource("IconSettings") as Geometry,
            Width = 11.0,
            Height = 11.0
        };
        grid.Children.Add(editButton);

        // Every binding in the row resolves against the DataContext the grid receives or inherits
        // once it is placed in the tree.
        return grid;
    }
}
