/*
 * Routes events from the workspace's clock, branding canvas, schedule timeline and layout controls
 * either to the PlayoutWorkspaceViewModel held in DataContext or to layout helpers on this partial
 * class. Handlers that need the view model check its type first and do nothing if it is not set.
 * The two async handlers await the view-model call and pass any exception to ReportUnexpectedError
 * with a source label, because an exception leaving an async void method cannot be caught by its
 * caller.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// Application-specific string formats for dragged schedule events, media revisions, graphics
    /// layers and week days; a drop can only read data stored under the same format name.
    /// </summary>
    private static readonly Avalonia.Input.DataFormat<string> ScheduleEventFormat =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat("LantaNix.ScheduleEvent");
    private static readonly Avalonia.Input.DataFormat<string> MediaRevisionFormat =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat("LantaNix.MediaRevision");
    private static readonly Avalonia.Input.DataFormat<string> GraphicsLayerFormat =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat("LantaNix.GraphicsLayer");
    private static readonly Avalonia.Input.DataFormat<string> ScheduleWeekDayFormat =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat("LantaNix.ScheduleWeekDay");

    private void OnAirClockTick(object? sender, EventArgs e)
    {
        if (DataContext is PlayoutWorkspaceViewModel viewModel)
        {
            // Passes the current UTC time on each tick, so the clock refreshes only as often as
            // the timer fires.
            viewModel.UpdateAirClock(DateTimeOffset.UtcNow);
        }
    }

    private async void OnBrandingLayerArranged(object? sender, BrandingLayerArrangedEventArgs args)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel)
        {
            return;
        }

        try
        {
            await viewModel.ArrangeBrandingLayerAsync(args.LayerId, args.Placement, args.HeightPercent);
        }
        catch (Exception ex)
        {
            viewModel.ReportUnexpectedError("BrandingCanvas", ex);
        }
    }

    private async void OnScheduleTrimRequested(object? sender, ScheduleTrimRequest request)
    {
        if (DataContext is not PlayoutWorkspaceViewModel viewModel)
        {
            return;
        }

        try
        {
            // Copies the control's request into the view model's own request type; DeltaFraction
            // is passed through unchanged.
            await viewModel.TrimScheduleEventAsync(new ScheduleTrimRequestModel(
                request.EventId,
                request.FromStart,
                request.DeltaFraction));
        }
        catch (Exception ex)
        {
            viewModel.ReportUnexpectedError("ScheduleTimeline", ex);
        }
    }

    private void OnBrandingTextEditRequested(object? sender, string layerId)
    {
        if (DataContext is PlayoutWorkspaceViewModel viewModel)
        {
            viewModel.RequestBrandingTextEdit(layerId);
        }
    }

    private void OnScheduleGridScrollChanged(object? sender, EventArgs e)
    {
        // Realigns the header after each scroll so its columns stay above the rows.
        AlignScheduleHeaderToRows();
    }

    private void OnScheduleWorkspaceSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        // Uses the new width from the event rather than reading the control's current size.
        FitScheduleTableToViewport(e.NewSize.Width);
    }

    private void OnScheduleWorkspacePropertyChanged(object? sender, EventArgs e)
    {
        AdaptScheduleWorkspacePanels();
    }
}
