/*
 * Shows a column header row only while the available width is large enough and the bound workspace
 * is not in tile mode, recomputing visibility on each measure pass before the base measure runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Controls;

public partial class PlayoutOverviewGroup : UserControl
{
    public static readonly StyledProperty<PlayoutWorkspaceViewModel?> WorkspaceProperty =
        AvaloniaProperty.Register<PlayoutOverviewGroup, PlayoutWorkspaceViewModel?>(nameof(Workspace));

    public PlayoutWorkspaceViewModel? Workspace
    {
        get => GetValue(WorkspaceProperty);
        set => SetValue(WorkspaceProperty, value);
    }

    public PlayoutOverviewGroup()
    {
        InitializeComponent();
        // Three fixed pixel columns (230, 120, 220) plus star columns splitting the remainder in a
        // 2:1.7:1.5 ratio.
        ColumnHeaders.ColumnDefinitions = new ColumnDefinitions("230,2*,1.7*,1.5*,120,220");
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Removes 26 from the width, floored at zero; e.g. 1200 gives 1174 (shown), 1180 gives
        // 1154 (hidden).
        UpdateHeaders(Math.Max(0d, availableSize.Width - 26d));
        return base.MeasureOverride(availableSize);
    }

    private void UpdateHeaders(double contentWidth)
    {
        // A null Workspace counts as not tiled, and an unconstrained (infinite) width hides the
        // headers.
        ColumnHeaders.IsVisible = Workspace?.IsOverviewTiles != true
            && double.IsFinite(contentWidth)
            && contentWidth >= 1_160d;
    }
}
