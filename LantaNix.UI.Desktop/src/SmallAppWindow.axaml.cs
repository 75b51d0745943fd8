/*
 * Shows a compact, borderless status window built from the main view model's module list, which it
 * wraps in a WidgetViewModel. The constructor loads the widget settings from the configuration
 * store, applies them, and starts a one-second tick. On opening, the window places itself inside a
 * screen working area and, on every layout pass, recomputes its height from its content. Moving
 * the window schedules a debounced snap to a screen edge, and that edge is re-applied after
 * expansion or width changes. The tick watches for problem transitions to auto-expand the list and
 * flash the border, and settings are saved on closing and after each user change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Widget;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.UI.Desktop;

/// <summary>
/// The floating mini-monitor: a single borderless, always-on-top window that shows the
/// loaded modules' status at a glance.
/// </summary>
public partial class SmallAppWindow : Window
{
    /// <summary>
    /// Drives both _widget.Tick and the problem-transition check in OnTick.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Debounce window: each position change restarts this countdown, so the snap runs only after
    /// 280 ms without further movement.
    /// </summary>
    private static readonly TimeSpan DragSettleDelay = TimeSpan.FromMilliseconds(280);

    private readonly Window? _mainWindow;
    private readonly MainViewModel? _mainViewModel;
    /// <summary>
    /// Left null by the parameterless constructor, which is why most methods below check it before
    /// use.
    /// </summary>
    private readonly WidgetViewModel _widget;

    private WidgetSettings _settings = new();
    private DispatcherTimer? _tickTimer;
    private DispatcherTimer? _dragSettleTimer;
    private DispatcherTimer? _flashTimer;
    /// <summary>
    /// Set while this code assigns Position itself, so its own moves do not schedule another snap.
    /// </summary>
    private bool _restoringGeometry;
    /// <summary>
    /// Position changes before the first Opened event are ignored.
    /// </summary>
    private bool _openedOnce;
    /// <summary>
    /// True only when a problem transition did the expanding, so that clearing the problem
    /// collapses the list again; a manual toggle resets it.
    /// </summary>
    private bool _autoExpanded;
    /// <summary>
    /// Last observed HasProblem value, so only changes between ticks trigger expansion or flashing.
    /// </summary>
    private bool _lastHadProblem;
    /// <summary>
    /// Remaining border half-cycles; even values paint the alert colour, odd values paint the
    /// normal border.
    /// </summary>
    private int _flashesLeft;

    public SmallAppWindow()
    {
        InitializeComponent();
    }

    public SmallAppWindow(Window mainWindow, MainViewModel viewModel) : this()
    {
        _mainWindow = mainWindow;
        _mainViewModel = viewModel;
        _widget = new WidgetViewModel(viewModel.Items.Modules);
        DataContext = _widget;

        // Settings must be loaded first, because the next three calls read _settings (flags,
        // width, opacity).
        LoadSettings();
        ApplySettingsToViewModel();
        ApplyBackground();
        StartTicking();

        // Translucent reads theme resources, so a theme switch has to rebuild the brushes.
        ActualThemeVariantChanged += (_, _) => ApplyBackground();
        PositionChanged += OnPositionChanged;
        Opened += OnOpened;
        // Closing fires before Closed, so settings are saved while _widget is still attached.
        Closing += (_, _) => PersistSettings();
        Closed += (_, _) => Teardown();
    }

    /// <summary>The MVVM VM behind the main window; all actions delegate to it.</summary>
    private MainViewModel? ViewModel => _mainViewModel;

    #region Settings

    private void LoadSettings()
    {
        try
        {
            // A missing service or store yields null, and the ?? chain below falls back to
            // defaults.
            var store = Program.Services?.GetService<LantaNix.Core.Abstractions.Services.IConfigurationStore>();
            var appSettings = store?.LoadSettings();
            _settings = appSettings?.Widget ?? new WidgetSettings();
            // Widths under 260 are replaced by the default width, matching the floor that
            // ApplyWidth enforces.
            if (_settings.Width < 260) _settings.Width = new WidgetSettings().Width;
            Topmost = appSettings?.IsCompactWindowAlwaysOnTop ?? true;
        }
        catch (Exception)
        {
            // Any load failure leaves defaults and keeps the window on top.
            _settings = new WidgetSettings();
            Topmost = true;
        }
    }

    private void PersistSettings()
    {
        if (_widget == null) return;
        try
        {
            // Copies live view-model state and geometry into _settings before saving.
            _settings.IsExpanded = _widget.IsExpanded;
            _settings.ShowOnlyProblems = _widget.ShowOnlyProblems;
            _settings.ShowSparkline = _widget.ShowSparkline;
            _settings.AutoExpandOnProblem = _widget.AutoExpandOnProblem;
            _settings.Left = Position.X;
            _settings.Top = Position.Y;
            _settings.Width = Width;

            var store = Program.Services?.GetService<LantaNix.Core.Abstractions.Services.IConfigurationStore>();
            if (store == null) return;
            // Reloads the full settings and replaces only the Widget section, so other sections
            // keep whatever the store currently holds.
            var settings = store.LoadSettings();
            settings.Widget = _settings;
            store.SaveSettings(settings);
        }
        catch (Exception)
        {
        }
    }

    private void ApplySettingsToViewModel()
    {
        if (_widget == null) return;
        _widget.IsExpanded = _settings.IsExpanded;
        _widget.ShowOnlyProblems = _settings.ShowOnlyProblems;
        _widget.ShowSparkline = _settings.ShowSparkline;
        _widget.AutoExpandOnProblem = _settings.AutoExpandOnProblem;
        ApplyWidth(_settings.Width);
        UpdateExpandIcon();
    }

    private void ApplyWidth(double width)
    {
        // Example: 200 becomes 260 and 320 stays 320; setting MinWidth and MaxWidth equal to it
        // pins the width.
        var clamped = Math.Max(260, width);
        MinWidth = clamped;
        MaxWidth = clamped;
        Width = clamped;
    }

    #endregion

    #region Lifecycle

    private void OnOpened(object? sender, EventArgs e)
    {
        // This flag is set before RestoreGeometry moves the window, but _restoringGeometry keeps
        // that move from triggering a snap.
        _openedOnce = true;
        ApplyWidth(_settings.Width);
        RestoreGeometry();
        ApplyClickThrough(_settings.ClickThrough);
        // Height is content-driven: re-measure on every layout pass (rows, expansion, themes).
        LayoutUpdated += (_, _) => UpdateHeight();
    }

    private void ApplyBackground()
    {
        // Cards and sections get a more opaque tint, capped at 100: with alpha 85, cards get
        // min(100, 103) = 100 and sections get 97.
        var alpha = _settings.ClampedOpacity();
        Root.Background = Translucent("AppBg", Colors.White, alpha);
        Resources["CardBg"] = Translucent("CardBg", Colors.White, Math.Min(100, alpha + 18));
        Resources["SectionBg"] = Translucent("SectionBg", Colors.White, Math.Min(100, alpha + 12));
    }

    private SolidColorBrush Translucent(string themeKey, Color fallback, int percent)
    {
        // White is used when the theme key is missing or is not a solid brush.
        var color = fallback;
        if (this.TryFindResource(themeKey, ActualThemeVariant, out var resource) &&
            resource is ISolidColorBrush brush)
            color = brush.Color;
        // The percent is scaled to a byte with integer arithmetic: 85 * 255 / 100 = 216.
        return new SolidColorBrush(
            Color.FromArgb((byte)(percent * 255 / 100), color.R, color.G, color.B));
    }

    private void UpdateExpandIcon()
    {
        if (_widget == null || ExpandIcon == null) return;
        // The icon shows the action a click will perform: collapse while expanded, expand while
        // collapsed.
        var key = _widget.IsExpanded ? "IconCollapse" : "IconExpand";
        if (this.TryFindResource(key, ActualThemeVariant, out var resource) &&
            resource is Geometry geometry)
            ExpandIcon.Data = geometry;
    }

    private void RestoreGeometry()
    {
        try
        {
            _restoringGeometry = true;
            var areas = Screens.All.Select(s => s.WorkingArea).ToList();
            // With no screens the position is left unchanged; the finally block still clears the
            // flag.
            if (areas.Count == 0) return;

            // Builds an estimated pixel size: width of at least 220 DIPs and a fixed height of 120
            // DIPs, both scaled. At width 300 and scale 1.5 this gives 450 x 180.
            var primaryScale = (Screens.Primary ?? Screens.All[0]).Scaling;
            var size = new PixelSize(
                (int)(Math.Max(220, _settings.Width) * primaryScale),
                (int)(120 * primaryScale));

            PixelPoint position;
            // A negative coordinate in either axis is treated as "no saved position" and uses the
            // default spot on the first working area.
            if (_settings.Left < 0 || _settings.Top < 0)
            {
                position = WidgetGeometry.DefaultPosition(size, areas[0]);
            }
            else
            {
                var saved = new PixelRect(
                    new PixelPoint((int)_settings.Left, (int)_settings.Top), size);
                // The saved rectangle and all working areas go to WidgetGeometry.EnsureVisible,
                // whose result becomes the position.
                position = WidgetGeometry.EnsureVisible(saved, areas);
            }
            Position = position;
            UpdateHeight();
        }
        catch (Exception)
        {
        }
        finally
        {
            _restoringGeometry = false;
        }
    }

    /// <summary>Recompute the window height from the real DIP frame (header + content).</summary>
    private void UpdateHeight()
    {
        if (_widget == null || Root == null || HeaderBar == null) return;
        // Root's margin and border are added to the header's own bounds.
        var margin = Root.Margin.Top + Root.Margin.Bottom + Root.BorderThickness.Top + Root.BorderThickness.Bottom;
        // Uses 30 DIPs until the header has been laid out and reports a real height.
        var headerHeight = (HeaderBar.Bounds.Height > 0 ? HeaderBar.Bounds.Height : 30) + margin;

        double listHeight = 0;
        if (_widget.IsExpanded)
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            // The list is capped at 60% of the working area in DIPs. For example, 1080 px at scale
            // 1.5 is 720 DIPs, giving a cap of 432; with no screen found the cap is 600.
            var maxHeight = screen != null
                ? screen.WorkingArea.Height / screen.Scaling * 0.6
                : 600;
            var content = (ListScroll?.Content as Control)?.DesiredSize.Height ?? 0;
            // An empty list still reserves 34 DIPs.
            if (_widget.IsEmpty) content = 34;
            listHeight = Math.Min(content + 10, maxHeight);
        }

        var target = headerHeight + listHeight;
        // UpdateHeight runs on every LayoutUpdated, and assigning Height triggers layout again, so
        // the 0.5 tolerance stops repeated assignments.
        if (Math.Abs(Height - target) > 0.5) Height = target;
    }

    #endregion

    #region Drag, snap, and edge anchoring

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (_restoringGeometry || !_openedOnce) return;
        // Snap once the position settles (PixelPointEventArgs has no "is dragging" flag).
        _dragSettleTimer ??= CreateTimer(DragSettleDelay, OnDragSettled);
        // Stopping and then starting restarts the countdown from zero.
        _dragSettleTimer.Stop();
        _dragSettleTimer.Start();
    }

    private void OnDragSettled()
    {
        // Stopped first so the settle timer fires once per burst of moves.
        _dragSettleTimer?.Stop();
        if (_restoringGeometry) return;
        try
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null) return;

            // Bounds is in DIPs, so it is converted to pixels with this screen's scaling to match
            // WorkingArea.
            var size = new PixelSize(
                (int)(Bounds.Width * screen.Scaling),
                (int)(Bounds.Height * screen.Scaling));
            // Snaps within a 24-pixel threshold and returns the new position plus the edge name,
            // which ReapplyEdge later reuses.
            var (position, edge) = WidgetGeometry.SnapToEdge(
                new PixelRect(Position, size), screen.WorkingArea, 24);

            // The flag wraps the assignment so this move does not restart the settle timer.
            _restoringGeometry = true;
            Position = position;
            _restoringGeometry = false;

            _settings.SnapEdge = edge;
            UpdateHeight();
            PersistSettings();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Re-anchor to the remembered edge with the current size (after resize/toggle).</summary>
    private void ReapplyEdge()
    {
        // With no remembered edge, the current position is kept.
        if (string.IsNullOrEmpty(_settings.SnapEdge)) return;
        try
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null) return;
            var size = new PixelSize(
                (int)(Bounds.Width * screen.Scaling),
                (int)(Bounds.Height * screen.Scaling));
            _restoringGeometry = true;
            Position = WidgetGeometry.ApplyEdge(_settings.SnapEdge, Position, size, screen.WorkingArea);
            _restoringGeometry = false;
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region Ticking and flash

    private void StartTicking()
    {
        _tickTimer = CreateTimer(TickInterval, OnTick);
        _tickTimer.Start();
        // Ticks once immediately so the state is current before the first interval elapses.
        OnTick();
    }

    private void OnTick()
    {
        if (_widget == null) return;
        try
        {
            _widget.Tick();
            HandleProblemTransition();
        }
        catch (Exception)
        {
        }
    }

    private void HandleProblemTransition()
    {
        // While auto-expand is off, _lastHadProblem is not updated, so the first tick after
        // enabling compares against the older value.
        if (_widget == null || !_widget.AutoExpandOnProblem) return;
        var hasProblem = _widget.HasProblem;
        // A problem that persists across ticks does nothing further; only a change acts.
        if (hasProblem == _lastHadProblem) return;
        _lastHadProblem = hasProblem;

        if (hasProblem)
        {
            if (!_widget.IsExpanded)
            {
                // Expand only, never collapse (the user may read; do not fight them).
                _autoExpanded = true;
                SetExpanded(true);
            }
            // The flash runs on every transition into a problem, even if the list was already
            // expanded.
            StartFlash();
        }
        else if (_autoExpanded)
        {
            // The list is collapsed only if this code expanded it.
            _autoExpanded = false;
            SetExpanded(false);
        }
    }

    private void StartFlash()
    {
        // Six ticks at 160 ms alternate the colours (6, 4, 2 alert; 5, 3, 1 normal); at 0 the
        // default border returns, taking about one second.
        _flashesLeft = 6; // ~3 pulses
        // The timer is created once and reused; a new problem restarts the count.
        _flashTimer ??= CreateTimer(TimeSpan.FromMilliseconds(160), OnFlashTick);
        _flashTimer.Start();
    }

    private void OnFlashTick()
    {
        if (_flashesLeft <= 0)
        {
            _flashTimer?.Stop();
            Root.BorderBrush = ResolveBrush("CardBorder", null);
            return;
        }
        var orange = (_flashesLeft % 2 == 0);
        Root.BorderBrush = orange ? ResolveBrush("ActionOrangeBg", Brushes.Orange) : ResolveBrush("CardBorder", null);
        _flashesLeft--;
    }

    private IBrush? ResolveBrush(string key, IBrush? fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var resource) &&
               resource is IBrush brush
            ? brush
            : fallback;
    }

    private DispatcherTimer CreateTimer(TimeSpan interval, Action onTick)
    {
        // DispatcherTimer ticks on the UI thread, so handlers can touch controls directly.
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += (_, _) => onTick();
        return timer;
    }

    private void Teardown()
    {
        _tickTimer?.Stop();
        _dragSettleTimer?.Stop();
        _flashTimer?.Stop();
        // Calls Detach on the widget view model after all timers are stopped.
        _widget?.Detach();
    }

    #endregion

    #region Click-through, context menu callbacks

    /// <summary>Toggle the transparent pass-through mode.</summary>
    public void ApplyClickThrough(bool enabled)
    {
        _settings.ClickThrough = enabled;
        // The setting is recorded on every platform, but the native call is made only on Windows.
        if (!OperatingSystem.IsWindows()) return; // macOS/Linux: input region stays whole
        var handle = TryGetPlatformHandle();
        if (handle == null) return;
        WidgetInterop.TrySetClickThrough(handle.Handle, enabled);
    }

    public bool IsClickThrough => _settings.ClickThrough;

    private void Header_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Requiring ClickCount 1 leaves double clicks to Header_DoubleTapped instead of starting a
        // drag.
        if (point.Properties.IsLeftButtonPressed && e.ClickCount == 1)
            BeginMoveDrag(e);
    }

    private void Header_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        ToggleExpanded();
    }

    private void ToggleExpand_Click(object sender, RoutedEventArgs e)
    {
        ToggleExpanded();
    }

    private void ToggleExpanded()
    {
        if (_widget == null) return;
        // A manual toggle takes over, so a later problem clearing will not collapse the list.
        _autoExpanded = false;
        SetExpanded(!_widget.IsExpanded);
    }

    private void SetExpanded(bool expanded)
    {
        if (_widget == null) return;
        _widget.IsExpanded = expanded;
        UpdateExpandIcon();
        UpdateHeight();
        // After the list grows/shrinks, keep the pill glued to its side on the next pass.
        Dispatcher.UIThread.Post(() =>
        {
            ReapplyEdge();
            // Saved after the re-anchor so the stored position is the final one.
            PersistSettings();
        }, DispatcherPriority.Background);
    }

    private void Opacity_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the percent; a missing or non-numeric tag is ignored.
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var alpha))
        {
            _settings.BackgroundOpacity = alpha;
            ApplyBackground();
            PersistSettings();
        }
    }

    private void Width_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var width))
        {
            ApplyWidth(width);
            // The unclamped value is stored; LoadSettings lifts values under 260 on the next load.
            _settings.Width = width;
            // Re-glue to the remembered edge after the width change (the pill grows/shrinks).
            Dispatcher.UIThread.Post(() =>
            {
                ReapplyEdge();
                PersistSettings();
            }, DispatcherPriority.Background);
        }
    }

    #endregion

    #region Matrix actions

    /// <summary>
    /// With no main view model, these actions do nothing.
    /// </summary>
    private void StartAll_Click(object? sender, RoutedEventArgs e)
        => ViewModel?.StartAllCommand.Execute(null);

    private void StopAll_Click(object? sender, RoutedEventArgs e)
        => ViewModel?.StopAllCommand.Execute(null);

    private void BackToMain_Click(object? sender, RoutedEventArgs e)
        => ShowMain(module: null);

    /// <summary>
    /// Resolves the module from a row's DataContext, whether the sender is a menu item or any other
    /// control; anything else yields null.
    /// </summary>
    private static ModuleModel? ModuleOf(object? sender) => sender switch
    {
        MenuItem mi when mi.DataContext is WidgetRow r => r.Module,
        Control c when c.DataContext is WidgetRow r => r.Module,
        _ => null
    };

    private void StartModule_Click(object? sender, RoutedEventArgs e)
    {
        if (ModuleOf(sender) is { } module) ViewModel?.StartModuleCommand.Execute(module);
    }

    private void StopModule_Click(object? sender, RoutedEventArgs e)
    {
        if (ModuleOf(sender) is { } module) ViewModel?.StopModuleCommand.Execute(module);
    }

    private void RestartModule_Click(object? sender, RoutedEventArgs e)
    {
        if (ModuleOf(sender) is { } module) ViewModel?.RestartModuleCommand.Execute(module);
    }

    private void OpenInMain_Click(object? sender, RoutedEventArgs e)
    {
        ShowMain(ModuleOf(sender));
    }

    private void Row_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        if (ModuleOf(sender) is { } module) ShowMain(module);
    }

    /// <summary>Bring the main window forward (optionally selecting a module), then close this.</summary>
    private void ShowMain(ModuleModel? module)
    {
        if (_mainWindow != null)
        {
            _mainWindow.Show();
            // Restores the main window from a minimized or maximized state.
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }
        if (module != null && ViewModel != null)
            ViewModel.SelectModuleCommand.Execute(module);
        // Closing runs the Closing and Closed handlers, which save settings and tear down the
        // timers.
        Close();
    }

    #endregion
}
