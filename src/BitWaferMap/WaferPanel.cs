/*
 * Draws a wafer map as one bitmap with one square block of pixels per die, coloured by status, and
 * lets the user pan, zoom, box-select dies and set their status. Replacing Dies, or a change
 * raised by its collection, recomputes the grid bounds, refills an int pixel buffer and creates a
 * WriteableBitmap of the same size; UpdateDie repaints a single cell later. Buffer writes and the
 * dirty flag share _updateLock, and a per-frame Rendering handler copies the buffer into the
 * bitmap and invalidates the visual when asked. OnRender draws the bitmap through _viewMatrix,
 * which the mouse handlers and ZoomToExtent change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BitWaferMap
{
    public class WaferPanel : FrameworkElement
    {
        /// <summary>
        /// Binds two-way by default; its change handler moves collection notifications to the new
        /// value and rebuilds the bitmap.
        /// </summary>
        public static readonly DependencyProperty DiesProperty =
            DependencyProperty.Register(nameof(Dies), typeof(IEnumerable<IDieInfo>), typeof(WaferPanel),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDiesChanged));

        public IEnumerable<IDieInfo> Dies { get => (IEnumerable<IDieInfo>)GetValue(DiesProperty); set => SetValue(DiesProperty, value); }

        /// <summary>
        /// Edge in pixels of one die cell, rounded and at least 1. It is read only during a
        /// rebuild, so changing it alone redraws the existing bitmap without resizing cells.
        /// </summary>
        public static readonly DependencyProperty DieSizeProperty =
            DependencyProperty.Register(nameof(DieSize), typeof(double), typeof(WaferPanel),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double DieSize { get => (double)GetValue(DieSizeProperty); set => SetValue(DieSizeProperty, value); }

        /// <summary>
        /// Only SetSelectedDies can write this, through the key; the default is an empty array, so
        /// readers never get null before the first selection.
        /// </summary>
        private static readonly DependencyPropertyKey SelectedDiesPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(SelectedDies), typeof(IReadOnlyList<IDieInfo>), typeof(WaferPanel),
                new FrameworkPropertyMetadata(Array.Empty<IDieInfo>()));

        public static readonly DependencyProperty SelectedDiesProperty = SelectedDiesPropertyKey.DependencyProperty;

        public IReadOnlyList<IDieInfo> SelectedDies => (IReadOnlyList<IDieInfo>)GetValue(SelectedDiesProperty);

        private static void SetSelectedDies(WaferPanel panel, IReadOnlyList<IDieInfo> dies)
            => panel.SetValue(SelectedDiesPropertyKey, dies);

        /// <summary>
        /// Raised after each box selection or clear, once SelectedDies already holds the new list.
        /// </summary>
        public event EventHandler<EventArgs> SelectionChanged;
        protected virtual void OnSelectionChanged() { SelectionChanged?.Invoke(this, EventArgs.Empty); }

        private WriteableBitmap _wb;
        private readonly object _updateLock = new object();
        /// <summary>
        /// Row-major, one int per pixel, indexed row * _width + column; _stride is the byte length
        /// of one row.
        /// </summary>
        private int[] _pixelBuffer;
        private int _width, _height, _stride;
        private int _diePixelSize;
        /// <summary>
        /// Added to die coordinates so the smallest X and Y land in cell 0.
        /// </summary>
        private int _offsetX, _offsetY;
        /// <summary>
        /// Set under _updateLock whenever the buffer changes, and cleared by OnRendering when it
        /// claims a copy.
        /// </summary>
        private volatile bool _isDirty;
        /// <summary>
        /// Set after the first non-empty build; until then UpdateDie does nothing.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Ten entries: NONE plus nine single-bit statuses.
        /// </summary>
        private readonly int[] _statusLut = new int[10];

        /// <summary>
        /// Maps bitmap pixels to panel coordinates.
        /// </summary>
        private Matrix _viewMatrix = Matrix.Identity;
        /// <summary>
        /// Lets many mouse events within one frame lead to a single InvalidateVisual.
        /// </summary>
        private volatile bool _needsRender;
        private readonly EventHandler _renderHandler;

        private bool _isPanning;
        private Point _panStartScreen;
        private bool _isSelecting;
        private Point _selectStartScreen;
        private Rect _selectRectScreen = Rect.Empty;
        private static readonly Pen _selectionPen = new Pen(Brushes.DodgerBlue, 2.0) { DashStyle = DashStyles.Dash };

        private readonly HashSet<IDieInfo> _selectedSet = new HashSet<IDieInfo>();
        private ContextMenu _contextMenu;

        public WaferPanel()
        {
            _renderHandler = OnRendering;
            // Rendering is a static event. It is joined on every Loaded and left on Unloaded, so it
            // never keeps the panel alive, and drawing resumes when the panel is loaded again.
            Loaded += (s, e) => CompositionTarget.Rendering += _renderHandler;
            Unloaded += (s, e) => CompositionTarget.Rendering -= _renderHandler;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            // Index 0 is NONE and index k the k-th flag (GOOD 1, BAD 2, EMPTY 3, ...), in the
            // colours the library names for each status.
            for (int i = 0; i < _statusLut.Length; i++)
                _statusLut[i] = ToArgb(FastWaferPanelColors.Colors[(i == 0 ? DieStatus.NONE : (DieStatus)(1 << (i - 1))).ToString()]);
        }

        /// <summary>
        /// On a little-endian machine the int's bytes are B, G, R, A, the order Pbgra32 expects.
        /// </summary>
        private static int ToArgb(Color c) => (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;

        private void UnsubscribeCollection(object collection)
        {
            if (collection is INotifyCollectionChanged inc)
                inc.CollectionChanged -= OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every action rebuilds everything and the event args are not read. A null or empty
            // collection leaves the previous bitmap and state as they were.
            var list = Dies?.ToList();
            if (list == null || list.Count == 0)
                return;

            int minX = list.Min(d => d.X), maxX = list.Max(d => d.X);
            int minY = list.Min(d => d.Y), maxY = list.Max(d => d.Y);

            _offsetX = -minX;
            _offsetY = -minY;
            // Example: X from -3 to 4, Y from 0 to 5, DieSize 10 gives width 80, height 60, stride
            // 320 and a 4800-int buffer.
            _diePixelSize = Math.Max(1, (int)Math.Round(DieSize));
            _width = (maxX - minX + 1) * _diePixelSize;
            _height = (maxY - minY + 1) * _diePixelSize;
            _stride = _width * 4;
            _pixelBuffer = new int[_width * _height];

            _wb = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32, null);

            lock (_updateLock)
            {
                foreach (var die in list)
                    WriteDieToBuffer(die.X, die.Y, die.Status);
                _isDirty = true;
                _isInitialized = true;
            }

            // Queued at Loaded priority, below layout, so ActualWidth is normally known;
            // ZoomToExtent returns early if it is still zero.
            Dispatcher.BeginInvoke(new Action(ZoomToExtent), DispatcherPriority.Loaded);
        }

        private static void OnDiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (WaferPanel)d;
            // Detaching first keeps a replaced collection from triggering further rebuilds.
            panel.UnsubscribeCollection(e.OldValue);
            if (e.NewValue is INotifyCollectionChanged incNew)
                incNew.CollectionChanged += panel.OnCollectionChanged;
            // The Reset call rebuilds for any new value, including collections that raise no
            // notifications.
            panel.OnCollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Repaints one cell in die-grid coordinates; the change reaches the screen on the next
        /// frame.
        /// </summary>
        public void UpdateDie(int x, int y, DieStatus status)
        {
            if (!_isInitialized) return;
            lock (_updateLock)
            {
                WriteDieToBuffer(x, y, status);
                _isDirty = true;
            }
        }

        private void WriteDieToBuffer(int x, int y, DieStatus status)
        {
            // Example: with offset 3 and size 10, X = -3 gives left 0 and X = 4 gives left 70,
            // ending at 80, which equals _width and is kept.
            int left = (x + _offsetX) * _diePixelSize;
            int top = (y + _offsetY) * _diePixelSize;
            // A cell outside the built bitmap is skipped.
            if (left < 0 || top < 0 || left + _diePixelSize > _width || top + _diePixelSize > _height)
                return;

            // The lowest set flag picks the colour; NONE takes entry 0.
            int s = (int)status;
            // Example: status 4 gives TrailingZeroCount 2 and index 3; status 6 (two flags) gives
            // count 1 and index 2, so the lower flag's colour wins.
            int argb = _statusLut[s == 0 ? 0 : System.Numerics.BitOperations.TrailingZeroCount(s) + 1];
            for (int row = top; row < top + _diePixelSize; row++)
                Array.Fill(_pixelBuffer, argb, row * _width + left, _diePixelSize);
        }

        private void OnRendering(object sender, EventArgs e)
        {
            // While hidden, the dirty and render flags stay set and take effect once the panel is
            // visible again.
            if (!IsLoaded || !IsVisible) return;

            if (_isDirty && _wb != null)
            {
                bool shouldWrite = false;
                lock (_updateLock)
                {
                    // The outer test reads the volatile flag unlocked; claiming it under the lock
                    // means a write that sets it afterwards is left for the next frame.
                    if (_isDirty)
                    {
                        _isDirty = false;
                        shouldWrite = true;
                    }
                }

                if (shouldWrite)
                    _wb.WritePixels(new Int32Rect(0, 0, _width, _height), _pixelBuffer, _stride, 0);
            }

            if (_needsRender)
            {
                _needsRender = false;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The white fill covers the panel even when no bitmap exists yet.
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            if (_wb == null) return;

            // The bitmap is drawn at its pixel size, so pan and zoom come only from the matrix.
            dc.PushTransform(new MatrixTransform(_viewMatrix));
            dc.DrawImage(_wb, new Rect(0, 0, _wb.PixelWidth, _wb.PixelHeight));
            dc.Pop();

            // Drawn after Pop, so the rubber band stays in screen coordinates and is not scaled.
            if (!_selectRectScreen.IsEmpty)
                dc.DrawRectangle(null, _selectionPen, _selectRectScreen);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Only presses on the panel itself are handled.
            if (!IsMouseDirectlyOver) return;
            Focus();
            e.Handled = true;

            if (e.ChangedButton == MouseButton.Left)
            {
                _isSelecting = true;
                _selectStartScreen = e.GetPosition(this);
                // Capture keeps move and up events coming while the cursor is outside the panel.
                CaptureMouse();
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                _isPanning = true;
                _panStartScreen = e.GetPosition(this);
                CaptureMouse();
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // Built once and reused on later right clicks.
                if (_contextMenu == null)
                    _contextMenu = CreateContextMenu();
                _contextMenu.IsOpen = true;
            }

            _needsRender = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_isPanning && !_isSelecting) return;
            Point p = e.GetPosition(this);
            if (_isPanning && e.MiddleButton == MouseButtonState.Pressed)
            {
                // Translate applies after the existing scale, so the image moves by the screen
                // delta; resetting the start point makes each move add only its own delta.
                _viewMatrix.Translate(p.X - _panStartScreen.X, p.Y - _panStartScreen.Y);
                _panStartScreen = p;
            }
            else if (_isSelecting && e.LeftButton == MouseButtonState.Pressed)
            {
                // Rect(Point, Point) spans both corners whichever way the drag goes.
                _selectRectScreen = new Rect(_selectStartScreen, p);
            }
            _needsRender = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (_isSelecting && e.ChangedButton == MouseButton.Left)
            {
                _isSelecting = false;
                ReleaseMouseCapture();
                // A drag under 2 units in either direction counts as a click and clears the
                // selection.
                if (_selectRectScreen.Width > 2.0 && _selectRectScreen.Height > 2.0)
                    PerformBoxSelection();
                else
                    ClearSelection();
                _selectRectScreen = Rect.Empty;
            }
            else if (_isPanning && e.ChangedButton == MouseButton.Middle)
            {
                _isPanning = false;
                ReleaseMouseCapture();
            }
            _needsRender = true;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (!IsMouseDirectlyOver) return;
            e.Handled = true;
            double zoom = e.Delta > 0 ? 1.15 : 0.85;
            Point p = e.GetPosition(this);
            // Each wheel notch scales by 1.15 or 0.85 about the screen point under the cursor, so
            // one notch in and then one out leaves 0.9775, not the original scale.
            _viewMatrix.ScaleAt(zoom, zoom, p.X, p.Y);
            _needsRender = true;
        }

        private ContextMenu CreateContextMenu()
        {
            var menu = new ContextMenu();
            // Each command acts on the dies in _selectedSet when it runs.
            menu.Items.Add(new MenuItem { Header = "Mark GOOD", Command = new RelayCommand(() => SetSelectedStatus(DieStatus.GOOD)) });
            menu.Items.Add(new MenuItem { Header = "Mark BAD", Command = new RelayCommand(() => SetSelectedStatus(DieStatus.BAD)) });
            menu.Items.Add(new MenuItem { Header = "Clear", Command = new RelayCommand(() => ClearSelection()) });
            ContextMenuService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.MousePoint);
            return menu;
        }

        private void PerformBoxSelection()
        {
            // Inverting the view maps the screen corners into bitmap pixel space, where cells are
            // laid out.
            Matrix invM = _viewMatrix;
            invM.Invert();
            Point topLeft = invM.Transform(new Point(_selectRectScreen.Left, _selectRectScreen.Top));
            Point bottomRight = invM.Transform(new Point(_selectRectScreen.Right, _selectRectScreen.Bottom));
            var box = new Rect(topLeft, bottomRight);

            // A new box replaces the previous selection rather than adding to it.
            _selectedSet.Clear();
            // With Dies set to null the old bitmap stays on screen, and the box selects nothing.
            foreach (var die in Dies ?? Enumerable.Empty<IDieInfo>())
            {
                // Subtracting half a cell back out gives the same cell rectangle WriteDieToBuffer
                // paints.
                double cx = (die.X + _offsetX) * _diePixelSize + _diePixelSize / 2.0;
                double cy = (die.Y + _offsetY) * _diePixelSize + _diePixelSize / 2.0;
                if (new Rect(cx - _diePixelSize/2.0, cy - _diePixelSize/2.0, _diePixelSize, _diePixelSize).IntersectsWith(box))
                    _selectedSet.Add(die);
            }
            // A copied list keeps SelectedDies unchanged by later edits to _selectedSet.
            SetSelectedDies(this, _selectedSet.ToList());
            OnSelectionChanged();
        }

        private void ClearSelection()
        {
            _selectedSet.Clear();
            SetSelectedDies(this, Array.Empty<IDieInfo>());
            OnSelectionChanged();
        }

        private void SetSelectedStatus(DieStatus s)
        {
            foreach (var d in _selectedSet)
            {
                // Writes into the die object and repaints its cell; the selection itself is kept.
                d.Status = s;
                UpdateDie(d.X, d.Y, s);
            }
            _needsRender = true;
        }

        public void ZoomToExtent()
        {
            if (!_isInitialized || _wb == null || ActualWidth <= 0) return;
            var wafer = new Rect(0, 0, _wb.PixelWidth, _wb.PixelHeight);
            var panel = new Rect(0, 0, ActualWidth, ActualHeight);
            // Example: panel 400x300, wafer 80x60 gives min(5, 5) * 0.95 = 4.75, an image 380x285
            // and a translation of (10, 7.5), centred with a 5% margin.
            double scale = Math.Min(panel.Width / wafer.Width, panel.Height / wafer.Height) * 0.95;
            // Starting from identity discards any earlier pan and zoom.
            _viewMatrix = Matrix.Identity;
            _viewMatrix.Scale(scale, scale);
            _viewMatrix.Translate(-wafer.X * scale + panel.Width/2 - (wafer.Width*scale)/2, -wafer.Y * scale + panel.Height/2 - (wafer.Height*scale)/2);
            _needsRender = true;
        }

        private class RelayCommand : ICommand
        {
            private readonly Action _ex;
            public RelayCommand(Action ex) { _ex = ex; }
            /// <summary>
            /// Always executable; CanExecuteChanged is never raised.
            /// </summary>
            public bool CanExecute(object p) => true;
            public void Execute(object p) => _ex();
            public event EventHandler CanExecuteChanged;
        }
    }
}
