/*
 * A full-screen overlay window lets the user draw, move and resize one rectangle, then turns it
 * into physical virtual-desktop pixels. CoverAllScreens stretches the window over the union of all
 * screen bounds. SetInitialRegion reads the current Position, so it places the rectangle correctly
 * only after the window has been positioned. The pointer handlers share _dragStart, _dragZone and
 * _dragOriginRect: a press picks a zone through HitTest, a move rebuilds _selection from the
 * original rect plus the total delta, and a release drops tiny selections. Apply stores a
 * PixelRect in Result, while Cancel leaves Result null; both close the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// F-64 背景区域框选窗口: 跨全部显示器的半透明遮罩 + 拖拽/缩放选区
/// (四角与四边 8 个操控柄, 8 向光标) + 尺寸徽章 + 工具栏。
/// 多屏坐标 = 虚拟桌面物理点 ÷ 主屏缩放。
/// </summary>
public partial class RegionPickerWindow : Window
{
    /// <summary>
    /// Where a point lies relative to the selection. The compass values are the eight handles, and
    /// this one value picks both the hover cursor and the resize edges.
    /// </summary>
    private enum Zone { Outside, Inside, NW, N, NE, E, SE, S, SW, W }

    private const double HandleHit = 9;   // 操控柄命中容差 (逻辑像素)
    /// <summary>
    /// Release and Apply compare this against logical sizes, but SetInitialRegion compares it
    /// against physical pixel sizes.
    /// </summary>
    private const double MinSize = 8;

    /// <summary>
    /// Non-null only between press and release; OnPointerMoved and Redraw use it to tell a drag
    /// from a hover.
    /// </summary>
    private Point? _dragStart;
    private Zone _dragZone;
    private Rect _selection;              // 逻辑坐标选区
    /// <summary>
    /// Snapshot of the selection taken at press time; moves and resizes apply the total delta to it
    /// instead of adding up per-event deltas.
    /// </summary>
    private Rect _dragOriginRect;
    private bool _hasSelection;
    private PixelRect? _result;           // 物理虚拟桌面坐标

    /// <summary>
    /// Stays null if the window closes through Cancel, Escape, or any path other than a successful
    /// Apply.
    /// </summary>
    public PixelRect? Result => _result;

    public RegionPickerWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        KeyDown += OnKeyDown;
        ApplyBtn.Click += OnApplyClick;
        CancelBtn.Click += OnCancelClick;
    }

    /// <summary>把窗口铺满全部屏幕 (虚拟桌面物理范围 ÷ 主屏缩放)。</summary>
    public void CoverAllScreens()
    {
        var screens = Screens.All;
        if (screens.Count == 0)
        {
            return;
        }

        // Example: screens (0,0,1920,1080) and (1920,0,2560,1440) give left 0, top 0, right 4480,
        // bottom 1440.
        var left = screens.Min(s => s.Bounds.X);
        var top = screens.Min(s => s.Bounds.Y);
        var right = screens.Max(s => s.Bounds.X + s.Bounds.Width);
        var bottom = screens.Max(s => s.Bounds.Y + s.Bounds.Height);
        Position = new PixelPoint(left, top);
        // Only the first screen's scaling is used; at 1.5 the 4480-pixel span becomes about
        // 2986.67 logical units. A non-positive value falls back to 1 so the division stays valid.
        var scale = screens[0].Scaling <= 0 ? 1 : screens[0].Scaling;
        Width = (right - left) / scale;
        Height = (bottom - top) / scale;
    }

    /// <summary>预置待修改区域 (复用上次选择)。region 为虚拟桌面物理像素。</summary>
    public void SetInitialRegion(PixelRect region)
    {
        if (region.Width < MinSize || region.Height < MinSize)
        {
            return;
        }

        // Example: region X 2000, Position.X 0, scale 2 gives logical X 1000.
        var scale = RenderScaling <= 0 ? 1 : RenderScaling;
        _selection = new Rect((region.X - Position.X) / scale, (region.Y - Position.Y) / scale,
            region.Width / scale, region.Height / scale);
        _hasSelection = true;
        Hint.IsVisible = false;
        Redraw();
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Centers the hint horizontally, 40 units above the middle; Math.Max keeps it on the
        // canvas if the window is smaller than the hint.
        Canvas.SetLeft(Hint, Math.Max(0, (Bounds.Width - Hint.Bounds.Width) / 2));
        Canvas.SetTop(Hint, Math.Max(0, Bounds.Height / 2 - 40));
        Activate();
    }

    // ---------- 指针 ----------

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the toolbar must not start a new selection under the buttons.
        if (IsOnToolbar(e.Source))
        {
            return; // 工具栏自身处理
        }

        var p = e.GetPosition(Root);
        _dragStart = p;
        _dragOriginRect = _selection;
        // With no selection every press starts a new one; otherwise HitTest decides between move,
        // resize or a fresh rectangle.
        _dragZone = _hasSelection ? HitTest(p) : Zone.Outside;
        if (_dragZone == Zone.Outside)
        {
            // A zero-size rect anchored at the press point; Redraw hides it until movement gives
            // it positive width and height.
            _selection = new Rect(p, new Size(0, 0));
            _hasSelection = true;
        }

        Hint.IsVisible = false;
        Redraw();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var p = e.GetPosition(Root);
        if (_dragStart == null)
        {
            // Hovering only updates the cursor.
            Cursor = new Cursor(CursorForZone(_hasSelection ? HitTest(p) : Zone.Outside));
            return;
        }

        // The delta is measured from the press point, so applying it to the original rect gives no
        // drift.
        var d = p - _dragStart.Value;
        _selection = _dragZone switch
        {
            Zone.Outside => Normalize(_dragStart.Value, p),
            Zone.Inside => MoveRect(_dragOriginRect, d),
            _ => ResizeRect(_dragOriginRect, _dragZone, d),
        };
        Redraw();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragStart == null)
        {
            return;
        }

        _dragStart = null;
        // Applies to every drag type, so shrinking an existing selection below the minimum
        // discards it entirely.
        if (_selection.Width < MinSize || _selection.Height < MinSize)
        {
            _hasSelection = false;          // < 8px 当作误触, 不选
            _selection = default;
            Hint.IsVisible = true;
        }

        _dragZone = Zone.Outside;
        Redraw();
    }

    // ---------- 键盘 ----------

    private bool IsOnToolbar(object? source) =>
        source is Visual v && (v == Toolbar || v.GetVisualAncestors().Any(a => a == Toolbar));

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Cancel();
                break;
            case Key.Enter:
                Apply();
                break;
            case Key.Up or Key.Down or Key.Left or Key.Right:
                if (_hasSelection)
                {
                    // Shift moves by 10 logical units instead of 1.
                    var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10.0 : 1.0;
                    var d = e.Key switch
                    {
                        Key.Left => new Vector(-step, 0),
                        Key.Right => new Vector(step, 0),
                        Key.Up => new Vector(0, -step),
                        _ => new Vector(0, step),
                    };
                    // Ctrl resizes from the fixed top-left corner and keeps each side at least
                    // MinSize, without clamping to the window. Plain arrows move through MoveRect,
                    // which does clamp.
                    _selection = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                        ? new Rect(_selection.X, _selection.Y,
                            Math.Max(MinSize, _selection.Width + d.X), Math.Max(MinSize, _selection.Height + d.Y))
                        : MoveRect(_selection, d);
                    Redraw();
                    // Marked handled only when a selection exists.
                    e.Handled = true;
                }

                break;
        }
    }

    // ---------- 确认与取消 ----------

    private void OnApplyClick(object? sender, RoutedEventArgs e) => Apply();

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancel();

    private void Apply()
    {
        // Enter without a usable selection behaves like Escape.
        if (!_hasSelection || _selection.Width < MinSize || _selection.Height < MinSize)
        {
            Cancel();
            return;
        }

        var scale = RenderScaling <= 0 ? 1 : RenderScaling;
        var pos = Position;
        // Clearing the lowest bit rounds down to even. Example: 200.6 logical at scale 1.5 gives
        // 300.9, which rounds to 301 and becomes 300.
        var w = (int)Math.Round(_selection.Width * scale) & ~1; // H.264 / NV12 偶数像素
        var h = (int)Math.Round(_selection.Height * scale) & ~1;
        // Adding Position converts window-relative pixels back to virtual-desktop coordinates;
        // Math.Max keeps each side at least 2.
        _result = new PixelRect(
            pos.X + (int)Math.Round(_selection.X * scale),
            pos.Y + (int)Math.Round(_selection.Y * scale),
            Math.Max(2, w), Math.Max(2, h));
        Close();
    }

    private void Cancel()
    {
        _result = null;
        Close();
    }

    // ---------- 命中与几何 ----------

    private Zone HitTest(Point p)
    {
        if (!_hasSelection)
        {
            return Zone.Outside;
        }

        var r = _selection;
        // Each edge flag is true within 9 units of that edge; inX and inY widen the rect by the
        // same tolerance.
        var left = Math.Abs(p.X - r.X) <= HandleHit;
        var right = Math.Abs(p.X - r.Right) <= HandleHit;
        var top = Math.Abs(p.Y - r.Y) <= HandleHit;
        var bottom = Math.Abs(p.Y - r.Bottom) <= HandleHit;
        var inX = p.X >= r.X - HandleHit && p.X <= r.Right + HandleHit;
        var inY = p.Y >= r.Y - HandleHit && p.Y <= r.Bottom + HandleHit;
        // Corners are tested before edges so they win. Example: rect (100,100,200,100) and point
        // (105,195) set left and bottom, giving SW.
        if (left && top) return Zone.NW;
        if (right && top) return Zone.NE;
        if (left && bottom) return Zone.SW;
        if (right && bottom) return Zone.SE;
        if (top && inX) return Zone.N;
        if (bottom && inX) return Zone.S;
        if (left && inY) return Zone.W;
        if (right && inY) return Zone.E;
        // Any other point outside the widened bands returns Outside, so a press there starts a new
        // rectangle.
        return r.Contains(p) ? Zone.Inside : Zone.Outside;
    }

    private static StandardCursorType CursorForZone(Zone zone) => zone switch
    {
        Zone.Inside => StandardCursorType.SizeAll,
        Zone.NW or Zone.SE => StandardCursorType.TopLeftCorner,
        Zone.NE or Zone.SW => StandardCursorType.TopRightCorner,
        Zone.N or Zone.S => StandardCursorType.SizeNorthSouth,
        Zone.E or Zone.W => StandardCursorType.SizeWestEast,
        _ => StandardCursorType.Cross,
    };

    private Rect MoveRect(Rect r, Vector delta)
    {
        // Keeps the rect inside the window; Math.Max keeps the upper bound valid when the rect is
        // larger than the window.
        var x = Math.Clamp(r.X + delta.X, 0, Math.Max(0, Bounds.Width - r.Width));
        var y = Math.Clamp(r.Y + delta.Y, 0, Math.Max(0, Bounds.Height - r.Height));
        return new Rect(x, y, r.Width, r.Height);
    }

    /// <summary>按操控柄缩放; 越过对边时左右/上下互换 (反向拖拽)。</summary>
    private static Rect ResizeRect(Rect r, Zone zone, Vector d)
    {
        var left = r.X;
        var top = r.Y;
        var right = r.Right;
        var bottom = r.Bottom;
        // Only the edges named by the zone move. Example: dragging E on (100,100,200,100) by -250
        // puts right at 50, so the result flips to X 50, width 50.
        if (zone is Zone.NW or Zone.W or Zone.SW) left += d.X;
        if (zone is Zone.NE or Zone.E or Zone.SE) right += d.X;
        if (zone is Zone.NW or Zone.N or Zone.NE) top += d.Y;
        if (zone is Zone.SW or Zone.S or Zone.SE) bottom += d.Y;
        return new Rect(Math.Min(left, right), Math.Min(top, bottom),
            Math.Abs(right - left), Math.Abs(bottom - top));
    }

    /// <summary>
    /// Builds a rect from two corners given in any order.
    /// </summary>
    private static Rect Normalize(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    // ---------- 绘制 ----------

    private void Redraw()
    {
        // The zero-size rect created right after a press counts as nothing to draw.
        var has = _hasSelection && _selection.Width > 0 && _selection.Height > 0;
        Selection.IsVisible = has;
        // Handles and toolbar are hidden while dragging.
        Handles.IsVisible = has && _dragStart == null;
        SizeChip.IsVisible = has;
        Toolbar.IsVisible = has && _dragStart == null;
        if (!has)
        {
            return;
        }

        Canvas.SetLeft(Selection, _selection.X);
        Canvas.SetTop(Selection, _selection.Y);
        Selection.Width = _selection.Width;
        Selection.Height = _selection.Height;
        PlaceHandles();

        var scale = RenderScaling <= 0 ? 1 : RenderScaling;
        // Shows physical size before the even rounding in Apply, so it can be one pixel larger
        // than Result.
        SizeText.Text = $"{(int)Math.Round(_selection.Width * scale)} × {(int)Math.Round(_selection.Height * scale)}";
        // 徽章置于选区上方, 空间不足时置于下方; 工具栏置于下方, 越界时置于上方
        var chipTop = _selection.Y > 34 ? _selection.Y - 30 : _selection.Bottom + 6;
        // Keeps the chip's left edge within the window.
        Canvas.SetLeft(SizeChip, Math.Clamp(_selection.X, 0, Math.Max(0, Bounds.Width - 120)));
        Canvas.SetTop(SizeChip, Math.Clamp(chipTop, 0, Math.Max(0, Bounds.Height - 30)));

        // The toolbar goes 10 units below the selection; if its bottom, 44 units lower, would pass
        // the window edge, it moves 48 units above the selection instead.
        var barTop = _selection.Bottom + 10;
        if (barTop + 44 > Bounds.Height)
        {
            barTop = Math.Max(0, _selection.Y - 48);
        }

        Canvas.SetLeft(Toolbar, Math.Clamp(_selection.X, 0, Math.Max(0, Bounds.Width - 220)));
        Canvas.SetTop(Toolbar, barTop);
    }

    private void PlaceHandles()
    {
        var r = _selection;
        void Place(Control c, double x, double y)
        {
            // Offsets each handle 5 units up and left of its anchor point.
            Canvas.SetLeft(c, x - 5);
            Canvas.SetTop(c, y - 5);
        }

        // Handles sit at the corners and edge midpoints, matching the compass Zone values.
        Place(HNW, r.X, r.Y);
        Place(HN, r.Center.X, r.Y);
        Place(HNE, r.Right, r.Y);
        Place(HE, r.Right, r.Center.Y);
        Place(HSE, r.Right, r.Bottom);
        Place(HS, r.Center.X, r.Bottom);
        Place(HSW, r.X, r.Bottom);
        Place(HW, r.X, r.Center.Y);
    }
}
