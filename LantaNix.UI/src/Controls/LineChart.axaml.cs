/*
 * Draws a line chart of ChartPoint values by clearing and rebuilding every shape on its canvases
 * each time it redraws. It shows a window of at most 60 points, which the mouse wheel scrolls back
 * through older data. Redraw runs on property changes, on collection changes and after each
 * arrange. It also builds hitboxes, which the pointer handlers test to place a hover marker and
 * tooltip. Hover indices are passed to other charts with the same ChartGroup name through a static
 * registry of weak references. A fullscreen handler opens a separate window holding a new chart
 * built from a copy of the visible slice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LantaNix.UI;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Controls
{
    public partial class LineChart : UserControl
    {
        /// <summary>
        /// When this property changes, OnPropertyChanged moves the CollectionChanged subscription
        /// from the old collection to the new one and resets scrolling to the newest points.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<ChartPoint>?> PointsProperty =
            AvaloniaProperty.Register<LineChart, ObservableCollection<ChartPoint>?>(nameof(Points));

        /// <summary>
        /// Used at full opacity for the line and hover dot, and at 0.12 opacity for the area fill
        /// under the line.
        /// </summary>
        public static readonly StyledProperty<Avalonia.Media.Color> LineColorProperty =
            AvaloniaProperty.Register<LineChart, Avalonia.Media.Color>(nameof(LineColor), Avalonia.Media.Color.Parse("#558baf"));

        /// <summary>
        /// Top of the y scale when AutoScale is off. ComputeMaxVal replaces zero, negative or NaN
        /// values with 100.
        /// </summary>
        public static readonly StyledProperty<double> MaxValueProperty =
            AvaloniaProperty.Register<LineChart, double>(nameof(MaxValue), 100.0);

        /// <summary>
        /// When true, the scale follows the visible data plus 10% headroom, and the right-edge
        /// labels show numbers instead of fixed percentages.
        /// </summary>
        public static readonly StyledProperty<bool> AutoScaleProperty =
            AvaloniaProperty.Register<LineChart, bool>(nameof(AutoScale), false);

        /// <summary>
        /// Drawn in the top-left corner, prefixed to the tooltip text, and used in the fullscreen
        /// window title.
        /// </summary>
        public static readonly StyledProperty<string?> LabelProperty =
            AvaloniaProperty.Register<LineChart, string?>(nameof(Label), "");

        /// <summary>
        /// Charts sharing the same non-empty name mirror each other's hover position.
        /// </summary>
        public static readonly StyledProperty<string?> ChartGroupProperty =
            AvaloniaProperty.Register<LineChart, string?>(nameof(ChartGroup), "");

        /// <summary>
        /// Shared by every instance. Entries are weak, so the registry alone does not keep a chart
        /// alive. Dead references are pruned only when some chart leaves that group.
        /// </summary>
        private static readonly Dictionary<string, List<WeakReference<LineChart>>> _groups = new();
        /// <summary>
        /// Index into the visible slice, not into Points; -1 means no hover. Group peers receive
        /// this same slice index, so each highlights that position within its own slice.
        /// </summary>
        private int _hoverIndex = -1;
        /// <summary>
        /// Pairs of a ChartCanvas-space rectangle and a visible-slice index. Rebuilt by every
        /// Redraw, and left empty when fewer than two points or a zero-size canvas prevent drawing.
        /// </summary>
        private readonly List<(Rect, int)> _hitboxes = new();
        /// <summary>
        /// Number of points the window is shifted back from the newest one; 0 shows the latest
        /// VisiblePoints points.
        /// </summary>
        private int _scrollOffset;

        private const int VisiblePoints = 60;

        public LineChart()
        {
            InitializeComponent();
            PointerMoved += OnPointerMoved;
            PointerExited += OnPointerExited;
            PointerWheelChanged += OnPointerWheel;
        }

        public ObservableCollection<ChartPoint>? Points
        {
            get => GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public Avalonia.Media.Color LineColor
        {
            get => GetValue(LineColorProperty);
            set => SetValue(LineColorProperty, value);
        }

        public double MaxValue
        {
            get => GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public bool AutoScale
        {
            get => GetValue(AutoScaleProperty);
            set => SetValue(AutoScaleProperty, value);
        }

        public string? Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string? ChartGroup
        {
            get => GetValue(ChartGroupProperty);
            set => SetValue(ChartGroupProperty, value);
        }

        /// <summary>
        /// Called both on attach and when ChartGroup changes, so the same chart can arrive twice.
        /// The loop below prevents a duplicate entry.
        /// </summary>
        private void RegisterInGroup()
        {
            var group = ChartGroup;
            if (string.IsNullOrEmpty(group)) return;

            if (!_groups.TryGetValue(group, out var list))
            {
                list = new List<WeakReference<LineChart>>();
                _groups[group] = list;
            }

            foreach (var wr in list)
                if (wr.TryGetTarget(out var existing) && existing == this)
                    return;

            list.Add(new WeakReference<LineChart>(this));
        }

        /// <summary>
        /// Removes this chart together with any collected references, then drops the group key once
        /// its list is empty.
        /// </summary>
        private void UnregisterFromGroup()
        {
            var group = ChartGroup;
            if (string.IsNullOrEmpty(group) || !_groups.TryGetValue(group, out var list)) return;

            list.RemoveAll(wr => !wr.TryGetTarget(out var lc) || lc == this);

            if (list.Count == 0)
                _groups.Remove(group);
        }

        /// <summary>
        /// Iterates a snapshot so the loop survives changes to the list during the calls. Self is
        /// skipped, and SetExternalHover does not notify further, so a hover never echoes back
        /// around the group.
        /// </summary>
        private void NotifyGroupHover(int index)
        {
            var group = ChartGroup;
            if (string.IsNullOrEmpty(group) || !_groups.TryGetValue(group, out var list)) return;

            foreach (var wr in list.ToArray())
            {
                if (wr.TryGetTarget(out var lc) && lc != this)
                    lc.SetExternalHover(index);
            }
        }

        private void NotifyGroupHoverClear()
        {
            var group = ChartGroup;
            if (string.IsNullOrEmpty(group) || !_groups.TryGetValue(group, out var list)) return;

            foreach (var wr in list.ToArray())
            {
                if (wr.TryGetTarget(out var lc) && lc != this)
                    lc.ClearExternalHover();
            }
        }

        /// <summary>
        /// Entry point for peers. It redraws only when the index differs, and a negative index
        /// hides the tooltip. Unlike OnPointerMoved, it never rebroadcasts.
        /// </summary>
        public void SetExternalHover(int index)
        {
            if (_hoverIndex == index) return;
            _hoverIndex = index;
            RemoveHoverElements();
            if (index >= 0)
                ShowHoverAt(index);
            else
                TooltipBorder.IsVisible = false;
        }

        /// <summary>
        /// Clears unconditionally, even when no hover is shown.
        /// </summary>
        public void ClearExternalHover()
        {
            _hoverIndex = -1;
            RemoveHoverElements();
            TooltipBorder.IsVisible = false;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            RegisterInGroup();
        }

        /// <summary>
        /// Leaves the group before base detach runs, so peers stop sending hover updates to a chart
        /// that is off-screen.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            UnregisterFromGroup();
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == PointsProperty)
            {
                if (change.OldValue is ObservableCollection<ChartPoint> old)
                    old.CollectionChanged -= OnPointsChanged;
                if (change.NewValue is ObservableCollection<ChartPoint> nw)
                    nw.CollectionChanged += OnPointsChanged;
                _scrollOffset = 0;
                Redraw();
            }
            else if (change.Property == LineColorProperty || change.Property == MaxValueProperty
                     || change.Property == AutoScaleProperty
                     || change.Property == BoundsProperty
                     || change.Property == LabelProperty)
            {
                Redraw();
            }
            else if (change.Property == ChartGroupProperty)
            {
                // The chart must be removed from the old group, but at this point ChartGroup
                // already holds the new name. The old group is therefore looked up by its name.
                var oldGroup = change.OldValue as string;
                if (!string.IsNullOrEmpty(oldGroup) && _groups.TryGetValue(oldGroup, out var oldList))
                {
                    oldList.RemoveAll(wr => !wr.TryGetTarget(out var lc) || lc == this);
                    if (oldList.Count == 0)
                        _groups.Remove(oldGroup);
                }
                // Registration uses the new ChartGroup value. It also happens while the chart is
                // not attached to the visual tree.
                RegisterInGroup();
            }
        }

        private void OnPointsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

        /// <summary>
        /// Redraw reads ChartCanvas.Bounds, so it runs after the base arrange has sized the
        /// children. Together with the Bounds trigger, this can redraw more than once per layout
        /// pass.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var result = base.ArrangeOverride(finalSize);
            Redraw();
            return result;
        }

        /// <summary>
        /// Works on a ToList copy; any exception during the copy yields an empty slice. Clamping
        /// also updates _scrollOffset itself. Example: with 100 points and offset 10, maxOffset is
        /// 40, start is 100-60-10=30, and points 30..89 are returned. With 45 points, start becomes
        /// 0 and all 45 are returned.
        /// </summary>
        private (List<ChartPoint> points, int startIndex) GetVisibleSlice()
        {
            var allPoints = Points;
            if (allPoints == null || allPoints.Count == 0)
                return (new List<ChartPoint>(), 0);

            List<ChartPoint> list;
            try { list = allPoints.ToList(); }
            catch { return (new List<ChartPoint>(), 0); }

            int total = list.Count;
            if (total == 0) return (new List<ChartPoint>(), 0);

            int maxOffset = Math.Max(0, total - VisiblePoints);
            _scrollOffset = Math.Clamp(_scrollOffset, 0, maxOffset);

            int startIndex = total - VisiblePoints - _scrollOffset;
            if (startIndex < 0) startIndex = 0;
            int count = Math.Min(VisiblePoints, total - startIndex);

            var visible = list.GetRange(startIndex, count);
            return (visible, startIndex);
        }

        /// <summary>
        /// Always returns a positive value, so the y mapping never divides by zero. Example: a
        /// visible maximum of 50 gives 55. All values at or below 0 give 1.0. The `!(MaxValue &gt;
        /// 0)` test also catches NaN.
        /// </summary>
        private double ComputeMaxVal(List<ChartPoint> visible)
        {
            if (AutoScale && visible.Count > 0)
            {
                double max = 0;
                for (int i = 0; i < visible.Count; i++)
                    if (visible[i].Value > max) max = visible[i].Value;
                return max > 0 ? max * 1.1 : 1.0;
            }
            if (!(MaxValue > 0)) return 100;
            return MaxValue;
        }

        /// <summary>
        /// Clearing ChartCanvas also removes any hover elements, which are re-added at the end.
        /// Children are added in drawing order: grid, fill, line segments, labels. The fill
        /// therefore sits under the line.
        /// </summary>
        private void Redraw()
        {
            ChartCanvas.Children.Clear();
            XAxisCanvas.Children.Clear();
            _hitboxes.Clear();

            var (points, startIndex) = GetVisibleSlice();

            if (EmptyHint != null)
                EmptyHint.IsVisible = points.Count < 2;

            // At least two points are needed because stepX divides by Count - 1.
            if (points.Count < 2)
                return;

            double w = ChartCanvas.Bounds.Width;
            double h = ChartCanvas.Bounds.Height;
            if (w <= 0 || h <= 0) return;

            double maxVal = ComputeMaxVal(points);
            double stepX = w / (points.Count - 1);

            var strokeBrush = new SolidColorBrush(LineColor, 1.0);
            var fillBrush = new SolidColorBrush(LineColor, 0.12);
            var gridBrush = TryFindBrush("CardBorder") ?? new SolidColorBrush(Avalonia.Media.Color.Parse("#e8e8ec"), 1.0);
            var textBrush = TryFindBrush("TextHint") ?? new SolidColorBrush(Avalonia.Media.Color.Parse("#bbb"), 1.0);

            // Dashed guides at 25%, 50% and 75% of the height, measured from the bottom.
            for (int i = 1; i <= 3; i++)
            {
                double y2 = h - (i * 0.25 * h);
                var gridLine = new Line
                {
                    StartPoint = new Point(0, y2),
                    EndPoint = new Point(w, y2),
                    Stroke = gridBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new AvaloniaList<double> { 4, 3 }
                };
                ChartCanvas.Children.Add(gridLine);
            }

            var ys = new List<Point>();
            for (int i = 0; i < points.Count; i++)
            {
                double x = i * stepX;
                // Values are clamped into [0, maxVal], so outliers are pinned to the edges.
                // Example: with h=100 and maxVal=200, a value of 50 maps to y = 100 - 25 = 75.
                double y = h - (Math.Clamp(points[i].Value, 0, maxVal) / maxVal * h);
                ys.Add(new Point(x, y));
            }

            // Adding the bottom-left and bottom-right corners closes the shape, so the fill covers
            // the area under the line.
            var pathPoints = new List<Point> { new Point(0, h) };
            pathPoints.AddRange(ys);
            pathPoints.Add(new Point(w, h));

            var polygon = new Polygon { Points = pathPoints };
            polygon.Fill = fillBrush;
            ChartCanvas.Children.Add(polygon);

            for (int i = 1; i < ys.Count; i++)
            {
                var line = new Line
                {
                    StartPoint = ys[i - 1],
                    EndPoint = ys[i],
                    Stroke = strokeBrush,
                    StrokeThickness = 2,
                    StrokeLineCap = PenLineCap.Round
                };
                ChartCanvas.Children.Add(line);
            }

            var label = Label;
            if (!string.IsNullOrEmpty(label))
                AddCanvasLabel(ChartCanvas, label, 4, 1, strokeBrush, fontSize: 10, weight: FontWeight.SemiBold);

            // The percent labels are fixed text and do not follow MaxValue. The x offsets are
            // hand-placed so each string ends near the right edge.
            if (AutoScale)
            {
                AddCanvasLabel(ChartCanvas, $"{maxVal:F0}", w - 36, 1, textBrush);
                AddCanvasLabel(ChartCanvas, $"{maxVal / 2:F0}", w - 30, h / 2 - 6, textBrush);
                AddCanvasLabel(ChartCanvas, "0", w - 16, h - 14, textBrush);
            }
            else
            {
                AddCanvasLabel(ChartCanvas, "100%", w - 32, 1, textBrush);
                AddCanvasLabel(ChartCanvas, "50%", w - 26, h / 2 - 6, textBrush);
                AddCanvasLabel(ChartCanvas, "0%", w - 20, h - 14, textBrush);
            }

            // Shows how many points the view is scrolled back from the newest data.
            if (_scrollOffset > 0 && Points != null && Points.Count > VisiblePoints)
            {
                var scrollBrush = TryFindBrush("TextHint") ?? new SolidColorBrush(Avalonia.Media.Color.Parse("#888"), 1.0);
                AddCanvasLabel(ChartCanvas, $"\u25c4 -{_scrollOffset}", 4, h - 14, scrollBrush);
            }

            DrawXAxisLabels(points, stepX);

            // Full-height columns centred on each point. Example: w=590 with 60 points gives
            // stepX=10, so each box spans x±5. Adjacent boxes tile the width. Below 6 px they
            // overlap, and OnPointerMoved takes the first match.
            double hitW = Math.Max(stepX, 6);
            for (int i = 0; i < ys.Count; i++)
            {
                _hitboxes.Add((new Rect(ys[i].X - hitW / 2, 0, hitW, h), i));
            }

            // Restores the hover after the rebuild while the index still falls inside the new
            // slice.
            if (_hoverIndex >= 0 && _hoverIndex < points.Count)
                ShowHoverAt(_hoverIndex);
        }

        /// <summary>
        /// Labels are treated as 50 px wide and centred by the -25 shift. Example: XAxisCanvas
        /// width 620 allows 10 labels; with 60 points the step is 59/9 = 6. A label is skipped when
        /// it would start within 12 px of the previous one's right edge. Note that stepX comes from
        /// ChartCanvas width, not XAxisCanvas width.
        /// </summary>
        private void DrawXAxisLabels(List<ChartPoint> points, double stepX)
        {
            double w = XAxisCanvas.Bounds.Width;
            if (w <= 0 || points.Count < 2) return;

            int maxAxisLabels = Math.Max(2, (int)(w / 62));
            int step = Math.Max(1, (points.Count - 1) / (maxAxisLabels - 1));

            var textBrush = TryFindBrush("TextMuted") ?? new SolidColorBrush(Avalonia.Media.Color.Parse("#aaa"), 1.0);
            double lastRight = -999;

            for (int i = 0; i < points.Count; i += step)
            {
                double cx = i * stepX - 25;
                if (cx < lastRight + 12) continue;
                cx = Math.Min(cx, w - 50);
                cx = Math.Max(cx, 0);

                var tb = new TextBlock
                {
                    Text = points[i].Time,
                    FontSize = 9,
                    Foreground = textBrush,
                };
                Canvas.SetLeft(tb, cx);
                Canvas.SetTop(tb, 0);
                XAxisCanvas.Children.Add(tb);
                lastRight = cx + 50;
            }

            // The newest point gets a bold label, but only if it fits past the last label drawn.
            int endIdx = points.Count - 1;
            double endX = Math.Min(endIdx * stepX - 25, w - 50);
            if (endX > lastRight + 12)
            {
                var tb2 = new TextBlock
                {
                    Text = points[endIdx].Time,
                    FontSize = 9,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = textBrush,
                };
                Canvas.SetLeft(tb2, endX);
                Canvas.SetTop(tb2, 0);
                XAxisCanvas.Children.Add(tb2);
            }
        }

        /// <summary>
        /// Recomputes the slice, scale and stepX independently with the same formulas Redraw uses,
        /// so the dot lands on the drawn line. The "hover" tag lets RemoveHoverElements drop these
        /// shapes without a full redraw.
        /// </summary>
        private void ShowHoverAt(int index)
        {
            var (visible, _) = GetVisibleSlice();
            if (visible.Count == 0 || index < 0 || index >= visible.Count)
                return;

            double w = ChartCanvas.Bounds.Width;
            double h = ChartCanvas.Bounds.Height;
            if (w <= 0 || h <= 0) return;

            double maxVal = ComputeMaxVal(visible);
            double stepX = visible.Count > 1 ? w / (visible.Count - 1) : w;
            double xp = index * stepX;
            double yp = h - (Math.Clamp(visible[index].Value, 0, maxVal) / maxVal * h);

            var hoverLine = new Line
            {
                StartPoint = new Point(xp, 0),
                EndPoint = new Point(xp, h),
                Stroke = TryFindBrush("TextMuted") ?? new SolidColorBrush(Avalonia.Media.Color.Parse("#ccc"), 1.0),
                StrokeThickness = 1,
                StrokeDashArray = new AvaloniaList<double> { 2, 2 },
                Tag = "hover"
            };
            ChartCanvas.Children.Add(hoverLine);

            var ellipse = new Ellipse
            {
                Width = 8, Height = 8,
                Fill = new SolidColorBrush(LineColor, 1.0),
                Stroke = Brushes.White,
                StrokeThickness = 2,
                Tag = "hover"
            };
            Canvas.SetLeft(ellipse, xp - 4);
            Canvas.SetTop(ellipse, yp - 4);
            ChartCanvas.Children.Add(ellipse);

            string labelPrefix = string.IsNullOrEmpty(Label) ? "" : Label + ": ";
            TooltipText.Text = $"{labelPrefix}{visible[index].Value:F1}  |  {visible[index].Time}";
            TooltipBorder.IsVisible = true;

            // Assumes a 200 px tooltip and flips it to the left of the point when it would
            // overflow. Example: with w=400 and xp=300, 300+12+200 > 400, so tx = max(0, 300-212)
            // = 88. It sits 28 px above the point, but never above y=2.
            double tw = 200;
            double tx = xp + 12 + tw > w ? Math.Max(0, xp - tw - 12) : xp + 12;
            double ty = Math.Max(yp - 28, 2);
            TooltipBorder.Margin = new Thickness(tx, ty, 0, 0);
        }

        /// <summary>
        /// Walks backwards so each removal does not shift the children still to be visited.
        /// </summary>
        private void RemoveHoverElements()
        {
            for (int i = ChartCanvas.Children.Count - 1; i >= 0; i--)
            {
                var child = ChartCanvas.Children[i];
                if (child is Control c && c.Tag is string tag && tag == "hover")
                    ChartCanvas.Children.RemoveAt(i);
            }
        }

        /// <summary>
        /// An unchanged index returns early, which avoids redundant redraws and group broadcasts. A
        /// position outside every hitbox clears the hover once and tells the group.
        /// </summary>
        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var pos = e.GetPosition(ChartCanvas);

            for (int i = 0; i < _hitboxes.Count; i++)
            {
                if (_hitboxes[i].Item1.Contains(pos))
                {
                    int i2 = _hitboxes[i].Item2;
                    if (_hoverIndex == i2) return;

                    _hoverIndex = i2;
                    RemoveHoverElements();
                    ShowHoverAt(_hoverIndex);
                    NotifyGroupHover(_hoverIndex);
                    return;
                }
            }

            if (_hoverIndex >= 0)
            {
                _hoverIndex = -1;
                RemoveHoverElements();
                TooltipBorder.IsVisible = false;
                NotifyGroupHoverClear();
            }
        }

        private void OnPointerExited(object? sender, PointerEventArgs e)
        {
            _hoverIndex = -1;
            RemoveHoverElements();
            TooltipBorder.IsVisible = false;
            NotifyGroupHoverClear();
        }

        /// <summary>
        /// Wheel up moves 3 points back into older data, and wheel down moves toward the newest,
        /// clamped to the valid range. The event is marked handled only when the offset changed, so
        /// at either limit it keeps bubbling. The hover is reset locally without notifying the
        /// group.
        /// </summary>
        private void OnPointerWheel(object sender, PointerWheelEventArgs e)
        {
            var allPoints = Points;
            if (allPoints == null || allPoints.Count <= VisiblePoints)
                return;

            int maxOffset = Math.Max(0, allPoints.Count - VisiblePoints);
            int prev = _scrollOffset;
            int delta = e.Delta.Y > 0 ? 3 : -3;
            _scrollOffset = Math.Clamp(_scrollOffset + delta, 0, maxOffset);
            if (_scrollOffset != prev)
            {
                _hoverIndex = -1;
                Redraw();
                e.Handled = true;
            }
        }

        private void ShowFullscreenButton(object? sender, PointerEventArgs e)
        {
            // Only the opacity changes; HideFullscreenButton sets it back to 0.
            FullscreenBtn.Opacity = 0.6;
        }

        private void HideFullscreenButton(object? sender, PointerEventArgs e)
        {
            FullscreenBtn.Opacity = 0;
        }

        /// <summary>
        /// Looks up the resource for the current theme variant. It returns null when the key is
        /// missing or not a brush, which sends callers to their fixed fallback colours.
        /// </summary>
        private IBrush? TryFindBrush(string resourceKey)
        {
            if (this.TryFindResource(resourceKey, ActualThemeVariant, out object? brush) && brush is IBrush b)
                return b;
            return null;
        }

        /// <summary>
        /// Places the text block at absolute canvas coordinates; font size and weight default to
        /// the small axis-label style.
        /// </summary>
        private static void AddCanvasLabel(Canvas canvas, string text, double x, double y, IBrush brush,
            double fontSize = 9, FontWeight weight = FontWeight.Normal)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = brush,
                FontWeight = weight,
            };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
        }

        /// <summary>
        /// The new chart gets a copied collection, so later changes to Points do not reach it. It
        /// has no ChartGroup, so it shares no hover. Because the copy holds at most VisiblePoints
        /// items, the new chart shows all of it. Escape closes the window.
        /// </summary>
        private void OnFullscreenClick(object? sender, RoutedEventArgs e)
        {
            var points = GetVisibleSlice().points;
            if (points.Count < 2) return;

            var fsChart = new LineChart
            {
                Points = new ObservableCollection<ChartPoint>(points),
                LineColor = LineColor,
                MaxValue = MaxValue,
                AutoScale = AutoScale,
                Label = Label,
                MinHeight = 200,
                MinWidth = 400,
            };

            var tabName = Label ?? "Chart";
            var win = new Window
            {
                Title = $"Chart - {tabName}",
                Width = 640,
                Height = 400,
                Content = fsChart,
                Background = this.TryFindResource("SectionBg", ActualThemeVariant, out object? resBg) && resBg is IBrush bg ? bg : Brushes.White,
            };
            win.KeyDown += (_, args) =>
            {
                if (args.Key == Avalonia.Input.Key.Escape) win.Close();
            };
            win.Show();
        }
    }
}
