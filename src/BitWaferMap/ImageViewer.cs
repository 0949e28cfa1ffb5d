/*
 * Shows a bitmap with zoom and pan, draws user marks over it, and can overlay a grey-level
 * histogram. Three DrawingVisual layers are stacked in order: image, overlay, then histogram. One
 * scale and offset pair maps image pixels to control coordinates through ImageToScreen and
 * ScreenToImage. Mouse handlers change that mapping or the marks and then call RedrawAll, which
 * repaints the image and overlay, while the histogram layer is repainted only by DrawHistogram,
 * HideHistogram and resizes. Ctrl with a left drag adds a rectangle to RoiList, or a cross if the
 * drag is tiny; a middle drag pans, the wheel zooms about the cursor, and a double-click hands out
 * the clicked pixel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BitWaferMap
{
    public class ImageViewer : FrameworkElement
    {
        /// <summary>
        /// Bindable list of rectangles drawn on the overlay; replacing the list or changing its
        /// contents repaints the view.
        /// </summary>
        public static readonly DependencyProperty RoiListProperty =
            DependencyProperty.Register(
                nameof(RoiList),
                typeof(ObservableCollection<RectMat>),
                typeof(ImageViewer),
                new PropertyMetadata(null, OnRoiListChanged));

        public ObservableCollection<RectMat> RoiList
        {
            get => (ObservableCollection<RectMat>)GetValue(RoiListProperty);
            set => SetValue(RoiListProperty, value);
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old list to the new one, so edits to a
        /// replaced list no longer repaint this viewer, then repaints once for the swap itself.
        /// </summary>
        private static void OnRoiListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (ImageViewer)d;

            if (e.OldValue is ObservableCollection<RectMat> oldList)
                oldList.CollectionChanged -= viewer.OnRoiCollectionChanged;

            if (e.NewValue is ObservableCollection<RectMat> newList)
                newList.CollectionChanged += viewer.OnRoiCollectionChanged;

            viewer.RedrawAll();
        }

        private void OnRoiCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            => RedrawAll();

        /// <summary>
        /// Holds the three layers in drawing order; the histogram, added last, lies on top of the
        /// marks and the image.
        /// </summary>
        private readonly VisualCollection _visuals;
        private readonly DrawingVisual _imageVisual = new DrawingVisual();
        private readonly DrawingVisual _overlayVisual = new DrawingVisual();
        private readonly DrawingVisual _histogramVisual = new DrawingVisual();


        private int[] _histogramBins;
        private byte _histogramLow;
        private byte _histogramHigh;
        private bool _histogramVisible = false;

        /// <summary>
        /// _scale is control pixels per image pixel and _offset is the control position of image
        /// pixel (0,0); ImageToScreen and ScreenToImage both read these two.
        /// </summary>
        private double _scale = 1.0;
        private Point _offset = new Point(0, 0);
        /// <summary>
        /// Image coordinates of the point under the cursor, null when the cursor is outside the
        /// bitmap; it drives the coordinate readout and the double-click event.
        /// </summary>
        private Point? _currentPixel = null;
        private BitmapSource _bitmap;

        private bool _isPanning = false;
        private Point _lastMouse;

        private bool _isSelecting = false;
        /// <summary>
        /// Corners of the rectangle being dragged, kept in image coordinates so they stay on the
        /// same pixels if the view is zoomed or panned during the drag.
        /// </summary>
        private Point _roiStart;
        private Point _roiEnd;
        private bool _isCtrl = false;
        private bool _isCtrlDrawing = false;

        /// <summary>
        /// Points marked by a Ctrl+click with no real drag, in image coordinates.
        /// </summary>
        private readonly List<Point> _crossList = new List<Point>();
        private Point _currentMouse;

        /// <summary>
        /// Raised on a left double-click over the bitmap with a frozen copy of the bitmap and the
        /// image coordinates under the cursor.
        /// </summary>
        public event Action<BitmapSource, Point> PixelDoubleClicked;

        // 可配置的像素信息显示缩放阈值
        public float ShowInfo { get; set; } = 1f;

        public ImageViewer()
        {
            // Gives each viewer its own empty list; the change callback subscribes to it, so marks
            // added with the mouse appear without any binding.
            SetCurrentValue(RoiListProperty, new ObservableCollection<RectMat>());
            // Nearest-neighbor scaling keeps zoomed pixels as sharp blocks instead of blurring
            // them.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            _visuals = new VisualCollection(this)
            {
                _imageVisual,
                _overlayVisual,
                _histogramVisual
            };
            RenderOptions.SetBitmapScalingMode(_imageVisual, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(_imageVisual, EdgeMode.Aliased);
            this.MouseWheel += OnMouseWheel;
            this.MouseDown += OnMouseDown;
            this.MouseMove += OnMouseMove;
            this.MouseUp += OnMouseUp;
            this.ContextMenu = BuildMenu();
            // Every resize refits the image, so any zoom or pan the user made is lost when the
            // control changes size. A shown histogram is drawn again at the new corner.
            this.SizeChanged += (_, _) =>
            {
                if (_bitmap != null) FitToWindow();
                if (_histogramVisible) DrawHistogram(_histogramBins, _histogramLow, _histogramHigh);
            };
        }

        private ContextMenu BuildMenu()
        {
            var menu = new ContextMenu();
            // Removes every cross and rectangle mark; the histogram layer is left as it is.
            var clearItem = new MenuItem { Header = "清除标注" };
            clearItem.Click += (_, _) =>
            {
                _crossList.Clear();
                RoiList.Clear();
                RedrawAll();
            };
            var fitItem = new MenuItem { Header = "适应窗口" };
            fitItem.Click += (_, _) => FitToWindow();
            var originalItem = new MenuItem { Header = "原图比例" };
            originalItem.Click += (_, _) => OriginalScale();
            menu.Items.Add(clearItem);
            menu.Items.Add(fitItem);
            menu.Items.Add(originalItem);
            return menu;
        }

        public void SetImage(BitmapSource bmp)
        {
            _bitmap = bmp;
            // FitToWindow draws nothing without a bitmap, so a null one clears the view here.
            if (_bitmap == null) RedrawAll();
            // With a bitmap but a control not yet laid out, at zero size, FitToWindow returns
            // early and the first SizeChanged fits and draws it.
            FitToWindow();
        }

        /// <summary>
        /// Repaints the image and overlay layers from the current state; the histogram layer is not
        /// touched.
        /// </summary>
        private void RedrawAll()
        {
            DrawImage();
            DrawOverlay();
        }

        private void DrawImage()
        {
            // Opening the layer discards its previous drawing, so returning early without a bitmap
            // leaves it blank.
            using var dc = _imageVisual.RenderOpen();
            if (_bitmap == null)
                return;
            // Translate is pushed first, so each image point is scaled and then shifted, the same
            // mapping ImageToScreen computes.
            dc.PushTransform(new TranslateTransform(_offset.X, _offset.Y));
            dc.PushTransform(new ScaleTransform(_scale, _scale));
            // The image is drawn at its pixel size, so one image unit equals one bitmap pixel
            // whatever the bitmap's DPI.
            dc.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
            dc.Pop();
            dc.Pop();
        }

        private void DrawOverlay()
        {
            using var dc = _overlayVisual.RenderOpen();
            if (_bitmap == null)
                return;
            // Fills the whole control with a transparent brush so mouse events are received
            // everywhere over it, not only where a line is drawn.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var c in _crossList)
            {
                DrawCross(dc, c, Brushes.Lime);
            }

            if (RoiList != null)
            {
                foreach (var r in RoiList)
                {
                    // Labels start at the rectangle's top-left corner in control coordinates.
                    var sp = ImageToScreen(r.TopLeft);
                    DrawRect(dc, r, r.ColorCode);

                    // With the default ShowInfo of 1, labels disappear once the view is zoomed out
                    // below 1x.
                    if (r.RectInfo is null || _scale < ShowInfo)
                        continue;

                    var text = new FormattedText(r.RectInfo, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 14.0, r.ColorCode, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    dc.DrawText(text, sp);
                }
            }

            // 临时绘制框选
            if (_isCtrlDrawing)
            {
                // A Rect built from two corners normalizes them, so dragging in any direction
                // previews the same box.
                var rect = new Rect(_roiStart, _roiEnd);
                DrawRect(dc, rect, Brushes.RoyalBlue);
            }

            // 图像中心十字
            var center = new Point(_bitmap.PixelWidth / 2.0, _bitmap.PixelHeight / 2.0);
            // The center cross marks the middle of the bitmap, e.g. (512, 384) for a 1024×768
            // image, and follows zoom and pan.
            DrawCrossWithTicks(dc, center, Brushes.Red);

            // 左上角坐标信息
            if (_currentPixel.HasValue)
            {
                // Shows the truncated pixel position and the zoom, e.g. X:12 Y:40  2.50X for image
                // point (12.7, 40.2) at scale 2.5.
                string txt = $"X:{(int)_currentPixel.Value.X} Y:{(int)_currentPixel.Value.Y}  {_scale:f2}X\u200C";
                var ft = new FormattedText(
                    txt,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Consolas"),
                    14,
                    Brushes.Lime,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);

                // A black box slightly larger than the text keeps the readout legible over any
                // image.
                dc.DrawRectangle(Brushes.Black, null,
                    new Rect(5, 5, ft.Width + 6, ft.Height + 4));
                dc.DrawText(ft, new Point(8, 7));
            }
        }

        /// <summary>
        /// Draws a full-width and a full-height line through the point, so a cross spans the whole
        /// control.
        /// </summary>
        private void DrawCross(DrawingContext dc, Point imgPoint, Brush brush)
        {
            var sp = ImageToScreen(imgPoint);
            var pen = new Pen(brush, 1);
            dc.DrawLine(pen, new Point(0, sp.Y), new Point(ActualWidth, sp.Y));
            dc.DrawLine(pen, new Point(sp.X, 0), new Point(sp.X, ActualHeight));
        }

        /// <summary>
        /// Draws the bitmap center as a thick cross with a ruler of ticks every 10 image pixels up
        /// to 200 pixels each way; labels appear once ticks are over 30 control pixels apart, that
        /// is at scales above 3.
        /// </summary>
        private void DrawCrossWithTicks(DrawingContext dc, Point imgPoint, Brush brush)
        {
            var pen = new Pen(brush, 1);
            var sp = ImageToScreen(imgPoint);

            // 刻度间隔为10个图像像素，刻度线长度为3个图像像素
            double tickDisplay = 10 * _scale;
            // At scale 4, ticks are 40 control pixels apart and 12 long, and they span ±800
            // control pixels; labels use size Math.Min(40/3, 9) = 9.
            double tickLength = 3 * _scale;

            // 计算屏幕显示范围
            double screenWidth = 400 * _scale;    // 横向屏幕中心±200
            double halfWidth = screenWidth / 2.0;
            double halfHeight = tickLength / 2.0;

            // 判断LOD（Level of Detail）
            bool showValue = tickDisplay > 30;

            // 横向游标线和数值
            for (double x = sp.X - halfWidth; x <= sp.X + halfWidth; x += tickDisplay)
            {
                // Skips the tick on the center line, which the thick cross covers; the 0.1
                // tolerance absorbs rounding in the repeated additions.
                if (Math.Abs(x - sp.X) < 0.1) continue;  // 中心点不画
                // Ticks outside the control are skipped one by one rather than ending the loop,
                // since the range may start off-screen.
                if (x < 0 || x > ActualWidth) continue;

                // 刻度短线
                dc.DrawLine(pen, new Point(x, sp.Y - halfHeight), new Point(x, sp.Y + halfHeight));

                // 数值文字（刻度间隔大于30时才显示）
                if (showValue)
                {
                    //算图像坐标值，为间隔除以比例，取整显示
                    double imgValue = (x - sp.X) / _scale;
                    //显示
                    string valueText = imgValue.ToString("F0");
                    // Labels are offsets from the center in image pixels, e.g. -20 two ticks to
                    // the left, and are drawn only if they fit fully inside the control.
                    var ft = new FormattedText(
                        valueText,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        Math.Min(tickDisplay / 3, 9),
                        brush,
                        1.0);
                    double textX = x - ft.Width / 2.0;
                    double textY = sp.Y + halfHeight + 2;
                    if (textX >= 0 && textX + ft.Width <= ActualWidth && textY >= 0 && textY + ft.Height <= ActualHeight)
                    {
                        dc.DrawText(ft, new Point(textX, textY));
                    }
                }
            }

            // 竖向游标线和数值
            for (double y = sp.Y - halfWidth; y <= sp.Y + halfWidth; y += tickDisplay)
            {
                if (Math.Abs(y - sp.Y) < 0.1) continue;
                if (y < 0 || y > ActualHeight) continue;

                dc.DrawLine(pen, new Point(sp.X - halfHeight, y), new Point(sp.X + halfHeight, y));

                if (showValue)
                {
                    //竖直方向进行翻转，下方为负数，上方为正数
                    double imgValue = (sp.Y - y) / _scale;
                    // Rows above the center give positive labels: 80 control pixels up at scale 4
                    // reads 20.
                    string valueText = imgValue.ToString("F0");
                    var ft = new FormattedText(
                        valueText,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        Math.Min(tickDisplay / 3, 9), 
                        brush,
                        1.0);
                    // Vertical labels sit left of the tick, centered on it.
                    double textX = sp.X - halfHeight - ft.Width - 2;
                    double textY = y - ft.Height / 2.0;
                    if (textX >= 0 && textX + ft.Width <= ActualWidth && textY >= 0 && textY + ft.Height <= ActualHeight)
                    {
                        dc.DrawText(ft, new Point(textX, textY));
                    }
                }
            }

            // 中心红色十字（全局不管LOD都画，加粗）
            var centerPen = new Pen(brush, 2);
            // The thick center lines are drawn last, over the ticks.
            dc.DrawLine(centerPen, new Point(0, sp.Y), new Point(ActualWidth, sp.Y));
            dc.DrawLine(centerPen, new Point(sp.X, 0), new Point(sp.X, ActualHeight));
        }

        /// <summary>
        /// Maps both corners to control coordinates and strokes the outline without fill, so marks
        /// stay 1 pixel thick at any zoom.
        /// </summary>
        private void DrawRect(DrawingContext dc, Rect imgRect, Brush brush)
        {
            // An empty rectangle, such as a RectMat with a negative size, has no area to draw.
            if (imgRect.IsEmpty) return;
            var topLeft = ImageToScreen(imgRect.TopLeft);
            var bottomRight = ImageToScreen(imgRect.BottomRight);
            dc.DrawRectangle(null, new Pen(brush, 1), new Rect(topLeft, bottomRight));
        }

        /// <summary>
        /// Inverse of ImageToScreen: at scale 2 with offset (10, 20), control point (20, 30) is
        /// image point (5, 5).
        /// </summary>
        private Point ScreenToImage(Point p)
        {
            return new Point((p.X - _offset.X) / _scale, (p.Y - _offset.Y) / _scale);
        }

        private Point ImageToScreen(Point p)
        {
            return new Point(p.X * _scale + _offset.X, p.Y * _scale + _offset.Y);
        }

        /// <summary>
        /// Zooms by 1.1 per wheel event, using only the sign of Delta, and keeps the image point
        /// under the cursor fixed: at scale 1 and offset 0, cursor x 100 is image x 100; after
        /// zooming in, scale is 1.1 and offset x is 100 - 110 = -10, which maps image x 100 back to
        /// 100.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_bitmap == null) return;
            var mousePos = e.GetPosition(this);
            var imgBeforeZoom = ScreenToImage(mousePos);
            double factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
            _scale *= factor;
            _offset.X = mousePos.X - imgBeforeZoom.X * _scale;
            _offset.Y = mousePos.Y - imgBeforeZoom.Y * _scale;
            RedrawAll();
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Ctrl state is read at press time; Ctrl with the left button starts a rectangle,
            // otherwise a middle press starts panning.
            _isCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (_isCtrl && e.LeftButton == MouseButtonState.Pressed)
            {
                _isCtrlDrawing = true;
                // The start is stored in image coordinates, and the end equals the start until the
                // mouse moves.
                _roiStart = ScreenToImage(e.GetPosition(this));
                _roiEnd = _roiStart;
                // Captured so the release is seen even outside the control.
                CaptureMouse();
            }
            else if (e.MiddleButton == MouseButtonState.Pressed)
            {
                // Panning works in control coordinates, moving the offset by each mouse delta.
                _isPanning = true;
                _lastMouse = e.GetPosition(this);
                CaptureMouse();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            _currentMouse = e.GetPosition(this);
            var imgPoint = ScreenToImage(_currentMouse);
            // Only points inside the bitmap, from 0 up to but excluding its pixel size, count as a
            // current pixel.
            if (_bitmap != null && imgPoint.X >= 0 && imgPoint.Y >= 0 &&
                imgPoint.X < _bitmap.PixelWidth && imgPoint.Y < _bitmap.PixelHeight)
            {
                _currentPixel = imgPoint;
            }
            else
            {
                _currentPixel = null;
            }

            if (_isPanning)
            {
                var cur = e.GetPosition(this);
                _offset.X += cur.X - _lastMouse.X;
                _offset.Y += cur.Y - _lastMouse.Y;
                _lastMouse = cur;
            }
            if (_isCtrlDrawing)
            {
                _roiEnd = ScreenToImage(_currentMouse);
            }
            // Every mouse move repaints both layers, which also updates the coordinate readout.
            RedrawAll();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // A double-click needs the cursor over the bitmap; the bitmap is cloned and frozen so
            // handlers get an unchangeable copy that can also be used from other threads.
            if (e.ClickCount == 2 && _bitmap != null && _currentPixel != null)
            {
                var bmp = _bitmap.Clone();
                bmp.Freeze();

                PixelDoubleClicked?.Invoke(bmp, _currentPixel.Value);
                // Marking it handled stops the event from going on to parent elements.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ending either gesture releases the capture taken on press.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning)
            {
                _isPanning = false;
                ReleaseMouseCapture();
            }
            if (_isCtrlDrawing)
            {
                _isCtrlDrawing = false;
                ReleaseMouseCapture();
                var rect = new Rect(_roiStart, _roiEnd);
                // A drag under 2 image pixels both ways, e.g. 1.5×0.8, becomes a cross at its
                // top-left corner; otherwise the Rect is converted to a RectMat, which fills in
                // its size label, and is added to RoiList.
                if (rect.Width < 2 && rect.Height < 2)
                    _crossList.Add(rect.TopLeft);
                else
                    RoiList.Add(rect);
                RedrawAll();
            }
        }

        /// <summary>
        /// Fits the whole bitmap and centers it: in an 800×600 control, a 1600×800 bitmap gets
        /// scale min(0.5, 0.75) = 0.5 and offset (0, 100).
        /// </summary>
        private void FitToWindow()
        {
            if (_bitmap == null || ActualWidth == 0 || ActualHeight == 0)
                return;
            double scaleX = ActualWidth / _bitmap.PixelWidth;
            double scaleY = ActualHeight / _bitmap.PixelHeight;
            _scale = Math.Min(scaleX, scaleY);
            _offset = new Point(
                (ActualWidth - _bitmap.PixelWidth * _scale) / 2.0,
                (ActualHeight - _bitmap.PixelHeight * _scale) / 2.0);
            RedrawAll();
        }

        private void OriginalScale()
        {
            if (_bitmap == null)
                return;
            _scale = 1.0;
            // Shows the bitmap 1:1 and centered; the offset is negative on any side where the
            // bitmap is larger than the control.
            _offset = new Point(
                (ActualWidth - _bitmap.PixelWidth) / 2.0,
                (ActualHeight - _bitmap.PixelHeight) / 2.0);
            RedrawAll();
        }

        /// <summary>
        /// Draws a 264×100 panel 10 pixels from the bottom-right corner, with one 1-pixel bar per
        /// grey level and red and lime lines at the two thresholds; bins must hold at least 256
        /// counts. The arguments are kept so a resize can redraw it.
        /// </summary>
        public void DrawHistogram(int[] bins, byte lowThreshold, byte highThreshold)
        {
            _histogramBins = bins;
            _histogramLow = lowThreshold;
            _histogramHigh = highThreshold;
            _histogramVisible = true;

            using var dc = _histogramVisual.RenderOpen();

            double w = ActualWidth - 10, h = ActualHeight - 10;
            double x = w - 264, y = h - 100;

            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                new Pen(Brushes.Gray, 1),
                new Rect(x, y, 264, 100));

            // Bars are scaled so the tallest bin is 92 pixels high; starting max at 1 keeps an
            // all-zero histogram from dividing by zero.
            int max = 1;
            for (int i = 0; i < 256; i++)
                if (bins[i] > max) max = bins[i];

            double histX = x + 4;
            Pen whitePen = new Pen(Brushes.White, 1);
            whitePen.Freeze();
            for (int i = 0; i < 256; i++)
            {
                double barH = (double)bins[i] / max * 92;
                double barY = y + 4 + 92 - barH;
                dc.DrawLine(whitePen, new Point(histX + i, y + 4 + 92), new Point(histX + i, barY));
            }

            // Threshold lines sit at the same x as the bar for that level, e.g. level 128 at x +
            // 132.
            double lx = x + 4 + lowThreshold;
            Pen redPen = new Pen(Brushes.Red, 1);
            redPen.Freeze();
            dc.DrawLine(redPen, new Point(lx, y + 4), new Point(lx, h - 4));

            double hx = x + 4 + highThreshold;
            Pen limePen = new Pen(Brushes.Lime, 1);
            limePen.Freeze();
            dc.DrawLine(limePen, new Point(hx, y + 4), new Point(hx, h - 4));

            var face = new Typeface("Consolas");
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            var low = new FormattedText(
                $"L:{lowThreshold}",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                face,
                10,
                Brushes.Red,
                dpi);
            dc.DrawText(low, new Point(x + 6, h - 4 - 12));

            var high = new FormattedText(
                $"H:{highThreshold}",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                face,
                10,
                Brushes.Lime,
                dpi);
            dc.DrawText(high, new Point(x + 6, h - 4 - 24));
        }

        /// <summary>
        /// Clears the histogram layer by opening and closing it empty; later resizes no longer
        /// redraw it.
        /// </summary>
        public void HideHistogram()
        {
            if (!_histogramVisible)
                return;

            _histogramVisible = false;
            _histogramBins = null;

            using var dc = _histogramVisual.RenderOpen();
        }

        /// <summary>
        /// Exposes the three layers as the element's visual children, so WPF renders and hit-tests
        /// them.
        /// </summary>
        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}
