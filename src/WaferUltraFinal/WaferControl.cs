/*
 * Draws a wafer map of Die objects and lets the user zoom, pan and select dies. Dies and grid are
 * painted once into a 300x300 bitmap whose pixels are the world coordinates, with cell (0,0) at
 * pixel (150,150). That bitmap is drawn through _scale and _offset, so zooming and panning only
 * redraw. Changes to Dies, to any die or to DieSize rebuild the bitmap and refit the view. Three
 * stacked visuals hold the bitmap, the selection layer and the text overlay, and the input
 * handlers update _scale, _offset and _selected before redrawing the layers they touch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WaferUltraFinal
{
    public class WaferControl : FrameworkElement
    {
        #region 依赖属性
        /// <summary>
        /// Replacing the collection moves the change handlers from the old collection and its dies
        /// to the new ones, then rebuilds the bitmap.
        /// </summary>
        public static readonly DependencyProperty DiesProperty =
            DependencyProperty.Register(nameof(Dies), typeof(ObservableCollection<Die>), typeof(WaferControl),
                new FrameworkPropertyMetadata(null, OnDiesChanged));

        public ObservableCollection<Die> Dies
        {
            get => (ObservableCollection<Die>)GetValue(DiesProperty);
            set => SetValue(DiesProperty, value);
        }

        /// <summary>
        /// Width and height of one grid cell in bitmap pixels. Because the bitmap is fixed at 300
        /// pixels, DieSize 6 fits cells -25 to 24 on each axis, and cells outside the bitmap are
        /// not drawn.
        /// </summary>
        public static readonly DependencyProperty DieSizeProperty =
            DependencyProperty.Register(nameof(DieSize), typeof(double), typeof(WaferControl),
                new FrameworkPropertyMetadata(6.0, OnDieSizeChanged));

        public double DieSize
        {
            get => (double)GetValue(DieSizeProperty);
            set => SetValue(DieSizeProperty, value);
        }

        /// <summary>
        /// Bound to Ctrl+A, Ctrl+D and F by the KeyDown handler and exposed for binding; none of
        /// them has a CanExecute predicate.
        /// </summary>
        public ICommand SelectAllCommand { get; }
        public ICommand ClearSelectionCommand { get; }
        public ICommand ZoomToFitCommand { get; }
        #endregion

        public WaferControl()
        {
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;

            // Order in this collection is drawing order: the bitmap at the bottom, selection above
            // it, overlay on top.
            _visuals = new VisualCollection(this)
            {
                _bmpVisual,
                _selectVisual,
                _overlayVisual
            };

            // Buffer building needs a nonzero ActualWidth, so the buffer is built on load and on
            // resize, once layout has given the control a width.
            Loaded += (_, __) => RebuildBuffer();
            SizeChanged += (_, __) => RebuildBuffer();

            SelectAllCommand = new RelayCommand(() =>
            {
                if (Dies != null)
                {
                    _selected.Clear();
                    foreach (var d in Dies)
                        _selected.Add(d);
                    RenderSelection();
                }
            });

            ClearSelectionCommand = new RelayCommand(() =>
            {
                _selected.Clear();
                RenderSelection();
            });

            ZoomToFitCommand = new RelayCommand(() =>
            {
                ZoomToFit();
                RenderAll();
            });

            InitInteraction();
        }

        /// <summary>
        /// Each visual is redrawn on its own, so a selection change repaints only _selectVisual and
        /// leaves the bitmap alone.
        /// </summary>
        private readonly DrawingVisual _bmpVisual = new DrawingVisual();
        private readonly DrawingVisual _selectVisual = new DrawingVisual();
        private readonly DrawingVisual _overlayVisual = new DrawingVisual();
        private readonly VisualCollection _visuals;

        /// <summary>
        /// Rebuilt by RebuildBuffer whenever the dies or DieSize change; null until the first build
        /// with Dies set and a width.
        /// </summary>
        private RenderTargetBitmap _waferBmp;
        private double _scale = 1.0;
        private const int BmpSize = 300;

        /// <summary>
        /// Screen position of bitmap pixel (0,0); screen = world * _scale + _offset.
        /// </summary>
        private Vector _offset = new Vector(0, 0);
        /// <summary>
        /// Selected dies, matched by reference; ToggleDieAt adds or removes a die, and the
        /// rectangle select, Select All, Clear and Escape fill or empty the set.
        /// </summary>
        private readonly HashSet<Die> _selected = new HashSet<Die>();
        /// <summary>
        /// Snapshot of the dies whose PropertyChanged is hooked, kept because a Reset event gives
        /// no list of the removed items.
        /// </summary>
        private List<Die> _hookedDies = new List<Die>();
        private bool _selecting = false;
        private bool _dragging = false;
        private Point _selectStart;
        private Point _lastDragPoint;
        private Rect _selectRect;

        private static void OnDiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var wc = (WaferControl)d;

            if (e.OldValue is ObservableCollection<Die> oldCol)
            {
                oldCol.CollectionChanged -= wc.OnDiesCollectionChanged;
                foreach (var die in oldCol)
                    die.PropertyChanged -= wc.OnDieChanged;
            }

            if (e.NewValue is ObservableCollection<Die> newCol)
            {
                newCol.CollectionChanged += wc.OnDiesCollectionChanged;
                foreach (var die in newCol)
                    die.PropertyChanged += wc.OnDieChanged;
                // A copy, so later changes to the collection do not alter the snapshot.
                wc._hookedDies = newCol.ToList();
            }

            wc.RebuildBuffer();
        }

        private static void OnDieSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WaferControl)d).RebuildBuffer();
        }

        private void OnDiesCollectionChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            // Clear raises Reset without OldItems, so the dies hooked before it are released and
            // dropped from the selection here.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                foreach (Die d in _hookedDies)
                {
                    d.PropertyChanged -= OnDieChanged;
                    _selected.Remove(d);
                }

            // A Replace action carries both NewItems and OldItems, so both blocks can run for one
            // event.
            if (e.NewItems != null)
                foreach (Die d in e.NewItems)
                    d.PropertyChanged += OnDieChanged;

            if (e.OldItems != null)
                foreach (Die d in e.OldItems)
                {
                    d.PropertyChanged -= OnDieChanged;
                    _selected.Remove(d);
                }

            // The snapshot is refreshed after every change so the next Reset can unhook exactly
            // the current dies.
            _hookedDies = Dies.ToList();
            RebuildBuffer();
        }

        /// <summary>
        /// Any property change rebuilds the whole bitmap, so setting IsGood rebuilds twice, once
        /// for Brush and once for IsGood.
        /// </summary>
        private void OnDieChanged(object s, PropertyChangedEventArgs e) => RebuildBuffer();

        // ===========================================
        // 核心：重建晶圆缓冲区（300x300 RenderTargetBitmap）
        // ===========================================
        private void RebuildBuffer()
        {
            // Without a width the bitmap could not be fitted; the Loaded and SizeChanged handlers
            // retry later.
            if (Dies == null || ActualWidth <= 0) return;

            // 释放旧位图
            if (_waferBmp != null)
            {
                _waferBmp = null;
                GC.Collect();
            }

            // 创建 300x300 RenderTargetBitmap
            _waferBmp = new RenderTargetBitmap(
                BmpSize, BmpSize,
                96, 96,
                PixelFormats.Pbgra32);

            // Half of BmpSize, the world origin used for die positions. RenderSelection,
            // UpdateSelectionFromRect and GetDieAtScreenPoint use the same origin.
            double offsetX = BmpSize / 2;
            double offsetY = BmpSize / 2;

            // The background, the dies and the grid are drawn into a visual that is then rendered
            // into _waferBmp; RenderWafer draws that bitmap with the current zoom and pan.
            DrawingVisual waferVisual = new DrawingVisual();
            using (DrawingContext dc = waferVisual.RenderOpen())
            {
                SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
                bg.Freeze();

                dc.DrawRectangle(bg, null,
                    new Rect(0, 0, BmpSize, BmpSize));

                foreach (var die in Dies)
                {
                    Brush b = die.Brush;
                    // A frozen copy is drawn, so the die's own brush stays free to change. Built-in
                    // brushes such as Brushes.Green are already frozen and are used as they are.
                    if (b != null && b.CanFreeze)
                        b = (Brush)b.GetAsFrozen();

                    // Each cell is 0.5 smaller than DieSize so a thin gap shows between
                    // neighbouring dies. With DieSize 6 a die at (2, -1) covers x 162 to 167.5 and
                    // y 144 to 149.5.
                    dc.DrawRectangle(b, null,
                        new Rect(
                            offsetX + die.X * DieSize,
                            offsetY + die.Y * DieSize,
                            DieSize - 0.5,
                            DieSize - 0.5));
                }

                DrawGrid(dc, offsetX, offsetY);
            }
            // The visual is rendered at 96 DPI, so one bitmap pixel equals one device-independent
            // unit in world space.
            _waferBmp.Render(waferVisual);

            // Every rebuild refits the view, so a die or collection change discards the user's
            // zoom and pan.
            ZoomToFit();
            RenderAll();
        }

        #region 渲染

        /// <summary>
        /// Draws the lines bounding every cell from the lowest to the highest used X and Y, in
        /// bitmap pixels, with cell (0,0) at (cx, cy).
        /// </summary>
        private void DrawGrid(DrawingContext dc, double cx, double cy)
        {
            // 淡色网格
            SolidColorBrush gb = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128));
            Pen gp = new Pen(gb, 0.2);
            gb.Freeze();
            gp.Freeze();

            // 计算有效范围
            int minX = int.MaxValue, maxX = int.MinValue;
            int minY = int.MaxValue, maxY = int.MinValue;

            // Starts from inverted extremes, so an empty Dies leaves minX > maxX and the early
            // return draws nothing.
            foreach (var d in Dies)
            {
                minX = Math.Min(minX, d.X);
                maxX = Math.Max(maxX, d.X);
                minY = Math.Min(minY, d.Y);
                maxY = Math.Max(maxY, d.Y);
            }

            if (minX > maxX || minY > maxY) return;

            // 绘制垂直线
            for (int x = minX; x <= maxX + 1; x++)
            {
                // Lines run from minX to maxX + 1 so the right edge of the last column is closed.
                // X from -2 to 1 gives five lines at cell edges -2, -1, 0, 1 and 2.
                double sx = cx + x * DieSize;
                dc.DrawLine(gp,
                    new Point(sx, cy + minY * DieSize),
                    new Point(sx, cy + (maxY + 1) * DieSize));
            }

            // 绘制水平线
            for (int y = minY; y <= maxY + 1; y++)
            {
                // Lines fall on cell edges at full DieSize pitch, while dies are drawn 0.5
                // smaller, so the gap sits on each cell's right and bottom side.
                double sy = cy + y * DieSize;
                dc.DrawLine(gp,
                    new Point(cx + minX * DieSize, sy),
                    new Point(cx + (maxX + 1) * DieSize, sy));
            }
        }

        /// <summary>
        /// Called after any change of _scale or _offset, since all three layers depend on them.
        /// </summary>
        private void RenderAll()
        {
            RenderWafer();
            RenderSelection();
            RenderOverlay();
        }

        /// <summary>
        /// Draws the cached bitmap at its pixel size under a matrix of scale _scale and translation
        /// _offset, clipped to the control.
        /// </summary>
        private void RenderWafer()
        {
            if (_waferBmp == null || ActualWidth <= 0) return;

            using (DrawingContext dc = _bmpVisual.RenderOpen())
            {
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
                // Pushed after the clip so the clip stays in screen coordinates; the two Pops
                // below undo both pushes.
                dc.PushTransform(new MatrixTransform(_scale, 0, 0, _scale, _offset.X, _offset.Y));

                // Smooths the bitmap when it is scaled far up or down.
                RenderOptions.SetBitmapScalingMode(_bmpVisual, BitmapScalingMode.HighQuality);
                dc.DrawImage(_waferBmp, new Rect(0,0,_waferBmp.PixelWidth, _waferBmp.PixelHeight));

                dc.Pop();
                dc.Pop();
            }
        }

        /// <summary>
        /// Draws the rubber band in screen coordinates and a yellow box over each selected die,
        /// mapped from world to screen.
        /// </summary>
        private void RenderSelection()
        {
            using (DrawingContext dc = _selectVisual.RenderOpen())
            {
                // 框选区域
                if (_selecting && !_selectRect.IsEmpty)
                {
                    SolidColorBrush sb = new SolidColorBrush(Color.FromArgb(40, 0, 120, 255));
                    Pen sp = new Pen(Brushes.DodgerBlue, 1.0);
                    sb.Freeze();
                    sp.Freeze();
                    dc.DrawRectangle(sb, sp, _selectRect);
                }

                // 选中 Die 高亮
                if (_selected == null || _selected.Count == 0) return;

                SolidColorBrush highlightBrush =
                    new SolidColorBrush(Color.FromArgb(90, 255, 255, 0));
                // The outline is kept at least one unit thick; at scale 0.5 it is 4 and at scale 4
                // it is 1.
                Pen highlightPen =
                    new Pen(Brushes.Yellow, Math.Max(1.0, 2.0 / _scale));
                highlightBrush.Freeze();
                highlightPen.Freeze();

                double cx = BmpSize / 2;
                double cy = BmpSize / 2;

                foreach (var die in _selected)
                {
                    // Same mapping as WorldToScreen, applied to the die's world rectangle offset
                    // by the BmpSize / 2 origin.
                    Rect r = new Rect(
                        (cx + die.X * DieSize) * _scale + _offset.X,
                        (cy + die.Y * DieSize) * _scale + _offset.Y,
                        DieSize * _scale,
                        DieSize * _scale);

                    dc.DrawRectangle(highlightBrush, highlightPen, r);
                }
            }
        }

        /// <summary>
        /// Redraws the info box with scale and counts; the shortcut hint at the bottom appears only
        /// while at least one die is selected.
        /// </summary>
        private void RenderOverlay()
        {
            using (DrawingContext dc = _overlayVisual.RenderOpen())
            {
                // 左上角信息
                SolidColorBrush infoBg = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0));
                infoBg.Freeze();
                // Fixed 200 by 60 box at the top left, drawn before the text so the text sits on
                // it.
                dc.DrawRectangle(infoBg, null, new Rect(0, 0, 200, 60));

                FormattedText info = new FormattedText(
                    $"Scale: {_scale:F2}\n" +
                    $"Dies: {Dies?.Count ?? 0}\n" +
                    $"Selected: {_selected.Count}",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    11,
                    Brushes.Lime,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);

                dc.DrawText(info, new Point(10, 8));

                // 右下角提示
                if (_selected.Count > 0)
                {
                    FormattedText hint = new FormattedText(
                        "Ctrl+A:全选  Ctrl+D:取消选择  F:适应窗口",
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        9,
                        Brushes.Cyan,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);

                    dc.DrawText(hint, new Point(10, ActualHeight - 25));
                }
            }
        }
        #endregion

        #region 交互

        private void InitInteraction()
        {
            // ---------------- 滚轮缩放 ----------------
            MouseWheel += (s, e) =>
            {
                // Zooming needs Ctrl held; a plain wheel turn does nothing here.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Each notch multiplies the scale by 1.1 or 0.9 around the cursor.
                    ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.1 : 0.9);
                    RenderAll();
                }
            };

            // ---------------- 鼠标按下 ----------------
            MouseDown += (s, e) =>
            {
                // Taking focus on click lets the KeyDown shortcuts reach this control.
                Focus();

                if (e.ChangedButton == MouseButton.Left)
                {
                    // Ctrl+click toggles the die under the cursor without starting a rectangle.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ToggleDieAt(e.GetPosition(this));
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        _selectStart = e.GetPosition(this);
                        _selecting = true;
                        _selectRect = new Rect(_selectStart, _selectStart);
                        CaptureMouse();
                    }
                    else
                    {
                        // A plain press empties the selection now and starts a new rectangle;
                        // Shift skips this so the rectangle adds to the selection.
                        _selected.Clear();
                        _selectStart = e.GetPosition(this);
                        _selecting = true;
                        _selectRect = new Rect(_selectStart, _selectStart);
                        CaptureMouse();
                    }
                }
                else if (e.ChangedButton == MouseButton.Middle)
                {
                    // Middle button pans; capture keeps move events coming when the cursor leaves
                    // the control.
                    _lastDragPoint = e.GetPosition(this);
                    _dragging = true;
                    CaptureMouse();
                    Cursor = Cursors.Hand;
                }
            };

            // ---------------- 鼠标移动 ----------------
            MouseMove += (s, e) =>
            {
                if (_dragging)
                {
                    // Pans by the cursor's movement since the last event; EnsureBounds is not
                    // called here, so panning is not clamped.
                    Vector delta = e.GetPosition(this) - _lastDragPoint;
                    _offset += delta;
                    _lastDragPoint = e.GetPosition(this);
                    RenderAll();
                }
                else if (_selecting)
                {
                    // Rect from two points normalises the corners, so dragging up or left also
                    // works.
                    _selectRect = new Rect(_selectStart, e.GetPosition(this));
                    RenderSelection();
                }
            };

            // ---------------- 鼠标释放 ----------------
            MouseUp += (s, e) =>
            {
                if (_dragging && e.ChangedButton == MouseButton.Middle)
                {
                    _dragging = false;
                    ReleaseMouseCapture();
                    Cursor = Cursors.Arrow;
                }
                else if (_selecting && e.ChangedButton == MouseButton.Left)
                {
                    _selecting = false;
                    ReleaseMouseCapture();

                    // A click without moving leaves a zero-size rectangle, which is not
                    // Rect.Empty, so the die under the click is still selected.
                    if (!_selectRect.IsEmpty)
                    {
                        UpdateSelectionFromRect();
                    }

                    _selectRect = Rect.Empty;
                    // The rectangle is reset to Empty so RenderSelection stops drawing it.
                    RenderAll();
                }
            };

            // ---------------- 键盘快捷键 ----------------
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    SelectAllCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ClearSelectionCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.F)
                {
                    // F is not checked for modifiers, so any modifier combination with F also
                    // refits.
                    ZoomToFitCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    _selected.Clear();
                    RenderSelection();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Flips the selection state of the die under a screen point; a point over no die changes
        /// nothing and redraws nothing.
        /// </summary>
        private void ToggleDieAt(Point screenPoint)
        {
            Die die = GetDieAtScreenPoint(screenPoint);
            if (die != null)
            {
                if (_selected.Contains(die))
                    _selected.Remove(die);
                else
                    _selected.Add(die);
                RenderSelection();
            }
        }

        /// <summary>
        /// Selects every die whose full cell, gap included, touches the rectangle converted to
        /// world coordinates.
        /// </summary>
        private void UpdateSelectionFromRect()
        {
            if (Dies == null || _selectRect.IsEmpty) return;

            // 将屏幕选择框转换为世界坐标
            Rect worldRect = new Rect(
                ScreenToWorld(_selectRect.TopLeft),
                ScreenToWorld(_selectRect.BottomRight));

            double cx = BmpSize / 2;
            double cy = BmpSize / 2;

            // Shift is read again at release, so releasing Shift before the button replaces the
            // selection instead of adding to it.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                _selected.Clear();
            }

            foreach (var die in Dies)
            {
                Rect dr = new Rect(
                    cx + die.X * DieSize,
                    cy + die.Y * DieSize,
                    DieSize,
                    DieSize);

                // IntersectsWith counts shared edges, so a rectangle edge lying on a cell boundary
                // also picks the neighbouring die.
                if (worldRect.IntersectsWith(dr))
                {
                    _selected.Add(die);
                }
            }
        }

        /// <summary>
        /// Finds the die whose cell contains a screen point by flooring the world offset from the
        /// origin, then scanning Dies; returns the first match or null.
        /// </summary>
        private Die GetDieAtScreenPoint(Point screenPoint)
        {
            if (Dies == null) return null;

            Point worldPoint = ScreenToWorld(screenPoint);
            double cx = BmpSize / 2;
            double cy = BmpSize / 2;

            // With DieSize 6, world x 163 gives floor(13 / 6) = 2, and world x 149 gives floor(-1
            // / 6) = -1. The 0.5 gap counts as part of the cell to its left.
            int dieX = (int)Math.Floor((worldPoint.X - cx) / DieSize);
            int dieY = (int)Math.Floor((worldPoint.Y - cy) / DieSize);

            foreach (var die in Dies)
            {
                if (die.X == dieX && die.Y == dieY)
                    return die;
            }

            return null;
        }

        /// <summary>
        /// Zooms by factor while keeping the world point under the cursor fixed on screen. At scale
        /// 2, offset 100 and cursor x 300, world x is 100; at scale 2.2 it would land at 320, so
        /// the offset moves by -20 to 80.
        /// </summary>
        private void ZoomAt(Point mouse, double factor)
        {
            double newScale = _scale * factor;
            // A step past 0.01 or 100 is ignored rather than clamped, so the scale stays where it
            // was.
            if (newScale < 0.01 || newScale > 100.0) return;

            Point before = ScreenToWorld(mouse);
            _scale = newScale;
            Point after = WorldToScreen(before);
            _offset += mouse - after;
            // Clamping may shift the view after the anchor correction, so the cursor point can
            // drift near the limits.
            EnsureBounds();
        }

        /// <summary>
        /// Scales the bitmap to 95% of the smaller control dimension and centres it. For an 800x600
        /// control the scale is min(2.67, 2) * 0.95 = 1.9, and the offset is (115, 15).
        /// </summary>
        private void ZoomToFit()
        {
            if (_waferBmp == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            _scale = Math.Min(
                ActualWidth / _waferBmp.PixelWidth,
                ActualHeight / _waferBmp.PixelHeight) * 0.95;

            _offset = new Vector(
                (ActualWidth - _waferBmp.PixelWidth * _scale) / 2,
                (ActualHeight - _waferBmp.PixelHeight * _scale) / 2);
        }

        /// <summary>
        /// Keeps the scaled bitmap over the control's centre point: its left edge at or left of the
        /// centre and its right edge at or right of it, and the same for top and bottom.
        /// </summary>
        private void EnsureBounds()
        {
            if (_waferBmp == null) return;

            double totalW = _waferBmp.PixelWidth * _scale;
            double totalH = _waferBmp.PixelHeight * _scale;

            _offset.X = Math.Min(_offset.X, ActualWidth * 0.5);
            _offset.X = Math.Max(_offset.X, ActualWidth * 0.5 - totalW);

            _offset.Y = Math.Min(_offset.Y, ActualHeight * 0.5);
            _offset.Y = Math.Max(_offset.Y, ActualHeight * 0.5 - totalH);
        }

        /// <summary>
        /// Inverse of WorldToScreen; the world result is in bitmap pixels, with cell (0,0) at
        /// (150,150).
        /// </summary>
        private Point ScreenToWorld(Point p) =>
            new Point((p.X - _offset.X) / _scale, (p.Y - _offset.Y) / _scale);

        private Point WorldToScreen(Point p) =>
            new Point(p.X * _scale + _offset.X, p.Y * _scale + _offset.Y);
        #endregion

        // VisualCollection
        protected override int VisualChildrenCount => _visuals.Count;
        /// <summary>
        /// With VisualChildrenCount, this exposes the three layers to WPF's visual tree so they are
        /// rendered and hit-tested.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}
