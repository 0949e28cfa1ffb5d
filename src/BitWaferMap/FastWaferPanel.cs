/*
 * Draws a grid of dies as coloured rectangles and lets the user zoom, pan, click or drag to
 * select, with blinking highlights, a stats overlay and a legend. The drawing is split into five
 * DrawingVisual layers. PerformRender redraws them in a fixed order whenever _needRender is set.
 * That flag is fed by RequestRender, whose queued callback and the per-frame Rendering handler
 * both call PerformRender. In flash mode the wafer layer is drawn into a bitmap on a pool thread
 * and handed back to the UI thread. Mouse handlers change Scale, Offset and _selected, then push
 * the selection out through dependency properties and events.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Size = System.Windows.Size;

#endregion

namespace BitWaferMap;

/// <summary>
/// Child content written inside the element in XAML is routed to DieColors, which the constructor
/// fills with a fresh map per instance.
/// </summary>
[ContentProperty("DieColors")]
public class FastWaferPanel : FrameworkElement
{
    /// <summary>
    /// Holds the red outlines of blinking dies; it is redrawn on its own every 300 ms without
    /// touching the wafer layer.
    /// </summary>
    private DrawingVisual _blinkVisual;
    private DispatcherTimer _blinkTimer;
    /// <summary>
    /// Owns the five layers; the panel exposes them through VisualChildrenCount and GetVisualChild.
    /// </summary>
    private readonly VisualCollection _visuals;
    private DrawingVisual _waferVisual;
    private DrawingVisual _selectionVisual;
    private DrawingVisual _overlayVisual;
    private DrawingVisual _binStatsVisual;

    private DateTime _lastRenderTime;
    /// <summary>
    /// 1000 / 90 works out to about 11.11 ms per frame.
    /// </summary>
    private const double TargetFrameTimeMs = 1000.0 / 90;

    /// <summary>
    /// Stores grid coordinates, not die objects; RenderBlinkLayer looks up each coordinate in Dies
    /// on every draw, so a coordinate with no matching die draws nothing.
    /// </summary>
    private readonly HashSet<(int x, int y)> _blinkingDies = new();
    /// <summary>
    /// Toggled in OnRendering; while false, RenderBlinkLayer leaves the blink layer empty, which
    /// gives the off half of the blink.
    /// </summary>
    private bool _blinkOn = true;
    /// <summary>
    /// Starts true so the first PerformRender has something to draw; PerformRender clears it and
    /// keeps looping while it is set again.
    /// </summary>
    private bool _needRender = true;
    /// <summary>
    /// Holds the current selection. SelectedDies and SelectedDie are written from it, and values
    /// set on those properties from outside are not copied back into it.
    /// </summary>
    private readonly HashSet<IDieInfo> _selected = new();
    private DateTime _lastBlinkTime = DateTime.Now;
    /// <summary>
    /// 1 while PerformRender is running, swapped with Interlocked so a nested call returns at once
    /// instead of drawing twice.
    /// </summary>
    private int _rendering = 0;
    /// <summary>
    /// 1 while a dispatcher callback from RequestRender is queued, so a burst of requests queues
    /// only one callback.
    /// </summary>
    private int _renderPending = 0;
    private object _bitmapLock = new object();

    public FastWaferPanel()
    {
        // The registered default is null, so each panel gets its own map here. This also fires
        // OnDieColorsChanged, whose RequestRender only queues work for the dispatcher, and that
        // work runs after the constructor has built the visuals.
        SetValue(DieColorsProperty, new DieColorMap());

        _visuals = new VisualCollection(this);
        _waferVisual = new DrawingVisual();
        // Caching the wafer layer as a bitmap lets WPF recompose it when only the other layers
        // change, without re-rasterising every die rectangle.
        _waferVisual.CacheMode = new BitmapCache { SnapsToDevicePixels = true, EnableClearType = true };
        _selectionVisual = new DrawingVisual();
        _blinkVisual = new DrawingVisual();
        _overlayVisual = new DrawingVisual();
        _binStatsVisual = new DrawingVisual();

        // The order of these adds is the drawing order: later layers sit on top. That puts the
        // selection band, blink outlines, overlay text and legend over the wafer.
        _visuals.Add(_waferVisual);
        _visuals.Add(_selectionVisual);
        _visuals.Add(_blinkVisual);
        _visuals.Add(_overlayVisual);
        _visuals.Add(_binStatsVisual);

        Focusable = true;
        // When zoomed or panned, dies placed outside the element's bounds are cut off at its edges
        // instead of spilling over neighbouring controls.
        ClipToBounds = true;
        // The element's own ToolTip is cleared, because the panel opens and positions its own
        // _toolTip from the mouse handlers.
        Loaded += (s, e) => ToolTip = null;

        // Rendering is a static event, so the panel takes part in it only while it is loaded;
        // otherwise the event would keep a removed panel alive and rendering every frame.
        Loaded += (s, e) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (s, e) => CompositionTarget.Rendering -= OnRendering;
        RequestRender();

        MouseWheel += FastWaferPanel_MouseWheel;
        MouseDown += FastWaferPanel_MouseDown;
        MouseUp += FastWaferPanel_MouseUp;
        MouseMove += FastWaferPanel_MouseMove;
        MouseRightButtonUp += FastWaferPanel_MouseRightButtonUp;
    }

    /// <summary>
    /// Both overrides are needed for WPF to render the layers in _visuals and hit-test them as this
    /// element's children.
    /// </summary>
    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index)
    {
        if (index < 0 || index >= _visuals.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _visuals[index];
    }

    /// <summary>
    /// Any change in the colour map's contents repaints, so legend colours and die fills pick up
    /// edited entries.
    /// </summary>
    private void OnColorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RequestRender();
    }

    /// <summary>
    /// Runs once per WPF frame while the panel is loaded. PerformRender skips its loop when
    /// _needRender is false, so an idle frame only checks flags and the blink timer.
    /// </summary>
    private void OnRendering(object sender, EventArgs e)
    {
        var now = DateTime.Now;

        // 主渲染
        PerformRender();
        _lastRenderTime = now;

        // With nothing blinking, _lastBlinkTime is not advanced, so after StartBlink the first
        // toggle can come on the very next frame if 300 ms have already passed.
        if (_blinkingDies.Count == 0)
        {
            return;
        }

        // 闪烁逻辑
        if ((now - _lastBlinkTime).TotalMilliseconds >= 300)
        {
            _blinkOn = !_blinkOn;
            _lastBlinkTime = now;
            RenderBlinkLayer(); // 只更新 blink visual
        }
    }

    /// <summary>
    /// Marks a redraw as needed and queues at most one PerformRender callback on the dispatcher at
    /// Render priority. The actual drawing therefore happens later on the UI thread, never inside
    /// the caller.
    /// </summary>
    public void RequestRender()
    {
        // 标记需要渲染（volatile）
        _needRender = true;

        // 如果已经有一个待处理的渲染请求在队列中，直接返回，避免重复堆叠消息
        if (Interlocked.Exchange(ref _renderPending, 1) == 1)
        {
            return;
        }

        // 把渲染请求放到 Dispatcher 队列（后台优先级，可调整）
        // 使用 Dispatcher.BeginInvoke 以便稍后在 UI 线程执行
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
            // 清除 pending 标记并执行 PerformRender
            Interlocked.Exchange(ref _renderPending, 0);
            PerformRender();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Redraws every layer in a fixed order. Stats come first so the legend drawn last matches the
    /// same Dies, and the wafer comes before the selection, blink, overlay and legend. The loop
    /// repeats if a new request arrives during a pass.
    /// </summary>
    private void PerformRender()
    {
        // A call that arrives while a pass is running returns at once. The running loop picks up
        // any request that set _needRender in the meantime.
        if (Interlocked.Exchange(ref _rendering, 1) == 1)
            return;
    
        try
        {
            while (Volatile.Read(ref _needRender))
            {
                // Cleared before drawing rather than after, so a request raised while this pass
                // runs sets it again and triggers one more iteration.
                _needRender = false;
                
                UpdateBinStats();
                
                RenderWafer();
                
                RenderSelection();
                
                RenderBlinkLayer();

                RenderOverlay();

                RenderBinStats();

            }
        }
        finally
        {
            // Released in finally so an exception in a render step does not leave the guard set,
            // which would make every later PerformRender return immediately.
            Interlocked.Exchange(ref _rendering, 0);
        }
    }

    /// <summary>
    /// Rebuilds the legend data from Dies. Model 1 counts dies per BinCode and model 2 per Status;
    /// any other model leaves the list empty, so the legend draws nothing. Colours come from
    /// DieColors when the map has entries, otherwise from the built-in brushes.
    /// </summary>
    private void UpdateBinStats()
    {
        // Dies is enumerated once into a list, so each grouping below works on one fixed snapshot.
        var dies = Dies?.ToList();
        var model = StatisticsModel;
        var stats = new List<BinStat>();

        if (dies != null)
        {
            var hasColor = DieColors != null && DieColors.Count > 0;

            if (model == 1)
            {
                var binStats = dies
                    .GroupBy(die => die.BinCode)
                    .Select(g => new BinStat
                    {
                        BinCode = g.Key,
                        Count = g.Count(),
                        Color = hasColor ? DieColors?.Resolve(g.Key) : BinColorExtensions.ToBrush(g.Key)
                    })
                    .OrderBy(stat => stat.BinCode)
                    .ToList();

                foreach (var stat in binStats) stats.Add(stat);
            }
            else if (model == 2)
            {
                var statusStats = dies
                    .GroupBy(die => die.Status)
                    .Select(g => new BinStat
                    {
                        Status = g.Key,
                        Count = g.Count(),
                        Color = hasColor ? DieColors?.Resolve(g.Key) : DieStatusExtensions.ToBrush(g.Key)
                    })
                    .OrderBy(stat => stat.Status)
                    .ToList();

                foreach (var stat in statusStats) stats.Add(stat);
            }
        }

        // A new collection is assigned on every pass, so bindings see a property change rather
        // than item-level changes.
        BinStats = new ObservableCollection<BinStat>(stats.OrderBy(s => s.BinCode));
    }

    /// <summary>
    /// Draws the legend in the top-right corner. Each row is a 16 px colour square at ActualWidth -
    /// 150 with its text 20 px to the right, and rows are 17 px apart starting at y 10.
    /// </summary>
    private void RenderBinStats()
    {
        // RenderOpen replaces the layer's previous content, so with no stats the layer ends up
        // blank.
        using var dc = _binStatsVisual.RenderOpen();
        if (BinStats != null && BinStats.Any())
        {
            // 统计消息区域起点
            double startX = ActualWidth - 150; // 右上角
            double startY = 10;

            int total = BinStats.Sum(s => s.Count);

            foreach (var stat in BinStats)
            {
                // 画颜色方块
                dc.DrawRectangle(stat.Color, null,
                    new Rect(startX, startY, 16, 16));

                // Each row shows its share of all counted dies. For example, 30 dies out of 120
                // shows 25.00%; the zero check covers a total of 0.
                double percent = total > 0 ? (stat.Count * 100.0 / total) : 0;
                // 文本
                var ft = new FormattedText(
                    StatisticsModel == 1
                        ? $"{stat.BinCode,2}:{stat.Count} ({percent:F2}%)"
                        : $"{stat.Status.ToString(),6}:{stat.Count} ({percent:F2}%)",
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Consolas"),
                    12,
                    magenta,
                    1);

                dc.DrawText(ft, new Point(startX + 20, startY));
                startY += 17;
            }
        }
    }

    /// <summary>
    /// Adds coordinates to the blink set, where duplicates are ignored. It then requests a full
    /// pass, which redraws the blink layer in its current phase.
    /// </summary>
    public void StartBlink(IEnumerable<(int x, int y)> dies)
    {
        foreach (var d in dies) _blinkingDies.Add(d);
        RequestRender();
    }

    public void StopBlink(IEnumerable<(int x, int y)> dies)
    {
        foreach (var d in dies) _blinkingDies.Remove(d);
        RequestRender();
    }

    /// <summary>
    /// Clears the set and empties the blink layer directly through an immediately closed
    /// RenderOpen, without a full pass. OnRendering then stops toggling because the set is empty.
    /// </summary>
    public void StopAllBlink()
    {
        _blinkingDies.Clear();
        _blinkVisual.RenderOpen().Close();
    }

    /// <summary>
    /// Uses the same world-to-screen matrix as the wafer, scale then translate, so world point x
    /// maps to x * Scale + Offset.X. Each blinking coordinate does a linear search of Dies, so the
    /// cost grows with blink count times die count.
    /// </summary>
    private void RenderBlinkLayer()
    {
        using var dc = _blinkVisual.RenderOpen();

        // Returning inside the using still closes the context, which leaves the layer empty; this
        // is how the off phase and the empty cases look on screen.
        if (!_blinkOn || Dies == null || _blinkingDies.Count == 0) return;

        var m = new Matrix();
        m.Scale(Scale, Scale);
        m.Translate(Offset.X, Offset.Y);
        dc.PushTransform(new MatrixTransform(m));

        // 高亮笔
        const double blinkPenThickness = 2.0;
        // The pen width is given in world units and divided by Scale, so it stays 2 px on screen.
        // At Scale 4 it is 0.5 world units.
        double penWorld = blinkPenThickness / Scale;
        _pen = new Pen(Brushes.Red, penWorld);
        _pen.Freeze();

        // 高亮背景（半透明）
        var highlightBrush = new SolidColorBrush(Color.FromArgb(10, 0x00, 0x40, 0xD6));
        highlightBrush.Freeze();

        // 安全矩形尺寸
        var borderThickness = Math.Max(1.0 / Scale, 0.3);
        // A Rect constructor throws on a negative size, so width and height are floored at 0.1
        // world units before the rectangles are built.
        var dieW = Math.Max(0.1, DieWidth);
        var dieH = Math.Max(0.1, DieHeight);

        foreach (var coord in _blinkingDies)
        {
            var die = Dies.FirstOrDefault(d => d.X == coord.x && d.Y == coord.y);
            if (die == null) continue;

            var left = die.X * DieWidth;
            // In math mode Y is flipped: row y spans world y from -(y + 1) * DieHeight to -y *
            // DieHeight. For example, with DieHeight 10, row 2 spans -30 to -20, so higher rows
            // sit higher on screen.
            var top = UseMathCoordinate ? -(die.Y + 1) * DieHeight : die.Y * DieHeight;

            // 避免 NaN/Inf
            var rect = new Rect(left, top, dieW, dieH);

            dc.DrawRectangle(highlightBrush, _pen, rect);
        }

        dc.Pop();
    }

    /// <summary>
    /// AffectsRender only invalidates OnRender, which draws nothing of its own. The layers are
    /// refreshed by the change callback.
    /// </summary>
    public static readonly DependencyProperty DieColorsProperty =
        DependencyProperty.Register(
            nameof(DieColors),
            typeof(DieColorMap),
            typeof(FastWaferPanel),
            new FrameworkPropertyMetadata(
                default(DieColorMap),
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnDieColorsChanged));


    public DieColorMap DieColors
    {
        get => (DieColorMap)GetValue(DieColorsProperty);
        set => SetValue(DieColorsProperty, value);
    }

    /// <summary>
    /// Moves the CollectionChanged subscription from the old map to the new one. Edits to the
    /// current map then repaint, and the old map no longer holds a delegate to this panel.
    /// </summary>
    private static void OnDieColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (FastWaferPanel)d;

        // 去掉旧事件
        if (e.OldValue is DieColorMap oldCollection)
            oldCollection.CollectionChanged -= panel.OnColorsCollectionChanged;

        // 绑定新事件
        if (e.NewValue is DieColorMap newCollection)
            newCollection.CollectionChanged += panel.OnColorsCollectionChanged;

        // 重绘晶圆和图例：它们画在各自的 DrawingVisual 里，InvalidateVisual 不会重画它们
        panel.RequestRender();
    }

    /// <summary>
    /// Binds two-way by default and is written with SetCurrentValue, so bindings survive. It has no
    /// change callback, so setting it from outside does not change the panel's selection;
    /// SetSelectedDies does that.
    /// </summary>
    public static readonly DependencyProperty SelectedDiesProperty =
        DependencyProperty.Register(
            nameof(SelectedDies),
            typeof(IEnumerable<IDieInfo>),
            typeof(FastWaferPanel),
            new FrameworkPropertyMetadata(
                Array.Empty<IDieInfo>(),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SelectedDieProperty =
        DependencyProperty.Register(
            nameof(SelectedDie),
            typeof(IDieInfo),
            typeof(FastWaferPanel),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Its callback, OnDiesChanged, moves the change handlers to the new collection and refits the
    /// view to it.
    /// </summary>
    public static readonly DependencyProperty DiesProperty =
        DependencyProperty.Register(
            nameof(Dies),
            typeof(IEnumerable<IDieInfo>),
            typeof(FastWaferPanel),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDiesChanged));

    /// <summary>
    /// In ExternalAdding mode the wheel, button and move handlers return early, so zoom, pan,
    /// selection and the context menu are all off.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(
            nameof(Mode),
            typeof(WaferPanelMode),
            typeof(FastWaferPanel),
            new PropertyMetadata(WaferPanelMode.Normal));

    /// <summary>
    /// The size of one die in world units; Scale multiplies it into pixels. A change repaints but
    /// does not refit the view.
    /// </summary>
    public static readonly DependencyProperty DieWidthProperty =
        DependencyProperty.Register(
            nameof(DieWidth),
            typeof(double),
            typeof(FastWaferPanel),
            new PropertyMetadata(DieInfo.DefaultDieSize, OnDieSizeChanged));

    public static readonly DependencyProperty DieHeightProperty =
        DependencyProperty.Register(
            nameof(DieHeight),
            typeof(double),
            typeof(FastWaferPanel),
            new PropertyMetadata(DieInfo.DefaultDieSize, OnDieSizeChanged));

    public static readonly DependencyProperty DoubleClickCommandProperty =
        DependencyProperty.Register(
            nameof(DoubleClickCommand),
            typeof(ICommand),
            typeof(FastWaferPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DoubleClickCommandParameterProperty =
        DependencyProperty.Register(
            nameof(DoubleClickCommandParameter),
            typeof(object),
            typeof(FastWaferPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Flips the Y axis in every draw and in PixelToLogic; a change repaints through
    /// OnCoordinateChanged.
    /// </summary>
    public static readonly DependencyProperty UseMathCoordinateProperty =
        DependencyProperty.Register(
            nameof(UseMathCoordinate),
            typeof(bool),
            typeof(FastWaferPanel),
            new PropertyMetadata(false, OnCoordinateChanged));

    /// <summary>
    /// Has no change callback, so switching between direct and bitmap drawing takes effect on the
    /// next render request.
    /// </summary>
    public static readonly DependencyProperty UseFlashModelProperty =
        DependencyProperty.Register(
            nameof(UseFlashModel),
            typeof(bool),
            typeof(FastWaferPanel),
            new PropertyMetadata(false));

    public bool UseFlashModel
    {
        get { return (bool)GetValue(UseFlashModelProperty); }
        set { SetValue(UseFlashModelProperty, value); }
    }

    /// <summary>
    /// Recomputed by UpdateBinStats on every pass, so a value assigned from outside is replaced at
    /// the next render.
    /// </summary>
    public static readonly DependencyProperty BinStatsProperty =
        DependencyProperty.Register(
            nameof(BinStats),
            typeof(ObservableCollection<BinStat>),
            typeof(FastWaferPanel),
            new FrameworkPropertyMetadata(
                null // 默认值
            ));

    /// <summary>
    /// 1 groups and colours by BinCode, 2 by Status; other values colour by BinCode and leave the
    /// legend empty. There is no change callback, so a change shows on the next render request.
    /// </summary>
    public static readonly DependencyProperty StatisticsModelProperty =
        DependencyProperty.Register(
            nameof(StatisticsModel),
            typeof(int),
            typeof(FastWaferPanel),
            new PropertyMetadata(0));

    /// <summary>
    /// Toggled by the checkable tracking item in the context menu.
    /// </summary>
    public static readonly DependencyProperty IsTrackProperty =
        DependencyProperty.Register(
            nameof(IsTrack),
            typeof(bool),
            typeof(FastWaferPanel),
            new PropertyMetadata(false));


    private static void OnCoordinateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((FastWaferPanel)d).RequestRender();
    }

    public ObservableCollection<BinStat> BinStats
    {
        get => (ObservableCollection<BinStat>)GetValue(BinStatsProperty);
        set => SetValue(BinStatsProperty, value);
    }

    public ICommand DoubleClickCommand
    {
        get => (ICommand)GetValue(DoubleClickCommandProperty);
        set => SetValue(DoubleClickCommandProperty, value);
    }

    public object DoubleClickCommandParameter
    {
        get => GetValue(DoubleClickCommandParameterProperty);
        set => SetValue(DoubleClickCommandParameterProperty, value);
    }


    public IEnumerable<IDieInfo> SelectedDies
    {
        get => (IEnumerable<IDieInfo>)GetValue(SelectedDiesProperty);
        set => SetValue(SelectedDiesProperty, value);
    }

    public IDieInfo SelectedDie
    {
        get => (IDieInfo)GetValue(SelectedDieProperty);
        set => SetValue(SelectedDieProperty, value);
    }



    public IEnumerable<IDieInfo> Dies
    {
        get => (IEnumerable<IDieInfo>)GetValue(DiesProperty);
        set => SetValue(DiesProperty, value);
    }

    public WaferPanelMode Mode
    {
        get => (WaferPanelMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public double DieWidth
    {
        get => (double)GetValue(DieWidthProperty);
        set => SetValue(DieWidthProperty, value);
    }

    public double DieHeight
    {
        get => (double)GetValue(DieHeightProperty);
        set => SetValue(DieHeightProperty, value);
    }

    public bool UseMathCoordinate
    {
        get => (bool)GetValue(UseMathCoordinateProperty);
        set => SetValue(UseMathCoordinateProperty, value);
    }

    public int StatisticsModel
    {
        get => (int)GetValue(StatisticsModelProperty);
        set => SetValue(StatisticsModelProperty, value);
    }

    public bool IsTrack
    {
        get => (bool)GetValue(IsTrackProperty);
        set => SetValue(IsTrackProperty, value);
    }

    /// <summary>
    /// Raised before DoubleClickCommand executes, and only when a die lies under the pointer.
    /// </summary>
    public event EventHandler<IDieInfo> DieDoubleClicked;

    public event EventHandler<IDieInfo> DieClicked;

    public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

    public event EventHandler<RequestColorForSelectedEventArgs> RequestColorForSelected;

    /// <summary>
    /// Raised each time the die under the pointer changes, with null when the pointer leaves all
    /// dies.
    /// </summary>
    public event EventHandler<IDieInfo> HoverChanged;

    private bool _isMiddlePanning;
    /// <summary>
    /// Updated on every pan move, so each move applies only the delta since the previous event.
    /// </summary>
    private Point _panStart;

    // selection
    private bool _isSelecting;
    /// <summary>
    /// The pixel anchor of the rubber band; the band is rebuilt from it and the current pointer on
    /// each move.
    /// </summary>
    private Point _selStart;

    // hover
    private Point _mousePosition;
    /// <summary>
    /// Remembers the last Dies value so handlers can be detached from it when Dies changes.
    /// FitToWindow and CenterViewOnDies also fall back to it when passed null.
    /// </summary>
    private IEnumerable<IDieInfo> _cachedDies;
    private INotifyCollectionChanged _cachedNotifyCollection;
    private bool _isDoubleClickHandled = false;
    private Pen _pen;
    /// <summary>
    /// The last bitmap from the background render, redrawn shifted while panning in flash mode
    /// instead of being rendered again.
    /// </summary>
    private WriteableBitmap _cachedBitmap;
    /// <summary>
    /// The Offset that _cachedBitmap was rendered at; the panning shift is the current Offset minus
    /// this.
    /// </summary>
    private Point _renderOffset;

    /// <summary>
    /// Static field initialisers run before this body, so these fields already hold their objects.
    /// Freezing makes them immutable, so one instance can serve every panel and be read from any
    /// thread.
    /// </summary>
    static FastWaferPanel()
    {
        // Initialize the pen once (these are shared resources)
        _selectionPen.Freeze();
        _selectionFill.Freeze();
        black.Freeze();
        magenta.Freeze();
        _cachedBorderPen.Freeze(); // Freeze to improve performance
    }

    /// <summary>
    /// A snapshot of everything the background render reads, taken on the UI thread. Reading
    /// dependency properties from the pool thread would throw, so the worker only touches this
    /// object.
    /// </summary>
    private class RenderParams
    {
        public double Scale;
        public Point Offset;
        public double Width, Height;
        public double DieWidth, DieHeight;
        public bool UseMathCoordinate;
        public int StatisticsModel;
        public bool DrawText;
        public double FontSize;
        /// <summary>
        /// A list copied from Dies, so later changes to the bound collection do not disturb the
        /// worker's enumeration.
        /// </summary>
        public List<IDieInfo> Dies;
        public HashSet<IDieInfo> Selected;
        public double DisplayScale;
        public DieColorMap DieColors;
    }

    // 文本缓存与共享画笔
    private static readonly Dictionary<(string, double), FormattedText> _textCache = new();
    private static readonly Pen _cachedBorderPen = new(Brushes.DarkSlateBlue, 5);
    private static Pen? _cachedSelectPen;
    private static Pen? _cachedDashPen;
    private static double _lastSelectPenWidth = -1;
    private static Pen _selectionPen = new Pen(Brushes.DodgerBlue, 1);
    private static SolidColorBrush _selectionFill = new SolidColorBrush(Color.FromArgb(60, 0, 120, 215));
    private static SolidColorBrush black = Brushes.Black;
    private static SolidColorBrush magenta = Brushes.DarkMagenta;

    /// <summary>
    /// 后台渲染（返回 WriteableBitmap）
    /// </summary>
    private WriteableBitmap RenderWaferBackground(RenderParams p)
    {
        // Sizes are truncated to whole pixels; before layout both are 0, so the method returns
        // null and the caller only releases IsDrawing.
        int width = (int)p.Width;
        int height = (int)p.Height;

        if (width <= 0 || height <= 0)
            return null;

        // 创建目标位图（WriteableBitmap）
        var bitmap = BitmapFactory.New(width, height);

        // All drawing below happens inside this context, which is disposed before the bitmap is
        // frozen.
        using (var bc = bitmap.GetBitmapContext())
        {
            // 清空
            bitmap.Clear(Colors.Transparent);

            // 可视区域（世界坐标）
            double viewL = -p.Offset.X / p.Scale;
            double viewT = -p.Offset.Y / p.Scale;
            double viewR = (p.Width - p.Offset.X) / p.Scale;
            double viewB = (p.Height - p.Offset.Y) / p.Scale;

            // 颜色缓存
            var fastColorCache = new Dictionary<string, Color>();

            // 文本样式

            Typeface typeface = null;
            if (p.DrawText && p.FontSize > 0)
            {
                typeface = new Typeface(
                    new FontFamily("Consolas"),
                    FontStyles.Normal,
                    FontWeights.Normal,
                    FontStretches.Normal);
            }

            // ------------------------------
            // 绘制所有 Die（无 CPU 分组）
            // ------------------------------

            foreach (var die in p.Dies)
            {
                // 世界坐标
                double left = die.X * p.DieWidth;
                double top = (p.UseMathCoordinate)
                    ? -(die.Y + 1) * p.DieHeight
                    : die.Y * p.DieHeight;

                // 可视剔除
                if (left > viewR || left + p.DieWidth < viewL ||
                    top > viewB || top + p.DieHeight < viewT)
                    continue;

                // 屏幕坐标（RawBitmap 直接绘制）
                int sx = (int)(left * p.Scale + p.Offset.X);
                int sy = (int)(top * p.Scale + p.Offset.Y);

                int sw = (int)Math.Max(1, p.DieWidth * p.Scale);
                int sh = (int)Math.Max(1, p.DieHeight * p.Scale);

                // ----- 颜色映射 -----
                string key = (p.StatisticsModel == 2)
                    ? die.Status.ToString()
                    : die.BinCode;

                if (!fastColorCache.TryGetValue(key, out Color color))
                {
                    System.Windows.Media.Brush brush;

                    // A colour map, when set, takes the place of the built-in colours, as in
                    // RenderWafer and the legend.
                    switch (p.StatisticsModel)
                    {
                        case 1:
                            brush = p.DieColors?.Resolve(die.BinCode) ?? BinColorExtensions.ToBrush(die.BinCode);
                            break;

                        case 2:
                            brush = p.DieColors?.Resolve(die.Status) ?? BinColorExtensions.ToBrush($"{die.Status}");
                            break;

                        default:
                            brush = BinColorExtensions.ToBrush(die.BinCode);
                            break;
                    }

                    // The bitmap can only be filled with a single colour, so a brush that is not a
                    // SolidColorBrush falls back to gray.
                    color = (brush as SolidColorBrush)?.Color ?? Colors.Gray;
                    fastColorCache[key] = color;
                }

                // RawBitmap 填充（非常快）
                bitmap.FillRectangle(sx, sy, sx + sw, sy + sh, color);

                // ------------------------------
                // Selected 高亮（黄框）
                // ------------------------------

                if (p.Selected.Contains(die))
                {
                    Color highlight = Colors.Yellow;

                    // 1像素高亮边框
                    bitmap.DrawRectangle(sx, sy, sx + sw, sy + sh, highlight);
                }

                // ------------------------------
                // 文本绘制
                // ------------------------------

                if (p.DrawText && typeface != null && sw > 200 && sh > 200)
                {
                    string txt = $"[{die.X},{die.Y}]\n{die.BinCode}\n{die.Status}";

                    var formatted = new FormattedText(
                        txt,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        p.FontSize,
                        Brushes.Coral,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);

                    // 自适应缩放文字
                    if (formatted.Width > sw)
                    {
                        double fit = sw / formatted.Width;
                        double newSize = p.FontSize * fit * 0.9;

                        formatted = new FormattedText(
                            txt,
                            CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            newSize,
                            Brushes.DarkGoldenrod,
                            VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    }

                    // 绘制文本
                    bitmap.DrawText(
                        formatted,
                        sx, sy,
                        Colors.White);
                }
            }
        }

        // A frozen bitmap can be handed from the pool thread to the UI thread and drawn there.
        bitmap.Freeze();

        return bitmap;
    }


    /// <summary>
    /// Snapshots the state into RenderParams, starts RenderWaferBackground on the thread pool, and
    /// marshals the result back with Dispatcher.Invoke. IsDrawing stays set until the newest
    /// request finishes or fails.
    /// </summary>
    private void StartBackgroundRender()
    {
        // With no dies it returns before starting a job, leaving the wafer layer showing whatever
        // was drawn last.
        if (Dies == null || !Dies.Any()) return;

        IsDrawing = true;
        // Each request is numbered, so a task that finishes after a newer one has started is
        // dropped.
        int generation = ++_renderGeneration;

        var param = new RenderParams
        {
            Scale = Scale,
            Offset = Offset,
            Width = ActualWidth,
            Height = ActualHeight,
            DieWidth = DieWidth,
            DieHeight = DieHeight,
            UseMathCoordinate = UseMathCoordinate,
            StatisticsModel = StatisticsModel,
            Dies = Dies.ToList(),
            Selected = new HashSet<IDieInfo>(_selected),
            DisplayScale = DisplayScale,
            DieColors = DieColors != null && DieColors.Count > 0 ? DieColors : null
        };

        // The map's brushes are read on the pool thread, so they are frozen here first, as
        // RenderWafer freezes them.
        if (param.DieColors != null)
            foreach (var entry in param.DieColors)
                if (entry.Brush != null && entry.Brush.CanFreeze) entry.Brush.Freeze();

        // Text is enabled past DisplayScale when the shorter die side is over 30 px. For example,
        // a 10 x 8 die at Scale 5 gives 40 px, so text is drawn.
        var screenW = Math.Min(param.DieWidth, param.DieHeight) * param.Scale;

        param.DrawText = param.Scale > param.DisplayScale && screenW > 30;
        param.FontSize = param.DrawText ? Math.Min(DieWidth, 24) : 0;

        Task.Run(() =>
        {
            try
            {
                var wb = RenderWaferBackground(param);

                if (wb == null)
                {
                    // Before layout there is nothing to draw, but the flag is still released.
                    Dispatcher.Invoke(() => { if (generation == _renderGeneration) IsDrawing = false; });
                    return;
                }

                // The bitmap is handed back through Dispatcher.Invoke, so the wafer visual and
                // _cachedBitmap are changed only on the UI thread. A bitmap that a newer request
                // has overtaken is dropped, so it never replaces a newer view.
                Dispatcher.Invoke(() =>
                {
                    if (generation != _renderGeneration) return;
                    UpdateVisualWithBitmap(wb, param.Offset);
                    IsDrawing = false;
                });
            }
            catch (Exception ex)
            {
                // Errors are only written to debug output; the panel keeps the previous wafer
                // image.
                System.Diagnostics.Debug.WriteLine($"[FastWaferPanel] Render error: {ex.Message}");
                Dispatcher.Invoke(() => { if (generation == _renderGeneration) IsDrawing = false; });
            }
        });
    }

    private void UpdateVisualWithBitmap(WriteableBitmap bitmap, Point renderOffset)
    {
        _cachedBitmap = bitmap;
        // The offset the bitmap was rendered at is stored, so panning in flash mode can shift the
        // cached image by the difference until the next full render; a pan made while it was
        // rendering is applied the same way.
        _renderOffset = renderOffset;

        using (var dc = _waferVisual.RenderOpen())
        {
            // For example, if the user panned 30 px right while the bitmap rendered, Offset.X is
            // 30 larger than renderOffset.X, so the image is drawn 30 px right to line up with the
            // new view.
            dc.DrawImage(bitmap, new Rect(Offset.X - renderOffset.X, Offset.Y - renderOffset.Y, ActualWidth, ActualHeight));
        }
    }

    /// <summary>
    /// Set for the whole of a direct render and for a background job; the direct path in
    /// RenderWafer returns without drawing while it is set.
    /// </summary>
    private bool IsDrawing = false;
    private int _renderGeneration;

    /// <summary>
    /// In flash mode this only starts a background job, so renderTime then measures just the setup.
    /// Otherwise it draws every visible die directly under a scale-and-translate matrix, sorted by
    /// row then column and grouped by colour key. Selected dies get a yellow outline, and dies with
    /// status NONE get a blue one.
    /// </summary>
    private void RenderWafer()
    {
        var start = DateTime.Now;
        if (UseFlashModel)
        {
            this.StartBackgroundRender();
            this.renderTime = (DateTime.Now - start).TotalMilliseconds;
            return;
        }

        if (_waferVisual == null || this.Dies == null) return;

        // Skips the pass while IsDrawing is set, for example while a background job started in
        // flash mode is still running.
        if (IsDrawing) return;

        IsDrawing = true;

        using var dc = _waferVisual.RenderOpen();

        var m = new Matrix();
        m.Scale(Scale, Scale);
        m.Translate(Offset.X, Offset.Y);
        dc.PushTransform(new MatrixTransform(m));

        // ===== 视口剔除 =====
        var viewL = -Offset.X / Scale;
        var viewT = -Offset.Y / Scale;
        var viewR = (ActualWidth - Offset.X) / Scale;
        var viewB = (ActualHeight - Offset.Y) / Scale;

        var screenW = Math.Min(DieWidth, DieHeight) * Scale;

        var drawText = Scale > DisplayScale && screenW > 30;
        // Font size is in world units, so it grows with zoom. For example, DieWidth 40 gives 4,
        // which appears as 4 * Scale px.
        var fontSize = drawText ? Math.Min(DieWidth / 10, 6) : 0;

        Func<IDieInfo, string> keySelector = StatisticsModel switch
        {
            1 => d => d.BinCode,
            2 => d => d.Status.ToString(),
            _ => d => d.BinCode,
        };

        // The same culling test as the draw loop, applied before sorting so only visible dies are
        // ordered and grouped.
        var sorted = Dies
            .Where(d =>
            {
                var x = d.X * DieWidth;
                var y = UseMathCoordinate ? -(d.Y + 1) * DieHeight : d.Y * DieHeight;
                return x <= viewR && x + DieWidth >= viewL && y <= viewB && y + DieHeight >= viewT;
            })
            .OrderBy(d => d.Y).ThenBy(d => d.X)
            .ToList();

        var groups = sorted.GroupBy(keySelector).ToList();

// 世界坐标内的小矩形不要完全填满，否则相邻格会接触并被认为是横竖框线
        double borderWorld = Math.Max(1.0 / Scale, 0.03); // 最小 0.03 世界单位（非常细）
        // The rectangle is shrunk by one border width to leave a gap between neighbours. For
        // example, DieWidth 10 at Scale 0.5 gives a border of 2 and an inner width of 8, a 1 px
        // gap on screen. Abs keeps the width positive when a die is smaller than the border.
        double innerW = Math.Abs(DieWidth - borderWorld);
        double innerH = Math.Abs(DieHeight - borderWorld);

// 使用可缓存的 Pen（线平滑/宽度用世界单位）
        _cachedSelectPen = new Pen(Brushes.Yellow, borderWorld);
        _cachedSelectPen.Freeze();

        _cachedDashPen = new Pen(Brushes.DodgerBlue, borderWorld);
        _cachedDashPen.Freeze();


        foreach (var group in groups)
        {
            // Only a starting value; every die below assigns its own fill before drawing.
            Brush fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
            var hasColor = DieColors != null && DieColors.Count > 0;
            foreach (var die in group)
            {
                var left = die.X * DieWidth;
                var top = UseMathCoordinate ? -(die.Y + 1) * DieHeight : die.Y * DieHeight;
                if ((left > viewR) || (left + DieWidth < viewL) || (top > viewB) || top + DieHeight < viewT) continue;

                var r = new Rect(left, top, innerW, innerH);

                var text = "";

                if (hasColor)
                {
                    fill = StatisticsModel switch
                    {
                        1 => DieColors.Resolve(die.BinCode),
                        2 => DieColors.Resolve(die.Status),
                        _ => die.BinCode.ToBrush()
                    };
                    // Freezing here also freezes a brush returned by the colour map, so later
                    // attempts to change that map entry's brush in place would fail.
                    fill.Freeze();
                }
                else
                {
                    fill = StatisticsModel switch
                    {
                        1 => die.BinCode.ToBrush(),
                        2 => $"{die.Status}".ToBrush(),
                        _ => die.BinCode.ToBrush()
                    };
                    fill.Freeze();
                }


                // A selected die gets a yellow outline, a die with status NONE gets a blue one,
                // and all other dies are filled without an outline.
                if (_selected.Contains(die))
                {
                    dc.DrawRectangle(fill, _cachedSelectPen, r);
                }
                else if (die.Status == DieStatus.NONE)
                {
                    dc.DrawRectangle(fill, _cachedDashPen, r);
                }
                else
                    dc.DrawRectangle(fill, null, r);

                if (drawText)
                {
                    // Cached text is keyed by the full string and its font size and held in a
                    // static dictionary, so it is shared by all panels and grows with every
                    // distinct die text.
                    var dieText = $"[{die.X},{die.Y}]\r{die.BinCode}\r{die.Status}\r{die}";
                    if (!_textCache.TryGetValue((dieText, fontSize), out var ft))
                    {
                        ft = new FormattedText(dieText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            new Typeface("Consolas"), fontSize, SystemColors.ControlTextBrush,
                            VisualTreeHelper.GetDpi(this).PixelsPerDip);
                        _textCache[(dieText, fontSize)] = ft;
                    }

                    // Text starts at the die's top-left corner in world units, under the same
                    // matrix as the rectangles.
                    dc.DrawText(ft, new Point(r.X, r.Y));
                }
            }
        }

        // Measures only building the drawing list, not WPF's later rasterisation; the overlay
        // reads it.
        renderTime = (DateTime.Now - start).TotalMilliseconds;
        dc.Pop();
        IsDrawing = false;
    }

    /// <summary>
    /// Multiplies each colour channel by factor and keeps alpha. For example, (200, 100, 50) at
    /// 0.65 gives (130, 65, 32), since the int cast truncates 32.5. The clamp caps factors above 1
    /// at 255. A null or non-solid brush gives null.
    /// </summary>
    private SolidColorBrush? DarkenBrush(Brush? source, double factor = 0.65)
    {
        if (source is null) return null;

        // SolidColorBrush
        if (source is SolidColorBrush scb)
        {
            var c = scb.Color;
            byte r = (byte)Math.Max(0, Math.Min(255, (int)(c.R * factor)));
            byte g = (byte)Math.Max(0, Math.Min(255, (int)(c.G * factor)));
            byte b = (byte)Math.Max(0, Math.Min(255, (int)(c.B * factor)));
            var col = Color.FromArgb(c.A, r, g, b);
            var br = new SolidColorBrush(col);
            br.Freeze();
            return br;
        }

        return null;
    }

    /// <summary>
    /// Reads an int Count property through reflection when the runtime type has one, such as List
    /// or ObservableCollection, which avoids enumerating. Other sequences are counted by full
    /// enumeration.
    /// </summary>
    private int GetDiesCount()
    {
        if (_cachedDies == null) return 0;

        var type = _cachedDies.GetType();
        var countProp = type.GetProperty("Count");
        if (countProp != null && countProp.PropertyType == typeof(int))
        {
            return (int)countProp.GetValue(_cachedDies)!;
        }

        // 退化到 LINQ 的 Count（保证兼容但会枚举所有元素）
        return _cachedDies.Count();
    }

    private void RenderSelection()
    {
        if (_selectionVisual == null) return;
        using var dc = _selectionVisual.RenderOpen();

        // A transparent full-size rectangle is hit-testable, so mouse events reach the panel even
        // over empty areas with no dies.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_isSelecting && !_selectionRect.IsEmpty)
        {
            dc.DrawRectangle(_selectionFill, _selectionPen, _selectionRect);
        }
    }

    private double renderTime = 0;

    /// <summary>
    /// A plain property with no change notification: it is pixels per world unit, and setting it
    /// from outside shows only after a render request.
    /// </summary>
    public double Scale { get; set; } = 1;

    /// <summary>
    /// 渐变视图显示缩放倍数
    /// </summary>
    public double DisplayScale { get; set; } = 2;
    /// <summary>
    /// The screen position, in pixels, of world point (0, 0).
    /// </summary>
    public Point Offset { get; set; } = new Point(0, 0);

    /// <summary>
    /// In pixels. Rect built from two points always has a non-negative size whichever way the user
    /// drags.
    /// </summary>
    private Rect _selectionRect = Rect.Empty;

    /// <summary>
    /// Draws three lines of status text at y 10, 30 and 50: die count with render time, the
    /// selection summary, and zoom with pan.
    /// </summary>
    private void RenderOverlay()
    {
        if (_overlayVisual == null) return;
        using var dc = _overlayVisual.RenderOpen();

        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        var culture = CultureInfo.CurrentCulture;
        var color = Brushes.DarkOrchid;

        // For example, a renderTime of 4 ms shows as 250.00 Hz; a renderTime of 0 yields an
        // infinite value.
        var hz = (1000 / this.renderTime).ToString("F2");
        var text = $"{Dies?.Count() ?? 0} pcs | {this.renderTime:F} ms | {hz} Hz";
        var ftCount = CreateFormattedText(text, culture,
            typeface, fontSize: 10, brush: color, pixelsPerDip: pixelsPerDip);
        dc.DrawText(ftCount, new Point(10, 10)); // 左上角

        // A HashSet has no defined order, so with several selected dies the one described here is
        // arbitrary.
        var firstSelected = _selected?.FirstOrDefault();
        var infoText = firstSelected?.Tag ?? $"X:{firstSelected?.X} Y:{firstSelected?.Y} Bin:{firstSelected?.BinCode} {firstSelected?.Status}";
        if (firstSelected == null)
            infoText = "None";

        // 已选文本
        var ftSelect = CreateFormattedText($"已选: {_selected?.Count ?? 0}PCS | Die: ({infoText})", culture, typeface,
            fontSize: 10, brush: color, pixelsPerDip: pixelsPerDip);
        dc.DrawText(ftSelect, new Point(10, 30)); // 下方显示

        var scale = CreateFormattedText($"缩放: {Scale:F2}x | 平移: ({Offset.X:F0}, {Offset.Y:F0})", culture, typeface,
            fontSize: 10, brush: color, pixelsPerDip: pixelsPerDip);

        dc.DrawText(scale, new Point(10, 50)); // 下方显示
    }

    private static FormattedText CreateFormattedText(
        string text,
        CultureInfo culture,
        Typeface typeface,
        double fontSize,
        Brush brush,
        double pixelsPerDip)
    {
        return new FormattedText(text, culture, FlowDirection.LeftToRight, typeface, fontSize, brush, pixelsPerDip);
    }

    /// <summary>
    /// Each wheel event zooms by a factor of 1.1 whatever its Delta size, within MathEx.Clamp
    /// bounds 0.15 and 50. The offset is recomputed so the world point under the pointer stays put.
    /// </summary>
    private void FastWaferPanel_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Mode == WaferPanelMode.ExternalAdding) return;
        double oldScale = Scale;
        if (e.Delta > 0) Scale *= 1.1;
        else Scale /= 1.1;
        Scale = MathEx.Clamp(Scale, 0.15, 50.0);

        // zoom to mouse position
        Point mp = e.GetPosition(this);
        // compute new offset so the point under mouse stays same
        Offset = new Point((Offset.X - mp.X) * (Scale / oldScale) + mp.X, (Offset.Y - mp.Y) * (Scale / oldScale) + mp.Y);
        // For example, Offset.X 0, pointer at 100 and Scale going from 1 to 1.1 give new Offset.X
        // -10. World point 100 still lands at 100 * 1.1 - 10 = 100. At a clamp limit the ratio is
        // 1 and the offset is unchanged.
        RequestRender();
    }

    private void FastWaferPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken before the mode check, so the panel gets keyboard focus even in
        // ExternalAdding mode.
        Focus();
        if (Mode == WaferPanelMode.ExternalAdding) return;
        if (e.MiddleButton == MouseButtonState.Pressed)
        {
            _isMiddlePanning = true;
            _panStart = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }
        else if (e.LeftButton == MouseButtonState.Pressed)
        {
            // The first click of a double-click already ran through the single-click path and its
            // mouse-up. This branch returns before setting _isSelecting, so the following mouse-up
            // does nothing to the selection.
            if (e.ClickCount == 2)
            {
                _isDoubleClickHandled = true;

                // 像素坐标转换为逻辑坐标
                var posPixel = e.GetPosition(this);
                var logic = PixelToLogic(posPixel);

                // 查找对应的 Die（注意 X/Y 转为 int）
                var die = Dies?.FirstOrDefault(d => d.X == (int)logic.X && d.Y == (int)logic.Y);
                if (die != null)
                {
                    // 双击也视为一次选择
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    {
                        _selected.Clear();
                        _selected.Add(die);
                        NotifySelectionChanged();
                    }

                    // 先触发事件（XAML 绑定或其他监听者会收到）
                    DieDoubleClicked?.Invoke(this, die);

                    // 如果绑定了 ICommand，则同步执行
                    if (DoubleClickCommand != null)
                    {
                        // The bound parameter wins; without one the command receives the die.
                        var param = DoubleClickCommandParameter ?? die;
                        if (DoubleClickCommand.CanExecute(param))
                        {
                            DoubleClickCommand.Execute(param);
                        }
                    }
                }

                e.Handled = true;
                return;
            }

            // 单击 -> 开始选择
            _isSelecting = true;
            _selStart = e.GetPosition(this);
            _selectionRect = new Rect(_selStart, _selStart);
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                var changed = _selected.Count > 0;
                _selected.Clear();
                if (changed) NotifySelectionChanged();
            }

            // Capture keeps move and up events coming even if the drag leaves the panel.
            CaptureMouse();
            RenderSelection();
            e.Handled = true;
        }
    }

    private void FastWaferPanel_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (Mode == WaferPanelMode.ExternalAdding) return;
        if (_isMiddlePanning && e.MiddleButton == MouseButtonState.Released)
        {
            _isMiddlePanning = false;
            ReleaseMouseCapture();
            e.Handled = true;
            // A full redraw is needed after panning because in flash mode only the cached bitmap
            // was shifted during the drag.
            RequestRender(); // 完整重绘
        }

        if (_isSelecting && e.LeftButton == MouseButtonState.Released)
        {
            var pixelRect = _selectionRect;
            // click（非常小的拖拽）: 当作单选
            bool isSmallDrag = pixelRect.Width < 4 && pixelRect.Height < 4;
            if (isSmallDrag)
            {
                var posPixel = e.GetPosition(this);
                var logic = PixelToLogic(posPixel);
                // 查找对应的 Die（注意 X/Y 转为 int）
                var die = Dies?.FirstOrDefault(d => d.X == (int)logic.X && d.Y == (int)logic.Y);
                if (die is not null)
                {
                    // A Ctrl click leaves the selection untouched but still raises DieClicked.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    {
                        _selected.Clear();
                        _selected.Add(die);
                        NotifySelectionChanged();
                    }
                    DieClicked?.Invoke(this, die);
                }

            }
            else
            {
                var rectLogic = PixelRectToLogicRect(pixelRect);
                // Bounds are inclusive: X from rectLogic.X to X + Width - 1. For example, X 3 and
                // Width 3 cover columns 3 to 5. Found dies are added to the selection, never
                // removed.
                var foundSelected = Dies?.Where(d => d.X >= rectLogic.X && d.X <= (rectLogic.X + rectLogic.Width - 1)
                                                     && d.Y >= rectLogic.Y && d.Y <=
                                                     (rectLogic.Y + rectLogic.Height - 1)).ToList();
                if (foundSelected != null)
                {
                    foreach (var die in foundSelected)
                        _selected.Add(die);
                    if (foundSelected is { Count: > 0}) NotifySelectionChanged();
                }
            }

            _isSelecting = false;
            _selectionRect = Rect.Empty;
            ReleaseMouseCapture();
            RenderSelection();
            e.Handled = true;
        }
    }

    private IDieInfo? _hoverDie = null;

    /// <summary>
    /// Moves an open tooltip with the pointer in every mode. Then it either pans, updates the
    /// rubber band with a live row-by-column count, or tracks the die under the pointer for hover
    /// events and the tooltip.
    /// </summary>
    private void FastWaferPanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (_toolTip?.IsOpen ?? false)
        {
            UpdateToolTipPosition(e.GetPosition(this));
        }

        if (Mode == WaferPanelMode.ExternalAdding) return;
        if (_isMiddlePanning && e.MiddleButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(this);
            var delta = p - _panStart;
            _panStart = p;

            Offset = new Point(Offset.X + delta.X, Offset.Y + delta.Y);
            
            // In flash mode panning only redraws the cached bitmap shifted by Offset minus
            // _renderOffset. For example, 15 px of drag since the last render shifts it 15 px, and
            // the full re-render waits for the middle button's release.
            if (UseFlashModel)
            {
                using (var dc = _waferVisual.RenderOpen())
                {
                    double offsetX = Offset.X - _renderOffset.X;
                    double offsetY = Offset.Y - _renderOffset.Y;

                    dc.PushTransform(new TranslateTransform(offsetX, offsetY));

                    dc.DrawImage(_cachedBitmap, new Rect(0, 0, ActualWidth, ActualHeight));

                    dc.Pop();
                }
            }
            else
            {
                RequestRender();
            }
        }
        // selection dragging
        else if (_isSelecting && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(this);
            _selectionRect = new Rect(_selStart, p);
            RenderSelection();
            // The count is recomputed from Dies on every move, so it shows how many dies the band
            // would add if released now.
            var rectLogic = PixelRectToLogicRect(_selectionRect);
            var foundSelected = Dies?.Where(d => d.X >= rectLogic.X && d.X <= (rectLogic.X + rectLogic.Width - 1)
                                                 && d.Y >= rectLogic.Y && d.Y <=
                                                 (rectLogic.Y + rectLogic.Height - 1)).ToList();
            if (_toolTip != null)
            {
                _toolTip.IsOpen = true;
                _toolTip.Content =
                    $"行x列:{rectLogic.Height}x{rectLogic.Width}\r已选择：{foundSelected?.Count} 颗"; // 设置显示文本
            }
        }
        else // hover info
        {
            var pos = e.GetPosition(this);
            var logicPt = PixelToLogic(pos);
            // find die under cursor (on-the-fly hit-test)
            var found = Dies?.FirstOrDefault(d => d.X == (int)logicPt.X && d.Y == (int)logicPt.Y);
            // Compared by reference, so HoverChanged fires once per die entered and once with null
            // when the pointer leaves all dies. Hover is ignored during a selection.
            if (!ReferenceEquals(found, _hoverDie) && !_isSelecting)
            {
                _hoverDie = found;
                HoverChanged?.Invoke(this, _hoverDie);
                if (_hoverDie != null && _toolTip != null)
                {
                    this._toolTip.IsOpen = true;
                    this._toolTip.Content =
                        $"X: {_hoverDie.X}\nY: {_hoverDie.Y}\nBinCode: {_hoverDie.BinCode}\nStatus: {_hoverDie.Status}"; // 设置显示文本
                }
                else if (_toolTip != null)
                {
                    _toolTip.IsOpen = false;
                }
            }
        }
    }

    /// <summary>
    /// Replaced on every mouse enter and set to null on leave, which is why each use checks for
    /// null.
    /// </summary>
    private ToolTip _toolTip = new ToolTip()
    {
        Content = "ToolTip",
        Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
        IsOpen = false // 初始状态不弹出
    };

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_toolTip != null)
        {
            _toolTip.IsOpen = false;
            _toolTip = null;
        }
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // With Relative placement, UpdateToolTipPosition's PlacementRectangle puts the tooltip 20
        // px right and 25 px below the pointer.
        _toolTip = new ToolTip
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
            PlacementTarget = this
        };

        UpdateToolTipPosition(e.GetPosition(this));
        _toolTip.IsOpen = true;
    }

    /// <summary>
    /// 响应右键点击，弹出上下文菜单
    /// </summary>
    private void FastWaferPanel_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Shows the context menu unless the panel is in ExternalAdding mode.
        if (Mode == WaferPanelMode.ExternalAdding) return;
        var posPixel = e.GetPosition(this);
        var logic = PixelToLogic(posPixel);
        var die = Dies?.FirstOrDefault(d => d.X == (int)logic.X && d.Y == (int)logic.Y);

        // 显示上下文菜单
        ShowContextMenuAt();
    }

    /// <summary>
    /// Detaches the collection and item handlers from the previous Dies, attaches them to the new
    /// one, then refits and centres the view. FitToWindow changes Scale only once the panel has a
    /// size; before that only the centring runs.
    /// </summary>
    private static void OnDiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (FastWaferPanel)d;
        if (ctrl._cachedNotifyCollection != null)
            ctrl._cachedNotifyCollection.CollectionChanged -= ctrl.Dies_CollectionChanged;
        if (ctrl._cachedDies != null)
            ctrl.DetachItemHandlers(ctrl._cachedDies);

        ctrl._cachedDies = e.NewValue as IEnumerable<IDieInfo>;
        ctrl._cachedNotifyCollection = e.NewValue as INotifyCollectionChanged;
        if (ctrl._cachedNotifyCollection != null)
            ctrl._cachedNotifyCollection.CollectionChanged += ctrl.Dies_CollectionChanged;
        if (ctrl._cachedDies != null)
            ctrl.AttachItemHandlers(ctrl._cachedDies);

        ctrl.FitToWindow(ctrl._cachedDies);
        ctrl.CenterViewOnDies(ctrl._cachedDies);
        // Draws synchronously only if a render is already requested. With non-empty dies,
        // CenterViewOnDies has just set that flag.
        ctrl.PerformRender();
    }

    private void Die_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null)
        {
            // Only changes to position, bin or status names repaint; changes to any other property
            // of a die do not.
            switch (e.PropertyName)
            {
                case "X":
                case "Y":
                case "BinCode":
                case "Status":
                case "Row":
                case "Col":
                    RequestRender();
                    break;
            }
        }
    }

    private void Dies_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var old in e.OldItems)
            {
                if (old is INotifyPropertyChanged npc)
                {
                    // The weak event manager keeps die items from holding the panel alive; an
                    // empty property name subscribes to every property change.
                    PropertyChangedEventManager.RemoveHandler(npc, Die_PropertyChanged, string.Empty);
                }
            }
        }

        if (e.NewItems != null)
        {
            foreach (var neo in e.NewItems)
            {
                if (neo is INotifyPropertyChanged npc)
                {
                    PropertyChangedEventManager.AddHandler(npc, Die_PropertyChanged, string.Empty);
                }
            }
        }

        // Repaints after any add, remove, move or reset, even when no item carried handlers.
        RequestRender();
    }

    private void AttachItemHandlers(IEnumerable<IDieInfo> dies)
    {
        foreach (var item in dies)
        {
            if (item is INotifyPropertyChanged npc)
            {
                PropertyChangedEventManager.AddHandler(npc, Die_PropertyChanged, string.Empty);
            }
        }
    }

    private void DetachItemHandlers(IEnumerable<IDieInfo> dies)
    {
        foreach (var item in dies)
        {
            if (item is INotifyPropertyChanged npc)
            {
                PropertyChangedEventManager.RemoveHandler(npc, Die_PropertyChanged, string.Empty);
            }
        }
    }


    private static void OnDieSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (FastWaferPanel)d;
        ctrl.RequestRender();
    }

    // ------------------ coordinate helpers ------------------
    /// <summary>
    /// 将 pos 转换为逻辑坐标
    /// </summary>
    public Point PixelToLogic(Point p)
    {
        // pixel to logical
        var lx = (p.X - Offset.X) / Scale;
        // Example: Offset (50, 20), Scale 2, DieWidth 10 and pixel (130, 70) give lx 40 and ly 25,
        // so cell (4, 2). In math mode Y is Floor(-2.5) = -3, the row spanning world 20 to 30.
        var ly = (p.Y - Offset.Y) / Scale;
        var x = (int)Math.Floor(lx / DieWidth);
        var y = UseMathCoordinate ? (int)Math.Floor(-ly / DieHeight) : (int)Math.Floor(ly / DieHeight);

        return new Point(x, y);
    }

    private record struct IntRect(int X, int Y, int Width, int Height);

    // 将像素矩形 pixelRect 转换为逻辑矩形（返回逻辑坐标的矩形）
    private IntRect PixelRectToLogicRect(Rect pixelRect)
    {
        // 规范化为正向矩形（左上角 <-> 右下角）
        var r = pixelRect;
        // Negative sizes are flipped by moving the origin, so the rectangle's Left and Top are
        // always its smallest pixel coordinates.
        if (r.Width < 0)
        {
            r.X += r.Width;
            r.Width = -r.Width;
        }

        if (r.Height < 0)
        {
            r.Y += r.Height;
            r.Height = -r.Height;
        }

        // 像素矩形的四个角点转换为逻辑坐标
        var topLeftLog = PixelToLogic(new Point(r.Left, r.Top));
        var bottomRightLog = PixelToLogic(new Point(r.Right, r.Bottom));

        // 逻辑坐标中，可能 topLeftLog.Y 和 bottomRightLog.Y 顺序不同（若坐标系 Y 向下）
        // 我们需要按 x 和 y 的数值排序以得到包含范围
        int minX = (int)Math.Min(topLeftLog.X, bottomRightLog.X);
        // In math mode the top pixel edge maps to the larger Y, so the minimum and absolute span
        // sort the corners whichever way the axis runs.
        int minY = (int)Math.Min(topLeftLog.Y, bottomRightLog.Y);
        // The span between corner cells plus one. For example, corners at x 3 and x 5 give
        // Width 3.
        int width = (int)Math.Abs(bottomRightLog.X - topLeftLog.X) + 1;
        int height = (int)Math.Abs(bottomRightLog.Y - topLeftLog.Y) + 1;

        // 返回逻辑矩形
        return new IntRect(minX, minY, width, height);
    }


    // ------------------ fit & center ------------------
    public void FitToWindow(IEnumerable<IDieInfo> dies)
    {
        // Sets Scale so the bounding box of the dies fills 90% of the panel on its tighter axis,
        // then centres it. For example, 50 columns of width 10 make 500 world units, and a 1000 px
        // wide panel gives scaleX 1.8. The result is not clamped to the wheel's 0.15 to 50 range.
        dies ??= _cachedDies;
        var list = dies?.ToList();
        if (list == null || list.Count == 0) return;
        var xmin = list.Min(d => d.X);
        var xmax = list.Max(d => d.X);
        var ymin = list.Min(d => d.Y);
        var ymax = list.Max(d => d.Y);
        double wPix = (xmax - xmin + 1) * DieWidth;
        double hPix = (ymax - ymin + 1) * DieHeight;
        // Before layout ActualWidth and ActualHeight are 0, so nothing changes and no render is
        // requested here.
        if (ActualWidth > 0 && ActualHeight > 0)
        {
            double marginFactor = 0.90;
            double scaleX = (ActualWidth / wPix) * marginFactor;
            double scaleY = (ActualHeight / hPix) * marginFactor;
            Scale = Math.Min(scaleX, scaleY);
            CenterViewOnDies(dies);
        }
    }

    public void CenterViewOnDies(IEnumerable<IDieInfo> dies)
    {
        // Centres on the average of die centres, not the middle of the bounding box. For example,
        // dies at X 0 and 2 with DieWidth 10 have centres 5 and 25, so avgX is 15. On a 400 px
        // panel at Scale 2 that gives Offset.X 200 - 30 = 170.
        dies ??= _cachedDies;
        var list = dies?.ToList();
        if (list == null || list.Count == 0) return;
        double avgX = list.Average(d => (d.X + 0.5) * DieWidth);
        double avgY = UseMathCoordinate
            ? list.Average(d => -(d.Y + 0.5) * DieHeight)
            : list.Average(d => (d.Y + 0.5) * DieHeight);
        double vx = ActualWidth / 2.0;
        double vy = ActualHeight / 2.0;
        Offset = new Point(vx - avgX * Scale, vy - avgY * Scale);
        RequestRender();
    }

    private void ShowContextMenuAt()
    {
        // Reuses an existing menu once it holds the centring item. Otherwise it appends the four
        // items to the element's own menu, or to a new one, and stores that menu as ContextMenu.
        var menu = ContextMenu ?? new ContextMenu();

        // The centring item's header text marks a menu this method already built, so the items are
        // not added twice.
        bool menuBuilt = menu.Items
            .OfType<MenuItem>()
            .Any(item => item.Header?.ToString() == "居中显示");
        if (menuBuilt)
        {
            menu.PlacementTarget = this;
            menu.IsOpen = true;
            return;
        }

        var centerItem = new MenuItem { Header = "居中显示" };
        centerItem.Icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Text = "\uE1D8", // 目标图标
            FontSize = 14
        };
        centerItem.Click += (_, _) => CenterViewOnDies(_cachedDies);
        menu.Items.Add(centerItem);

        var fitItem = new MenuItem { Header = "适应窗体" };
        fitItem.Icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Text = "\uE9A6", // 目标图标
            FontSize = 14
        };
        fitItem.Click += (_, _) => FitToWindow(_cachedDies);
        menu.Items.Add(fitItem);

        var spanSelectItem = new MenuItem { Header = "选择范围..." };
        spanSelectItem.Icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Text = "\uE7C8", // 目标图标
            FontSize = 14
        };
        spanSelectItem.Click += (_, _) =>
        {
            var dlg = new BitMap.InputRangeXy(24, 10)
            {
                Owner = Application.Current.MainWindow
            };
            if (Application.Current.MainWindow != null)
                dlg.Background = Application.Current.MainWindow.Background;
            if (dlg.ShowDialog() == true)
            {
                var cols = dlg.ColValue;
                var rows = dlg.RowValue;
                // Builds rows x cols probes going up in X and Y from one selected die; with
                // several selected it is an arbitrary one. For example, from (3, 4) with rows 2
                // and cols 3 the probes cover X 3 to 5 and Y 4 to 5. With no selection the list
                // stays empty, and SetSelectedDies clears the selection.
                var first = _selected?.FirstOrDefault();
                var newDies = new List<IDieInfo>();

                if (first != null)
                {
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            var probe = new DieInfo
                            {
                                X = first.X + c,
                                Y = first.Y + r
                            };
                            newDies.Add(probe);
                        }
                    }
                }

                SetSelectedDies(newDies);
            }
        };
        menu.Items.Add(spanSelectItem);

        // The check state is read from IsTrack only when the item is built; the menu is reused
        // later, so outside changes to IsTrack do not update the item.
        var trackItem = new MenuItem { Header = "启动跟踪", IsCheckable = true, IsChecked = IsTrack };
        trackItem.Click += (sender, e) =>
        {
            if (sender is MenuItem menuItem)
            {

                if (menuItem.IsChecked)
                {
                    menuItem.Header = "禁用跟踪";
                    IsTrack = true;
                }
                else
                {
                    menuItem.Header = "启动跟踪";
                    IsTrack = false;
                }
            }
        };
        menu.Items.Add(trackItem);

        menu.PlacementTarget = this;
        menu.IsOpen = true;

        if (ContextMenu == null) ContextMenu = menu;
    }

    // ------------------ API: selection ------------------

    public IReadOnlyCollection<IDieInfo> GetSelectedDies() => _selected.ToArray();

    /// <summary>
    /// A synchronous redraw, which does nothing unless a render has been requested.
    /// </summary>
    public void Render()
    {
        PerformRender();
    }

    private void UpdateToolTipPosition(Point position)
    {
        if (_toolTip != null)
        {
            // 设置相对父控件的偏移
            _toolTip.PlacementRectangle = new Rect(
                position.X + 20,
                position.Y + 25,
                0,
                0
            );
        }
    }

    /// <summary>
    /// Pushes the current selection out as an array snapshot: both properties through
    /// SetCurrentValue, so bindings stay in place, then the SelectionChanged event and a repaint.
    /// </summary>
    private void NotifySelectionChanged()
    {
        var arr = _selected.ToArray();

        if (arr is not null)
        {
            SetCurrentValue(SelectedDiesProperty, arr);
            SetCurrentValue(SelectedDieProperty, arr.FirstOrDefault());
            this.SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(arr));
            RequestRender();
        }
    }

    /// <summary>
    /// Matches inputs to dies in Dies by X and Y, so callers can pass new objects such as the range
    /// probes and the panel's own die objects end up selected. Duplicate coordinates collapse into
    /// one. SelectionChanged is raised only when something was found.
    /// </summary>
    public void SetSelectedDies(ICollection<IDieInfo> dies)
    {
        _selected.Clear();
        if (dies == null || dies.Count == 0 || Dies == null)
        {
            SetCurrentValue(SelectedDiesProperty, Array.Empty<IDieInfo>());
            SetCurrentValue(SelectedDieProperty, null);
            return;
        }

        foreach (var input in dies)
        {
            if (input == null)
                continue;

            // A linear search per input, taking the first die at that position.
            var found = Dies.FirstOrDefault(d => d != null && d.X == input.X && d.Y == input.Y);
            if (found != null)
            {
                _selected.Add(found);
            }
        }

        if (_selected.Count > 0)
        {
            var resultArray = _selected.ToArray();
            SetCurrentValue(SelectedDiesProperty, resultArray);
            SetCurrentValue(SelectedDieProperty, resultArray.First());
            this.SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(resultArray));
        }
        else
        {
            SetCurrentValue(SelectedDiesProperty, Array.Empty<IDieInfo>());
            SetCurrentValue(SelectedDieProperty, null);
        }

        RequestRender();
    }


    /// <summary>
    /// Formats a solid brush as #AARRGGBB; for example, opaque red gives #FFFF0000. Other brushes
    /// use their ToString, and null gives "null".
    /// </summary>
    private static string BrushToHex(Brush b)
    {
        if (b is SolidColorBrush scb)
        {
            var c = scb.Color;
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        return b?.ToString() ?? "null";
    }

    /// <summary>
    /// A size change alters the culling rectangle and the legend's right-edge position, so every
    /// layer is redrawn.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // 尺寸变化时请求重绘
        RequestRender();
    }

    /// <summary>
    /// All drawing lives in the child visuals, so nothing is added here beyond the base call.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
    }
}
