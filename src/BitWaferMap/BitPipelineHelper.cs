/*
 * Connects an image viewer to frames that another process publishes in a named memory-mapped file,
 * keeping one context per viewer in a concurrent dictionary. DoBitPipe stores a new context and
 * starts an async loop that tries to open the map every 500 ms until it opens, is cancelled or
 * access is denied. Once the map is open, a DispatcherTimer polls the 32-byte header every 30 ms.
 * When the frame id changes and the header passes its checks, the tick copies the frame slot, runs
 * the builder's pre-buffer steps off the UI thread, writes a WriteableBitmap, runs post-bitmap
 * steps and updates the viewer and histogram. A disposed map during rendering restarts the connect
 * loop on the same context. StopBitPipe, StopAll and the Unloaded handler all release resources
 * through CleanupContext.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace BitWaferMap
{
    /// <summary>
    /// BitPipe 辅助类，提供扩展方法用于连接和管理 BitPipe 视频流
    /// </summary>
    public static class BitPipelineHelper
    {
        /// <summary>
        /// 内存映射文件头部（共32字节）：
        /// - Width (4字节)
        /// - Height (4字节)
        /// - Stride (4字节)
        /// - Length (4字节)
        /// - FrameId (4字节)
        /// - BufferIndex (4字节)
        /// - PixelFormat (4字节) - 0=RGB24, 1=Gray8
        /// - Reserved (4字节)
        /// </summary>
        private const int HEADER_WIDTH = 0;
        /// <summary>
        /// Each header field is an Int32 read at a fixed byte offset from the start of the map.
        /// </summary>
        private const int HEADER_HEIGHT = 4;
        private const int HEADER_STRIDE = 8;
        private const int HEADER_LENGTH = 12;
        private const int HEADER_FRAMEID = 16;
        private const int HEADER_BUFFERINDEX = 20;
        private const int HEADER_PIXELFORMAT = 24;
        /// <summary>
        /// Frame slots follow the header, and slot n begins at HEADER_SIZE + n * Length, so with
        /// Length 1000 slot 2 starts at byte 2032.
        /// </summary>
        private const int HEADER_SIZE = 32;
        
        private const int RETRY_INTERVAL_MS = 500;  // 连接重试间隔
        private const int MAX_RETRY_COUNT = 0;       // 无限等待（0表示无限）
        private const int RENDER_INTERVAL_MS = 30;   // 渲染帧率 ~33fps

        // 支持多实例的上下文管理
        private static readonly ConcurrentDictionary<ImageViewer, PipelineContext> _contexts = new();

        /// <summary>
        /// 管道执行上下文
        /// </summary>
        private class PipelineContext
        {
            public MemoryMappedFile? Mmf { get; set; }
            public MemoryMappedViewAccessor? Accessor { get; set; }
            public WriteableBitmap? WriteableBitmap { get; set; }
            public DispatcherTimer? RenderTimer { get; set; }
            public CancellationTokenSource? CancellationTokenSource { get; set; }
            public ImageViewer ImageViewer { get; }
            public string MapName { get; }
            /// <summary>
            /// Starts at -1 so that the first non-negative frame id the producer writes counts as a
            /// new frame.
            /// </summary>
            public int LastFrameId { get; set; } = -1;
            public int LastWidth { get; set; }
            public int LastHeight { get; set; }
            /// <summary>
            /// Starts at -1 so the first frame's format never matches; the bitmap is also rebuilt
            /// while WriteableBitmap is still null.
            /// </summary>
            public int LastPixelFormat { get; set; } = -1;
            public bool IsConnected { get; set; } = false;
            /// <summary>
            /// A public field, not a property, so Interlocked can take it by ref; it is 1 while a
            /// tick is rendering a frame and 0 otherwise.
            /// </summary>
            public int IsProcessing = 0;
            /// <summary>
            /// The builder returned to the caller; the render tick reads its steps and histogram
            /// data on every frame, so steps added after DoBitPipe returns still apply.
            /// </summary>
            public BitmapPipelineBuilder? Pipeline { get; set; }

            public PipelineContext(ImageViewer imageViewer, string mapName)
            {
                ImageViewer = imageViewer;
                MapName = mapName;
            }
        }

        /// <summary>
        /// 启动 BitPipe 连接到指定的 MemoryMap 数据源
        /// </summary>
        /// <param name="imageViewer">ImageViewer 实例</param>
        /// <param name="mapName">内存映射文件名称，如 "SORT_MAP_CORE_0"</param>
        /// <param name="onConnected">连接成功时的回调</param>
        /// <param name="onDisconnected">连接断开时的回调</param>
        /// <returns>返回 BitmapPipelineBuilder 流式构造器（支持链式调用）</returns>
        public static BitmapPipelineBuilder DoBitPipe(
            this ImageViewer imageViewer,
            string mapName,
            Action? onConnected = null,
            Action? onDisconnected = null)
        {
            // Any failure while setting up is written to the console and then rethrown to the
            // caller.
            try
            {
                // 如果该 ImageViewer 已有连接上下文,先清理
                if (_contexts.TryGetValue(imageViewer, out var oldContext))
                {
                    CleanupContext(oldContext);
                    _contexts.TryRemove(imageViewer, out _);
                }

                var pipeline = new BitmapPipelineBuilder();  // 创建 Pipeline 实例
                var context = new PipelineContext(imageViewer, mapName)
                {
                    CancellationTokenSource = new CancellationTokenSource(),
                    Pipeline = pipeline
                };

                // Stored before the connect loop starts, so the loop's final TryRemove can find
                // this exact entry.
                _contexts[imageViewer] = context;
                // 启动异步连接和渲染
                _ = ConnectAndRenderAsync(context, onConnected, onDisconnected);

                // 订阅控件卸载事件,确保自动清理
                if (imageViewer is FrameworkElement fe)
                {
                    // When the control unloads, the handler routes to StopBitPipe, which removes
                    // the entry and this subscription.
                    fe.Unloaded += OnImageViewerUnloaded;
                }

                // Returned before any connection exists; the connect loop keeps running in the
                // background.
                return pipeline;  // 返回 Pipeline 支持链式调用
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// 异步连接到内存映射文件并启动渲染
        /// </summary>
        private static async Task ConnectAndRenderAsync(
            PipelineContext context,
            Action? onConnected,
            Action? onDisconnected)
        {
            // Captured once; HandleConnectionLost reuses the same CancellationTokenSource, so one
            // cancel from CleanupContext stops both the loop and any later reconnect.
            var ct = context.CancellationTokenSource!.Token;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();

                    // 尝试连接到内存映射文件
                    // OpenExisting throws FileNotFoundException until the producer creates the
                    // map; that case is retried quietly.
                    context.Mmf = await Task.Run(() => 
                        MemoryMappedFile.OpenExisting(context.MapName), ct);

                    // The default view covers the whole map from offset 0, so the header and the
                    // frame slots are read with absolute offsets.
                    context.Accessor = context.Mmf.CreateViewAccessor();
                    // Setting this before the loop ends is what makes the check after the loop
                    // start the render timer.
                    context.IsConnected = true;

                    // 通知连接成功
                    await InvokeOnUiThread(context.ImageViewer, () => onConnected?.Invoke());

                    // The loop exits only on success, on denied access or on cancellation; every
                    // other failure waits and retries without limit.
                    break; // 连接成功,退出重试循环
                }
                catch (ObjectDisposedException)
                {
                    // 此时内存映射文件可能已经被关闭,无需处理
                }
                catch (UnauthorizedAccessException)
                {
                    // Denied access is not retried; IsConnected stays false, so the context is
                    // cleaned up and removed after the loop.
                    await ReportErrorAsync(context.ImageViewer, "内存映射文件访问被拒绝");
                    break;
                }
                catch (FileNotFoundException)
                {
                    // 文件未找到，继续等待（不打印日志）
                }
                catch (OperationCanceledException)
                {
                    // Raised by ThrowIfCancellationRequested or by the cancelled Task.Run, and
                    // this ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and then retried after the normal delay.
                    Debug.WriteLine($"[BitPipe] Connect error: {ex.Message}");
                }

                // 等待重试
                try
                {
                    // The delay takes the token, so a stop issued during the wait ends the loop at
                    // once instead of after 500 ms.
                    await Task.Delay(RETRY_INTERVAL_MS, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // 启动渲染定时器
            if (context.IsConnected && !ct.IsCancellationRequested)
            {
                // Reached only with an open accessor and a live token; otherwise the context is
                // released below.
                StartRenderTimer(context);
            }
            else
            {
                // 连接失败或已取消，清理上下文
                // A map that was opened while a stop was under way is released here too.
                CleanupContext(context);
                // Only this context's own entry is removed; a newer DoBitPipe for the same viewer
                // keeps its entry.
                _contexts.TryRemove(new KeyValuePair<ImageViewer, PipelineContext>(context.ImageViewer, context));
            }
        }

        /// <summary>
        /// 启动渲染定时器
        /// </summary>
        private static void StartRenderTimer(PipelineContext context)
        {
            // WPF DispatcherTimer 在主线程（UI Dispatcher）上触发，无需锁
            // 采用静态方法 + Tag 传参防止控件被强引用
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(RENDER_INTERVAL_MS),
                Tag = context
            };

            // The handler is static and finds its context through the Tag, so CleanupContext can
            // detach it by method reference.
            timer.Tick += RenderTimer_Tick;
            timer.Start();

            // Kept so CleanupContext and HandleConnectionLost can stop this timer.
            context.RenderTimer = timer;
        }

        /// <summary>
        /// 渲染定时器回调（静态方法，防止捕获控件导致内存泄漏）
        /// </summary>
        private static async void RenderTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // CleanupContext sets the Tag to null, so a tick that is already queued after
                // cleanup returns here.
                if (sender is not DispatcherTimer { Tag: PipelineContext context })
                    return;

                // A map being reconnected has IsConnected false and Accessor null, so ticks in
                // that window do nothing.
                if (!context.IsConnected || context.Accessor == null)
                    return;

                // CAS 门控：若上一帧未完成则直接跳过本帧，消除同一控件内的积压
                if (Interlocked.CompareExchange(ref context.IsProcessing, 1, 0) != 0)
                    return;

                try
                {
                    var accessor = context.Accessor;

                    // 检查是否有新帧
                    int frameId = accessor.ReadInt32(HEADER_FRAMEID);
                    // The same id as the last handled frame means the producer has written nothing
                    // new.
                    if (frameId == context.LastFrameId)
                        return;

                    // Recorded before validation, so a frame that fails any check below is not
                    // attempted again on the next tick.
                    context.LastFrameId = frameId;

                    // 读取帧信息（带并发检查）
                    int frameId1 = accessor.ReadInt32(HEADER_FRAMEID);
                    // These reads are not atomic as a group; the second frame-id read below
                    // detects a frame published between them.
                    int width = accessor.ReadInt32(HEADER_WIDTH);
                    int height = accessor.ReadInt32(HEADER_HEIGHT);
                    int stride = accessor.ReadInt32(HEADER_STRIDE);
                    int length = accessor.ReadInt32(HEADER_LENGTH);
                    int bufferIndex = accessor.ReadInt32(HEADER_BUFFERINDEX);
                    int pixelFormat = accessor.ReadInt32(HEADER_PIXELFORMAT);

                    // 校验像素格式有效性
                    if (pixelFormat != 0 && pixelFormat != 1)
                        pixelFormat = 0; // 默认 RGB24

                    // If the id changed during the reads, the frame is skipped; LastFrameId still
                    // holds the older id, so the next tick treats the newer one as new.
                    int frameId2 = accessor.ReadInt32(HEADER_FRAMEID);
                    if (frameId1 != frameId2)
                        return; // 数据不一致，跳过此帧

                    // 校验帧尺寸与缓冲区范围，超出映射区域的帧直接跳过
                    if (width <= 0 || height <= 0 || stride <= 0 || length <= 0 || bufferIndex < 0)
                        return;

                    int bytesPerPixel = pixelFormat == 0 ? 3 : 1;
                    // A row must fit in the stride and all rows must fit in the slot: RGB24 at
                    // width 100 needs a stride of at least 300, and height 50 then needs a length
                    // of at least 15000. The long casts keep the products from overflowing int.
                    if ((long)width * bytesPerPixel > stride || (long)stride * height > length)
                        return;

                    // For example, bufferIndex 1 with length 15000 gives offset 15032, so the slot
                    // needs a capacity of at least 30032.
                    long offset = HEADER_SIZE + (long)bufferIndex * length;
                    if (offset + length > accessor.Capacity)
                        return;

                    // 创建或重建 WriteableBitmap
                    bool isNewBitmap = false;
                    // The bitmap is reused across frames and replaced only when size or format
                    // changes, which is also when the viewer must be given the new one.
                    if (context.WriteableBitmap == null ||
                        width != context.LastWidth ||
                        height != context.LastHeight ||
                        pixelFormat != context.LastPixelFormat)
                    {
                        // Format 0 is written as Bgr24, so each pixel's three bytes are placed in
                        // blue, green, red order.
                        PixelFormat wpfFormat = pixelFormat == 0 
                            ? PixelFormats.Bgr24 
                            : PixelFormats.Gray8;

                        context.WriteableBitmap = new WriteableBitmap(
                            width, height,
                            96, 96,
                            wpfFormat,
                            null);

                        context.LastWidth = width;
                        context.LastHeight = height;
                        context.LastPixelFormat = pixelFormat;
                        // Only a replaced bitmap is passed to SetImage; a reused one updates in
                        // place through WritePixels.
                        isNewBitmap = true;
                    }

                    // 读取数据到 byte[] 数组序列
                    var bitmap = context.WriteableBitmap!;
                    
                    // 直接读取到 byte[] 数组
                    byte[] buffer = new byte[length];
                    // A fresh array is filled on every frame, so pre-buffer steps can modify it
                    // without writing into the shared map.
                    accessor.ReadArray(offset, buffer, 0, length);

                    // 执行 PreBuffer 管道(在后台线程处理 byte[] 数组)
                    var pipeline = context.Pipeline;
                    // Comes from the bitmap's format: 3 for Bgr24 and 1 for Gray8, matching the
                    // bytesPerPixel used in the bounds check.
                    int bpp = bitmap.Format.BitsPerPixel / 8;
                    // Pre-buffer steps run on a thread-pool thread; while awaiting, the
                    // IsProcessing gate makes further ticks return, so frames are dropped rather
                    // than queued.
                    if (pipeline != null && pipeline._preSteps.Count > 0)
                    {
                        await Task.Run(() =>
                        {
                            pipeline.ExecutePreBuffer(buffer, width, height, stride, bpp);
                        });
                    }

                    // 写入处理后的数据到 WriteableBitmap
                    bitmap.WritePixels(
                        new Int32Rect(0, 0, width, height),
                        buffer,  // 直接从 byte[] 数组写入
                        stride,
                        0);

                    // 执行 PostBitmap 管道
                    pipeline?.ExecutePostBitmap(bitmap);

                    // 更新 UI - 确保在 UI 线程执行
                    if (isNewBitmap)
                    {
                        // 新建的 Bitmap 需要调用 SetImage
                        context.ImageViewer.SetImage(bitmap);
                    }

                    // 【直方图】仅在二值化模式下更新直方图
                    if (pipeline != null && pipeline.BinarizationEnabled &&
                        pipeline.HistogramBins != null)
                    {
                        // The histogram is drawn only when binarization is on and bins exist; in
                        // every other case it is hidden on each rendered frame.
                        context.ImageViewer.DrawHistogram(
                            pipeline.HistogramBins,
                            pipeline.HistogramLow,
                            pipeline.HistogramHigh);
                    }
                    else
                    {
                        // Runs for every rendered frame without histogram data, so turning
                        // binarization off hides the histogram on the next frame.
                        context.ImageViewer.HideHistogram();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // 内存映射文件已释放，触发重连
                    HandleConnectionLost(context);
                }
                catch (Exception ex)
                {
                    // Any other render error drops this frame only; the timer keeps running and
                    // the next new frame id is tried.
                    Debug.WriteLine($"[BitPipe] Render error: {ex.Message}");
                }
                finally
                {
                    // 无论成功/失败/早退，都要释放门控，允许下一帧处理
                    Interlocked.Exchange(ref context.IsProcessing, 0);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// 处理连接丢失
        /// </summary>
        private static void HandleConnectionLost(PipelineContext context)
        {
            // Cleared first, so ticks that still arrive return at the connection check.
            context.IsConnected = false;
            
            _ = InvokeOnUiThread(context.ImageViewer, () =>
            {
                context.ImageViewer.Dispatcher.Invoke(() =>
                {
                });
            });

            // 清理旧资源
            context.Accessor?.Dispose();
            // The context and its CancellationTokenSource are reused; the old timer is stopped,
            // and the reconnect loop sets a new Mmf and Accessor and then starts another one.
            context.RenderTimer?.Stop();
            // The view is disposed before the map that backs it, matching the order used in
            // CleanupContext.
            context.Mmf?.Dispose();
            context.Accessor = null;
            // Nulled before the reconnect loop starts; that loop receives no callbacks, so
            // onConnected does not fire again on reconnect.
            context.Mmf = null;

            // 重新连接
            _ = ConnectAndRenderAsync(context, null, null);
        }

        /// <summary>
        /// 停止 BitPipe 渲染循环并释放内存映射文件
        /// </summary>
        public static void StopBitPipe(this ImageViewer imageViewer)
        {
            // TryRemove makes a second stop for the same viewer do nothing.
            if (_contexts.TryRemove(imageViewer, out var context))
            {
                CleanupContext(context);
                
                // 取消事件订阅
                if (imageViewer is FrameworkElement fe)
                {
                    // Detached only when a context existed; removing a handler that is not
                    // attached does nothing.
                    fe.Unloaded -= OnImageViewerUnloaded;
                }
            }
        }

        /// <summary>
        /// 停止所有 BitPipe 实例
        /// </summary>
        public static void StopAll()
        {
            // Works on a copy of the values so cleanup does not iterate the live dictionary, then
            // empties it.
            foreach (var context in _contexts.Values.ToList())
            {
                CleanupContext(context);
            }
            _contexts.Clear();
        }

        /// <summary>
        /// 检查 BitPipe 是否已连接
        /// </summary>
        public static bool IsConnected(this ImageViewer imageViewer)
        {
            // False while the connect loop is still retrying, after a lost connection, and for
            // viewers without a context.
            return _contexts.TryGetValue(imageViewer, out var context) && context.IsConnected;
        }

        // ==================== 私有辅助方法 ====================

        /// <summary>
        /// 清理管道上下文资源
        /// </summary>
        private static void CleanupContext(PipelineContext context)
        {
            // 安全地取消和释放 CancellationTokenSource
            var cts = context.CancellationTokenSource;
            // Cancelled first, so a connect loop waiting in Task.Delay or Task.Run exits and never
            // starts a timer for this context.
            if (cts != null)
            {
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // CancellationTokenSource 可能已被释放，忽略此异常
                }
                catch (AggregateException)
                {
                    // 忽略可能的聚合异常
                }
                
                try
                {
                    cts.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // 忽略重复释放的异常
                }
                
                // Nulled so that a second cleanup of the same context skips the cancel and the
                // dispose.
                context.CancellationTokenSource = null;
            }

            // 安全地停止和释放定时器
            if (context.RenderTimer != null)
            {
                try
                {
                    // Stopping here keeps the dispatcher from raising further ticks for this
                    // context.
                    context.RenderTimer.Stop();
                    // 解除事件订阅，防止内存泄漏
                    context.RenderTimer.Tick -= RenderTimer_Tick;
                }
                catch
                {
                    // 忽略任何定时器清理异常
                }
                // 清除 Tag 引用，防止持有 context 的强引用链
                context.RenderTimer.Tag = null;
            }

            // 安全地释放内存映射资源
            try
            {
                // Disposal errors are swallowed so the fields below are still reset.
                context.Accessor?.Dispose();
                context.Mmf?.Dispose();
            }
            catch
            {
                // 忽略任何资源释放异常
            }
            
            context.Accessor = null;
            context.Mmf = null;
            // With IsConnected false and no accessor, any tick that still runs returns before it
            // reads the map.
            context.IsConnected = false;
        }

        /// <summary>
        /// ImageViewer 卸载时自动清理资源
        /// </summary>
        private static void OnImageViewerUnloaded(object sender, RoutedEventArgs e)
        {
            // Only ImageViewer senders are handled, since the map key is the viewer itself.
            if (sender is ImageViewer imageViewer)
            {
                StopBitPipe(imageViewer);
            }
        }

        /// <summary>
        /// 报告错误给日志系统
        /// </summary>
        private static async Task ReportErrorAsync(ImageViewer imageViewer, string message)
        {
            // The message only goes to Debug output; marshalling it to the UI thread keeps it in
            // order with other UI callbacks.
            await InvokeOnUiThread(imageViewer, () =>
            {
                Debug.WriteLine($"[BitPipe] Error: {message}");
            });
        }

        /// <summary>
        /// 在 UI 线程上执行操作(如果当前不在 UI 线程)
        /// </summary>
        private static Task InvokeOnUiThread(ImageViewer imageViewer, Action action)
        {
            // On the dispatcher thread the action runs inline and a completed task is returned;
            // elsewhere it is queued and the returned task finishes once it has run.
            if (imageViewer.Dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return imageViewer.Dispatcher.InvokeAsync(action).Task;
        }
    }
}
