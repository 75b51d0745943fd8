/*
 * Binds the workspace view to whichever PlayoutWorkspaceViewModel is its DataContext and reacts to
 * that view model's property changes by moving keyboard focus into the editor or dialog that just
 * opened. Focus moves are deferred with zero-delay DispatcherTimer callbacks so the target
 * controls are laid out first, and each callback checks the view model state again before acting.
 * The view also switches the overview cards between side-by-side and stacked grids based on the
 * left panel width. It starts graphics layer drags once the pointer passes a small threshold and
 * builds small bound controls in code.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.UI.Controls;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using LibVLCSharp.Avalonia;
using Key = Avalonia.Input.Key;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// The left panel must be wider than this to get the side-by-side layout; at exactly 1180 the
    /// cards stay stacked.
    /// </summary>
    private const double OverviewStackedLayoutMaxWidth = 1180d;

    public PlayoutWorkspaceView()
    {
        InitializeComponent();
        // Runs after InitializeComponent because FindControl needs the loaded tree; if the list is
        // missing, the null-forgiving lookup throws here.
        this.FindControl<ItemsControl>("MediaWatchFolderList")!.ItemTemplate = CreateWatchFolderItemTemplate();
        DataContextChanged += OnDataContextChanged;
        // Created but not started here; once started, it raises OnAirClockTick every second.
        _airClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _airClock.Tick += OnAirClockTick;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous view model first ensures that only the current DataContext
        // can trigger focus changes.
        if (_observedViewModel is not null)
            _observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _observedViewModel = DataContext as PlayoutWorkspaceViewModel;
        if (_observedViewModel is not null)
            _observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not PlayoutWorkspaceViewModel requester)
            return;

        // Only the first matching branch runs. Opening the live input editor focuses its default
        // control, and a later LiveInputEditorFocusVersion bump while it is open asks for the name
        // field instead.
        if (e.PropertyName == nameof(PlayoutWorkspaceViewModel.IsLiveInputEditorOpen) && requester.IsLiveInputEditorOpen)
            FocusLiveInputEditor(requester, preferName: false);
        else if (e.PropertyName == nameof(PlayoutWorkspaceViewModel.LiveInputEditorFocusVersion) && requester.IsLiveInputEditorOpen)
            FocusLiveInputEditor(requester, preferName: true);
        else if (e.PropertyName == nameof(PlayoutWorkspaceViewModel.IsScheduleRuleEditorOpen) && requester.IsScheduleRuleEditorOpen)
            FocusScheduleRuleEditorStartControl(requester, StartsNewRule(requester));
        else if (e.PropertyName == nameof(PlayoutWorkspaceViewModel.IsScheduleDestinationWarningOpen) && requester.IsScheduleDestinationWarningOpen)
            DispatcherTimer.RunOnce(FocusDestinationWarningCancel, TimeSpan.Zero);
        else if (ReferenceEquals(sender, _observedViewModel) && e.PropertyName is nameof(PlayoutWorkspaceViewModel.IsFirstAirOpen) or nameof(PlayoutWorkspaceViewModel.IsFirstAirNewChannelConfirmationVisible) or nameof(PlayoutWorkspaceViewModel.CanOpenFirstAirCreatedChannel))
            DispatcherTimer.RunOnce(() => FocusFirstAirDialogStart(requester), TimeSpan.Zero);
    }

    private void FocusLiveInputEditor(PlayoutWorkspaceViewModel requester, bool preferName)
    {
        // The version is captured now, so a newer focus request made before this callback runs
        // makes this one return without acting.
        var editorVersion = requester.LiveInputEditorFocusVersion;
        var controlName = SelectedLiveInputEditorFocusControlName(requester, preferName: preferName);
        DispatcherTimer.RunOnce(() =>
        {
            // The request is dropped if the view model was replaced, the editor closed, a delete
            // confirmation now covers it, or a newer request arrived.
            if (!ReferenceEquals(requester, _observedViewModel)
                || !requester.IsLiveInputEditorOpen
                || requester.IsLiveInputDeleteConfirmationOpen
                || requester.LiveInputEditorFocusVersion != editorVersion)
            {
                return;
            }

            if (this.FindControl<Control>(controlName) is not { } entry || !entry.IsEffectivelyVisible)
                return;

            entry.BringIntoView();
            // A non-focusable container passes focus to its first visible, enabled, focusable
            // descendant; if none exists, Focus is simply not called.
            var focusTarget = entry.Focusable
                ? entry
                : entry.GetVisualDescendants().OfType<Control>().FirstOrDefault(child => child.Focusable && child.IsEffectivelyVisible && child.IsEffectivelyEnabled);
            focusTarget?.Focus();
        }, TimeSpan.Zero);
    }

    private void FocusScheduleRuleEditorStartControl(PlayoutWorkspaceViewModel requester, bool startsNewRule)
    {
        // A new rule, or a visible template choice, starts on the template button; editing an
        // existing rule starts on the remove button.
        var controlName = startsNewRule || requester.IsEventTypeTemplateChoiceVisible
            ? "EventTypeTemplateChoiceButton"
            : "RemoveScheduleRuleButton";
        DispatcherTimer.RunOnce(() =>
        {
            if (!ReferenceEquals(requester, _observedViewModel)
                || !requester.IsScheduleRuleEditorOpen
                || requester.IsDiscardEditsConfirmationOpen)
            {
                return;
            }

            if (this.FindControl<Control>(controlName) is not { } entry || !entry.IsEffectivelyVisible)
                return;

            var focusTarget = entry.Focusable
                ? entry
                : entry.GetVisualDescendants().OfType<Control>().FirstOrDefault(control =>
                    control.Focusable && control.IsEffectivelyVisible && control.IsEffectivelyEnabled);
            if (focusTarget is not { } target)
                return;
            target.BringIntoView();
            target.Focus();
        }, TimeSpan.Zero);
    }

    private void FocusFirstAirDialogStart(PlayoutWorkspaceViewModel firstAir)
    {
        if (!ReferenceEquals(firstAir, _observedViewModel)
            || !firstAir.IsFirstAirOpen
            || firstAir.IsFirstAirRunning
            || firstAir.IsDiscardEditsConfirmationOpen)
        {
            return;
        }

        // This is checked in priority order. An editable draft always wins, so with
        // CanEditFirstAirDraft false and the confirmation visible, focus goes to the cancel
        // button.
        var controlName = firstAir.CanEditFirstAirDraft
            ? "FirstAirNameBox"
            : firstAir.IsFirstAirNewChannelConfirmationVisible
                ? "CancelFirstAirNewChannelButton"
                : firstAir.CanOpenFirstAirCreatedChannel
                    ? "OpenFirstAirCreatedChannelButton"
                    : "RequestFirstAirNewChannelButton";

        // Unlike the other focus helpers, this one also skips a disabled control rather than
        // searching its descendants.
        if (this.FindControl<Control>(controlName) is not { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } entry)
            return;
        entry.BringIntoView();
        entry.Focus();
    }

    private void FocusDestinationWarningCancel()
    {
        if (this.FindControl<Control>("CancelDestinationWarningButton") is not
            { IsEffectivelyVisible: true } cancelButton) return;
        cancelButton.Focus();
    }

    private void FocusScheduleEventRow(IReadOnlyList<string> eventIds)
    {
        // Picks the first event row whose Id matches any of the given ids, compared ordinally, so
        // matching is case-sensitive.
        var current = ScheduleRowList.Items
            .OfType<PlayoutScheduleRowViewModel>()
            .FirstOrDefault(row => row.IsEventRow && eventIds.Contains(row.Id, StringComparer.Ordinal));
        if (current is null)
            return;

        DispatcherTimer.RunOnce(() =>
        {
            // Runs only when nothing in the window has focus, so it never takes focus away from
            // another control.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not null)
                return;

            // The index is looked up again inside the callback because the items may have changed
            // since the row was found.
            var index = ScheduleRowList.Items.IndexOf(current);
            if (index < 0)
                return;

            ScheduleRowList.ContainerFromIndex(index)?.Focus();
        }, TimeSpan.Zero);
    }

    private bool StartsNewRule(PlayoutWorkspaceViewModel vm)
    {
        // True only when the type combo has an event row selected and the template choice is
        // visible.
        return this.FindControl<ComboBox>("ScheduleTypeCombo") is { SelectedItem: PlayoutScheduleRowViewModel { IsEventRow: true } } &&
            vm.IsEventTypeTemplateChoiceVisible;
    }

    private void OnLeftFormPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateOverviewLayout();
    }

    private void OnOverviewCardsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateOverviewLayout();
    }

    private void UpdateOverviewLayout()
    {
        if (OverviewCardsGrid is null ||
            LeftFormPanel is null ||
            this.FindControl<Avalonia.Controls.Grid>("TopGrid") is not { } topGrid)
        {
            return;
        }

        // Before the first layout pass the width is 0, which selects the stacked layout. For
        // example, 1200 gives side by side and 900 gives stacked.
        var hasRoomForSideBySide = LeftFormPanel.Bounds.Width > 0 &&
            LeftFormPanel.Bounds.Width > OverviewStackedLayoutMaxWidth;
        // TopGrid column 1 sizes to its content when there is room and collapses to 0 pixels when
        // stacked.
        topGrid.ColumnDefinitions[1].Width = hasRoomForSideBySide
            ? new GridLength(0, GridUnitType.Auto)
            : new GridLength(0, GridUnitType.Pixel);

        // Side by side uses two star columns with a 0-pixel gap column, and rows 0 and 2 auto
        // while rows 1 and 3 collapse. Stacked makes all columns auto and swaps which rows
        // collapse.
        OverviewCardsGrid.ColumnDefinitions[0].Width = hasRoomForSideBySide
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0, GridUnitType.Auto);
        OverviewCardsGrid.ColumnDefinitions[1].Width = hasRoomForSideBySide
            ? new GridLength(0, GridUnitType.Pixel)
            : new GridLength(0, GridUnitType.Auto);
        OverviewCardsGrid.ColumnDefinitions[2].Width = hasRoomForSideBySide
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0, GridUnitType.Auto);

        OverviewCardsGrid.RowDefinitions[0].Height = hasRoomForSideBySide
            ? new GridLength(1, GridUnitType.Auto)
            : new GridLength(0, GridUnitType.Pixel);
        OverviewCardsGrid.RowDefinitions[1].Height = hasRoomForSideBySide
            ? new GridLength(0, GridUnitType.Pixel)
            : new GridLength(0, GridUnitType.Auto);
        OverviewCardsGrid.RowDefinitions[2].Height = hasRoomForSideBySide
            ? new GridLength(1, GridUnitType.Auto)
            : new GridLength(0, GridUnitType.Pixel);
        OverviewCardsGrid.RowDefinitions[3].Height = hasRoomForSideBySide
            ? new GridLength(0, GridUnitType.Pixel)
            : new GridLength(0, GridUnitType.Auto);
    }

    private async void OnLibraryFileCardPointerMoved(object? sender, PointerEventArgs e)
    {
        // A drag can only start when both the press origin and the layer id are set.
        var origin = _graphicsDragOrigin;
        var layerId = _graphicsDragLayerId;
        if (origin is null || layerId is null)
            return;
        // If the button was released without a release event reaching this control, only the
        // origin is cleared. The pending drag then stops, because both values are required.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _graphicsDragOrigin = null;
            return;
        }
        var current = e.GetPosition(this);
        // Pointer moves under 6 units from the press point are treated as a click, not a drag.
        if (Distance(origin.Value, current) < 6)
            return;
        // Both values are cleared before awaiting, so moves during the drag operation cannot start
        // a second drag.
        _graphicsDragOrigin = null;
        _graphicsDragLayerId = null;
        // The method is async void, so any exception from the drag must be caught here; it is
        // reported to the view model under the GraphicsLayerDrag key.
        try
        {
            await DragDrop.DoDragDropAsync(e, Payload(GraphicsLayerFormat, layerId), DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            (DataContext as PlayoutWorkspaceViewModel)?.ReportUnexpectedError("GraphicsLayerDrag", ex);
        }
    }

    private void OnLibraryFileCardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _graphicsDragOrigin = null;
        _graphicsDragLayerId = null;
    }

    private void OnMediaSearchTextBoxLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            // Posting defers focus until after the load pass. A box that has since been hidden is
            // skipped, and the existing text is selected so typing replaces it.
            Dispatcher.UIThread.Post(() =>
            {
                if (!box.IsVisible)
                    return;
                box.Focus();
                box.SelectAll();
            });
        }
    }

    private void OnMediaSearchFolderTextBoxLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            // Unlike the search box, this box is focused without a visibility check and its text
            // is not selected.
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
            });
        }
    }

    private static Control BuildGroupPalette() => new PlayoutGroupPalette();

    /// <summary>
    /// Both name builders bind Text to Name on the item's DataContext.
    /// </summary>
    private static Control BuildNameText() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
    };

    private static Control BuildItemNameText() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
    };

    private Control BuildOverviewGroup() => new PlayoutOverviewGroup
    {
        [!PlayoutOverviewGroup.WorkspaceProperty] = new Binding("#PlayoutWorkspaceRoot.DataContext")
        {
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this)),
        },
    };

    private static Control BuildChannelDayRow()
    {
        // Sets the columns for channel name, state badge and day strip, with the name taking about
        // a third of the width the strip gets.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.4*,Auto,3*"),
            ColumnSpacing = 10,
            Margin = new Avalonia.Thickness(0, 3, 0, 3),
        };

        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ChannelName"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var stateBadge = new StatusBadge
        {
            [!StatusBadge.TextProperty] = new Binding("StateText"),
            [!StatusBadge.ToneProperty] = new Binding("StateTone"),
        };
        Grid.SetColumn(stateBadge, 1);
        grid.Children.Add(stateBadge);

        // The strip is read-only here; its segments and day start come from the row, and hovering
        // shows the counts text.
        var dayStrip = new ScheduleDayStrip
        {
            Height = 32,
            [!ScheduleDayStrip.SegmentsProperty] = new Binding("Blocks"),
            [!ScheduleDayStrip.DayStartHourProperty] = new Binding("DayStartHour"),
            IsEditable = false,
            [!ToolTip.TipProperty] = new Binding("CountsText"),
        };
        Grid.SetColumn(dayStrip, 2);
        grid.Children.Add(dayStrip);

        return grid;
    }
}
