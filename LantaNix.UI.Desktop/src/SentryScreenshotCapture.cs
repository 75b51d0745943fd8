using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Sentry;

namespace LantaNix.UI.Desktop;

/// <summary>
/// Captures a screenshot of the current MainWindow at the moment an
/// exception is being reported, masks sensitive regions, and returns the
/// PNG bytes the SentryService attaches to the event.
///
/// Sensitive-region masking uses one Avalonia class ("sentry-mask") on
/// the UI side — the visual tree is scanned at capture time and any
/// element carrying that class is resolved to a masked-out region.
/// This keeps the masking decision on the UI side without threading a
/// cross-project registry between SentryService and the view.
/// </summary>
public static class SentryScreenshotCapture
{
    private static readonly IBrush MaskBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80));
    private static readonly IBrush MaskTextBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220));
    private static readonly Typeface MaskTypeface = Typeface.Default;

    private const string MaskClass = "sentry-mask";

    /// <summary>
    /// Best-effort capture. Returns null when there is no usable
    /// window (e.g. exception fired before the desktop lifetime
    /// has bound the window) or the UI thread is too busy to marshal the
    /// bitmap back. The caller just skips the attachment in either case.
    /// </summary>
    public static byte[]? TryCaptureMainWindow(TimeSpan? dispatcherTimeout = null)
    {
        try
        {
            var timeout = dispatcherTimeout ?? TimeSpan.FromSeconds(2);
            // Already on UI thread: just do it.
            if (Dispatcher.UIThread.CheckAccess())
            {
                return CaptureOnUiThread();
            }
            var tcs = new System.Threading.Tasks.TaskCompletionSource<byte[]?>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    tcs.TrySetResult(CaptureOnUiThread());
                }
                catch
                {
                    // A capture failure on the UI thread completes the task with null, so the
                    // waiting caller returns at once instead of waiting out the full timeout.
                    tcs.TrySetResult(null);
                }
            });
            // A timeout returns null but leaves the posted capture queued; it still runs later and
            // its result is dropped. Blocking here is only reached off the UI thread, so the wait
            // cannot deadlock on itself.
            return tcs.Task.Wait(timeout) ? tcs.Task.Result : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? CaptureOnUiThread()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is
            not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }
        // Prefers the focused visible window, such as a dialog, over the main window, so the
        // screenshot shows what the user was looking at.
        var window = lifetime.Windows.FirstOrDefault(w => w.IsActive && w.IsVisible)
            ?? lifetime.MainWindow;
        if (window is null) return null;

        var bounds = window.Bounds;
        var size = bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return null;

        // Pixel size is rounded up from the logical size at 96 DPI, so a 1023.5×700.2 window gives
        // a 1024×701 bitmap and no partial row or column is cut off.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)),
            new Vector(96, 96));
        bitmap.Render(window);

        MaskSensitiveRegions(bitmap, window);

        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }

    private static void MaskSensitiveRegions(RenderTargetBitmap bitmap, Visual root)
    {
        // The mask list is computed on the UI thread (this method is
        // only ever called from CaptureOnUiThread) so the visual walk is
        // safe. An empty list short-circuits — there's nothing to mask
        // and we save the screenshot intact.
        var masked = FindMaskedVisuals(root).ToList();
        if (masked.Count == 0) return;

        using var ctx = bitmap.CreateDrawingContext();
        foreach (var visual in masked)
        {
            // Masks are drawn after rendering, in root coordinates; a visual not connected to the
            // root gives null and is skipped.
            var transformed = visual.TranslatePoint(new Point(0, 0), root);
            if (transformed is null) continue;
            var rect = new Rect(transformed.Value, visual.Bounds.Size);
            if (rect.Width <= 0 || rect.Height <= 0) continue;
            ctx.DrawRectangle(MaskBrush, null, rect);
            // A label is drawn only when the box can hold it; font size stays at least 10 because
            // the height is at least 14.
            if (rect.Width >= 60 && rect.Height >= 14)
            {
                var text = new FormattedText(
                    "••• masked •••",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    MaskTypeface,
                    Math.Min(12, rect.Height - 4),
                    MaskTextBrush);
                // Centres the label; for text wider than the box the X offset goes negative and
                // the text overflows on both sides.
                var pos = new Point(
                    rect.X + (rect.Width - text.Width) / 2,
                    rect.Y + (rect.Height - text.Height) / 2);
                ctx.DrawText(text, pos);
            }
        }
    }

    /// <summary>
    /// Walks the visual tree under <c>root</c> and yields every visual
    /// carrying the "sentry-mask" class. The caller decides how to
    /// translate each into a mask region (we draw a labelled grey box —
    /// the user can see something was there but can't read it).
    ///
    /// Controls opt in by adding the class in XAML.
    /// </summary>
    private static IEnumerable<Visual> FindMaskedVisuals(Visual root)
    {
        // Recursion descends into a masked element's children too, so nested masked elements are
        // painted again over the same area.
        if (root is Avalonia.StyledElement styled &&
            styled.Classes.Contains(MaskClass))
        {
            yield return root;
        }
        foreach (var child in root.GetVisualChildren())
        {
            foreach (var masked in FindMaskedVisuals(child)) yield return masked;
        }
    }
}
