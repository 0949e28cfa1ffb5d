using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace BitWaferMap
{
    /// <summary>
    /// BitPipe 帧处理管道（流式构造器）。Pre-buffer steps change a frame's bytes in place on a pool
    /// thread before they reach the bitmap; post-bitmap steps run on the UI thread after it.
    /// </summary>
    public class BitmapPipelineBuilder
    {
        /// <summary>
        /// Each step gets buffer, width, height, stride and bytes per pixel.
        /// </summary>
        internal readonly List<Action<byte[], int, int, int, int>> _preSteps = new();

        /// <summary>
        /// Created with the first post step, so the pre-buffer path never loads a WPF type.
        /// </summary>
        private List<Action<WriteableBitmap>> _postSteps;

        /// <summary>
        /// 是否启用二值化（BitPipe 据此显示直方图）
        /// </summary>
        public bool BinarizationEnabled { get; private set; }

        /// <summary>
        /// 最近一帧的灰度直方图，256 个计数
        /// </summary>
        public int[] HistogramBins { get; private set; }

        public byte HistogramLow { get; private set; }

        public byte HistogramHigh { get; private set; }

        /// <summary>
        /// 添加一个 byte[] 处理步骤（后台线程执行）
        /// </summary>
        public BitmapPipelineBuilder AddPreBuffer(Action<byte[], int, int, int, int> step)
        {
            _preSteps.Add(step);
            return this;
        }

        /// <summary>
        /// 添加一个 WriteableBitmap 处理步骤（UI 线程执行）
        /// </summary>
        public BitmapPipelineBuilder AddPostBitmap(Action<WriteableBitmap> step)
        {
            (_postSteps ??= new List<Action<WriteableBitmap>>()).Add(step);
            return this;
        }

        /// <summary>
        /// 二值化：low &lt;= 灰度 &lt;= high 的像素置 255，其余置 0，并统计每帧的直方图
        /// </summary>
        public BitmapPipelineBuilder AddBinarization(byte low, byte high)
        {
            BinarizationEnabled = true;
            HistogramLow = low;
            HistogramHigh = high;
            return AddPreBuffer((buffer, width, height, stride, bpp) =>
            {
                var bins = new int[256];
                for (int y = 0; y < height; y++)
                {
                    // Rows start every stride bytes; the padding past width * bpp is left alone.
                    int row = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        int i = row + x * bpp;
                        // RGB24 takes the mean of its three bytes as its grey level.
                        int gray = bpp == 3 ? (buffer[i] + buffer[i + 1] + buffer[i + 2]) / 3 : buffer[i];
                        bins[gray]++;
                        byte value = gray >= low && gray <= high ? (byte)255 : (byte)0;
                        for (int k = 0; k < bpp; k++)
                            buffer[i + k] = value;
                    }
                }
                HistogramBins = bins;
            });
        }

        /// <summary>
        /// 按添加顺序执行 byte[] 处理步骤
        /// </summary>
        internal void ExecutePreBuffer(byte[] buffer, int width, int height, int stride, int bpp)
        {
            foreach (var step in _preSteps)
                step(buffer, width, height, stride, bpp);
        }

        /// <summary>
        /// 按添加顺序执行 WriteableBitmap 处理步骤
        /// </summary>
        internal void ExecutePostBitmap(WriteableBitmap bitmap)
        {
            if (_postSteps == null) return;
            foreach (var step in _postSteps)
                step(bitmap);
        }
    }
}
