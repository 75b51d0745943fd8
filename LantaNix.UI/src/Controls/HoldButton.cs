using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;

namespace LantaNix.UI.Controls;

/// <summary>
/// An action button that only fires after being held continuously for
/// <see cref="HoldDuration"/>. <see cref="Advance"/> is driven by a
/// <see cref="DispatcherTimer"/>; the gesture logic itself lives in
/// <see cref="HoldGesture"/>.
/// </summary>
public sealed class HoldButton : Button
{
    public static readonly StyledProperty<TimeSpan> HoldDurationProperty =
        AvaloniaProperty.Register<HoldButton, TimeSpan>(nameof(HoldDuration), TimeSpan.FromSeconds(1));

    public static readonly StyledProperty<double> HoldProgressProperty =
        AvaloniaProperty.Register<HoldButton, double>(nameof(HoldProgress));

    private readonly DispatcherTimer _timer;
    private HoldGesture _gesture;
    private bool _completing;

    protected override Type StyleKeyOverride => typeof(Button);

    public HoldButton()
    {
        // Ticks every 50 ms, so with the default one-second hold progress moves about 0.05 per
        // tick and firing can lag the exact duration by up to one tick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _gesture = new HoldGesture(TimeSpan.FromSeconds(1));
        _timer.Tick += (_, _) => Advance(DateTimeOffset.UtcNow);
    }

    /// <summary>How long the button must be held continuously before it fires.</summary>
    public TimeSpan HoldDuration
    {
        get => GetValue(HoldDurationProperty);
        set => SetValue(HoldDurationProperty, value);
    }

    /// <summary>0.0 (just started) to 1.0 (about to fire).</summary>
    public double HoldProgress
    {
        get => GetValue(HoldProgressProperty);
        private set => SetValue(HoldProgressProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Right or middle presses and disabled buttons never start a hold.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !IsEffectivelyEnabled)
        {
            return;
        }

        // A fresh gesture per press picks up the current HoldDuration; the constructor's
        // one-second gesture only covers releases before any press.
        _gesture = new HoldGesture(HoldDuration);
        _gesture.Press(DateTimeOffset.UtcNow);
        HoldProgress = 0;
        _timer.Start();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // IsPressed is checked first so a release after a completed or cancelled hold cannot
        // complete it again; only a hold that reached HoldDuration sets _completing.
        var wasComplete = _gesture.IsPressed && _gesture.Release(DateTimeOffset.UtcNow);
        _timer.Stop();
        HoldProgress = 0;
        // Button raises OnClick from its own release handling; _completing is set only around that
        // base call so a short press releases without firing.
        _completing = wasComplete;
        try
        {
            base.OnPointerReleased(e);
        }
        finally
        {
            _completing = false;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // A lost capture cancels the hold with no activation, because _completing stays false
        // here.
        _gesture.Release(DateTimeOffset.UtcNow);
        _timer.Stop();
        HoldProgress = 0;
        base.OnPointerCaptureLost(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // No keyboard activation — suppress the base Button's Enter/Space
        // activation entirely, regardless of _completing.
        if (e.Key is Key.Enter or Key.Space)
        {
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClick()
    {
        // Gate the inherited click pipeline's own dispatch (ICommand +
        // Click event) behind `_completing` — only a completed hold raises it.
        if (!_completing)
        {
            return;
        }

        base.OnClick();
    }

    private void Advance(DateTimeOffset now)
    {
        HoldProgress = _gesture.ProgressAt(now);
        if (!_gesture.TryComplete(now))
        {
            return;
        }

        _timer.Stop();
        HoldProgress = 1;
        // Disarm the gesture itself before dispatching — releases left on the
        // button after this must not find `IsPressed` still true and try to
        // complete again (one-shot per press).
        _gesture.Release(now);
        _completing = true;
        try
        {
            // Calls the base directly because the override would return early unless _completing
            // is already true.
            base.OnClick();
        }
        finally
        {
            _completing = false;
            // Resets to 0 after dispatch, so bindings see 1 only while the click runs.
            HoldProgress = 0;
        }
    }

    /// <summary>
    /// Test seam: fire exactly one activation through the same base
    /// click/command path a completed hold uses.
    /// </summary>
    internal void CompleteHoldForTest()
    {
        _completing = true;
        try
        {
            base.OnClick();
        }
        finally
        {
            _completing = false;
        }
    }
}
