/*
 * Builds the visual tree for one schedule block row in code: a grid holding a category stripe,
 * name and category, duration, trigger with an armed badge, event count, and quick-add and edit
 * buttons. Cells bind to paths on the row's data context such as Name, TriggerText and Block. The
 * buttons instead take their commands from the DataContext of the element named
 * "PlayoutWorkspaceRoot". Each row gets its own name scope, where several children are registered
 * by name before the scope is completed and the grid is returned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.Core;
using LantaNix.UI.Controls;
using System;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// Resolves the element name in this view's name scope, not the row's own scope, so a row whose
    /// DataContext is a row item can still reach the workspace DataContext.
    /// </summary>
    private Binding CreateWorkspaceRootBinding(string path) => new Binding(path)
    {
        ElementName = "PlayoutWorkspaceRoot",
        NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
    };

    /// <summary>
    /// Each call returns a new grid, so rows share no controls or scope. The relative paths resolve
    /// against whatever DataContext the grid receives.
    /// </summary>
    private Grid BuildScheduleBlockRow()
    {
        // One scope per row lets every row reuse the same child names without clashing with other
        // rows or with the view's own scope.
        var nameScope = new NameScope();

        var rowGrid = new Grid
        {
            Name = "ScheduleBlockRowGrid",
            ColumnSpacing = 8,
            Margin = new Thickness(0, 6, 0, 2)
        };
        NameScope.SetNameScope(rowGrid, nameScope);
        nameScope.Register("ScheduleBlockRowGrid", rowGrid);
        // Columns are stripe, four fixed or star columns under the title, duration, trigger, event
        // count, then two under the actions. The star columns 4, 5, 7 and 8 share leftover width
        // 2:2.4:1.2:1.2. For example, 1360 px left gives 200 px per star: 400, 480, 240 and 240,
        // all above their minimum widths.
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 360 });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.4, GridUnitType.Star), MinWidth = 140 });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 120 });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 120 });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92, GridUnitType.Pixel) });

        // Category colour stripe
        var categoryStripe = new Border
        {
            Name = "BlockCategoryStripe",
            Width = 4,
            Height = 24,
            CornerRadius = new CornerRadius(2, 2, 2, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // With no column set, the stripe stays in column 0, the 6 px column.
        rowGrid.Children.Add(categoryStripe);
        nameScope.Register("BlockCategoryStripe", categoryStripe);
        categoryStripe.Bind(Border.BackgroundProperty, new Binding("CategoryColorHex"));

        // Block name and category
        var titlePanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 1);
        // Spanning columns 1 to 5 gives the name and category 312 fixed pixels plus two star
        // columns, with at least 500 px more from the minimum widths.
        Grid.SetColumnSpan(titlePanel, 5);
        rowGrid.Children.Add(titlePanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titlePanel.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // A dynamic resource binding makes the size follow later changes to the PlayoutFontM
        // resource.
        nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontM"));

        var categoryText = new TextBlock();
        titlePanel.Children.Add(categoryText);
        categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
        categoryText.Classes.Add("operator-help");

        // Duration
        var durationText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(durationText, 6);
        rowGrid.Children.Add(durationText);
        durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        durationText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontS"));
        durationText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

        // Trigger
        var triggerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge sits in the Auto column and the text in the star column, so the text gets
        // whatever width the badge leaves.
        Grid.SetColumn(triggerGrid, 7);
        rowGrid.Children.Add(triggerGrid);

        var armedBadge = new StatusBadge
        {
            Tone = "Info"
        };
        triggerGrid.Children.Add(armedBadge);
        armedBadge.Bind(StatusBadge.TextProperty, new DynamicResourceExtension("playoutScheduleArmedMark"));
        // The armed badge shows only while WaitsForMark is true.
        armedBadge.Bind(Visual.IsVisibleProperty, new Binding("WaitsForMark"));

        var triggerText = new TextBlock
        {
            Name = "ScheduleBlockTriggerText",
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        triggerGrid.Children.Add(triggerText);
        nameScope.Register("ScheduleBlockTriggerText", triggerText);
        Grid.SetColumn(triggerText, 1);
        triggerText.Bind(TextBlock.TextProperty, new Binding("TriggerText"));
        triggerText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontS"));
        // The tooltip carries the full trigger text, which the cell may cut short with an
        // ellipsis.
        triggerText.Bind(ToolTip.TipProperty, new Binding("TriggerText"));

        // Event count
        var eventCountText = new TextBlock
        {
            Name = "ScheduleBlockEventCountText",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        rowGrid.Children.Add(eventCountText);
        nameScope.Register("ScheduleBlockEventCountText", eventCountText);
        Grid.SetColumn(eventCountText, 8);
        eventCountText.Bind(TextBlock.TextProperty, new Binding("EventCountText"));
        eventCountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontS"));
        eventCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

        // Actions
        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(actionsPanel, 9);
        // The actions span the 40 px and 92 px columns and align right inside those 132 px.
        Grid.SetColumnSpan(actionsPanel, 2);
        rowGrid.Children.Add(actionsPanel);

        var quickAddButton = new Button
        {
            Name = "ScheduleBlockQuickAddButton",
            Padding = new Thickness(8, 3, 8, 3)
        };
        actionsPanel.Children.Add(quickAddButton);
        nameScope.Register("ScheduleBlockQuickAddButton", quickAddButton);
        quickAddButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutAddItem"));
        quickAddButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("playoutQuickAddHint"));
        // The command comes from the workspace, and the parameter is the row's Block, so the
        // workspace command knows which block to add to.
        quickAddButton.Bind(Button.CommandProperty, CreateWorkspaceRootBinding("DataContext.BeginQuickAddScheduleEventCommand"));
        quickAddButton.Bind(Button.CommandParameterProperty, new Binding("Block"));

        var editButton = new Button
        {
            Padding = new Thickness(7, 3, 7, 3)
        };
        actionsPanel.Children.Add(editButton);
        editButton.Bind(Button.CommandProperty, CreateWorkspaceRootBinding("DataContext.EditScheduleBlockCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding("Block"));

        var settingsIcon = new PathIcon
        {
            Width = 12,
            Height = 12
        };
        editButton.Content = settingsIcon;
        // The view's resource lookup is tried first, then the application's. If neither yields a
        // Geometry, Data is null and the button shows an empty icon.
        settingsIcon.Data = (this.FindResource("IconSettings") ?? Application.Current?.FindResource("IconSettings")) as Geometry;

        // Completes the row scope only after all five names have been registered.
        nameScope.Complete();
        return rowGrid;
    }
}
