using System;
using System.Collections.Generic;
using Avalonia;

namespace LantaNix.UI.Widget;

/// <summary>
/// Geometry of the compact widget: edge snapping with a magnetic threshold,
/// clamping against the work area, and the unreachable-position guard
/// (common-behaviors §2.5.3 &amp; §3.7). Pure so it is testable without windows.
/// </summary>
public static class WidgetGeometry
{
    /// <summary>Horizontal-edge value: free placement between the sides.</summary>
    public const string EdgeNone = "";
    /// <summary>
    /// Edge values are strings so they can be stored directly in persisted settings.
    /// </summary>
    public const string EdgeLeft = "left";
    public const string EdgeRight = "right";

    /// <summary>Pixels of magnetic pull toward a screen edge.</summary>
    public const int SnapThreshold = 24;

    /// <summary>Minimum widget area still visible on some screen.</summary>
    public const int MinVisibleWidth = 120;
    public const int MinVisibleHeight = 24;

    /// <summary>
    /// Drop result: pulls the widget onto the nearest horizontal edge when it
    /// was released close to one, and always clamps it into the work area.
    /// </summary>
    public static (PixelPoint Position, string Edge) SnapToEdge(PixelRect widget, PixelRect workArea, int threshold = SnapThreshold)
    {
        var left = widget.X;
        var top = widget.Y;
        var edge = EdgeNone;

        // Distances are absolute, so a widget slightly past the edge also snaps.
        var distLeft = Math.Abs(widget.X - workArea.X);
        var distRight = Math.Abs(workArea.Right - widget.Right);
        // When both edges fall within the threshold (a wide widget), the nearer edge wins and a
        // tie goes to the left.
        if (distLeft <= threshold && distLeft <= distRight)
        {
            left = workArea.X;
            edge = EdgeLeft;
        }
        else if (distRight <= threshold)
        {
            left = workArea.Right - widget.Width;
            edge = EdgeRight;
        }

        // Clamping happens even without a snap, e.g. a widget dropped half off-screen is pulled
        // back in.
        var position = new PixelPoint(
            ClampAxis(left, widget.Width, workArea.X, workArea.Right),
            ClampAxis(top, widget.Height, workArea.Y, workArea.Bottom));
        return (position, edge);
    }

    /// <summary>
    /// Position from an already-resolved edge value (restore / screen-change
    /// re-dock path): the recorded edge wins over geometry guesswork.
    /// </summary>
    public static PixelPoint ApplyEdge(string edge, PixelPoint current, PixelSize size, PixelRect workArea)
    {
        // An empty or unknown edge keeps the current X and only clamps it.
        var left = edge switch
        {
            EdgeLeft => workArea.X,
            EdgeRight => workArea.Right - size.Width,
            _ => current.X
        };

        return new PixelPoint(
            ClampAxis(left, size.Width, workArea.X, workArea.Right),
            ClampAxis(current.Y, size.Height, workArea.Y, workArea.Bottom));
    }

    /// <summary>
    /// Unreachable guard: when no screen shows a usable part of the widget,
    /// re-home it into the primary (first) screen's top-right corner.
    /// </summary>
    public static PixelPoint EnsureVisible(PixelRect widget, IReadOnlyList<PixelRect> workAreas)
    {
        // With no screens reported there is nothing to check against, so the position is kept.
        if (workAreas.Count == 0)
        {
            return widget.Position;
        }

        foreach (var area in workAreas)
        {
            var visible = area.Intersect(widget);
            // Visible on any one screen is enough; e.g. an overlap of 120x24 passes, 119x200 does
            // not.
            if (visible.Width >= MinVisibleWidth && visible.Height >= MinVisibleHeight)
            {
                return widget.Position;
            }
        }

        // The first work area is taken to be the primary screen.
        return DefaultPosition(widget.Size, workAreas[0]);
    }

    /// <summary>Top-right corner of the given work area (first launch / reset).</summary>
    public static PixelPoint DefaultPosition(PixelSize size, PixelRect workArea)
    {
        return new PixelPoint(
            ClampAxis(workArea.Right - size.Width, size.Width, workArea.X, workArea.Right),
            ClampAxis(workArea.Y + 48, size.Height, workArea.Y, workArea.Bottom));
    }

    private static int ClampAxis(int value, int length, int min, int max)
    {
        // If the widget is as long as or longer than the span, it pins to min; e.g. min 0, max
        // 100, length 150 gives 0.
        return length >= max - min ? min : Math.Clamp(value, min, max - length);
    }
}
