// Stand-in for the sorter's vision core, the program that owns the named memory map which
// BitPipelineHelper.DoBitPipe reads. It creates the map with the same 32-byte header and two
// frame buffers, and on a timer writes a generated frame into the buffer not being shown, then
// the header, FrameId last. Named maps exist only on Windows, so it runs there.
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace VisionCore
{
    public sealed class FrameProducer : IDisposable
    {
        private const int HEADER_SIZE = 32;

        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _accessor;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private readonly byte[] _frame;
        private readonly int _width, _height, _stride, _bpp, _pixelFormat;
        private int _frameId;
        private int _bufferIndex;
        private bool _disposed;

        /// <param name="mapName">内存映射文件名称，如 "SORT_MAP_CORE_0"</param>
        /// <param name="pixelFormat">0 = RGB24, 1 = Gray8</param>
        public FrameProducer(string mapName, int width = 640, int height = 480, int pixelFormat = 0, int intervalMs = 40)
        {
            _width = width;
            _height = height;
            _pixelFormat = pixelFormat;
            _bpp = pixelFormat == 0 ? 3 : 1;
            // Rows are padded to a multiple of 4 bytes.
            _stride = (width * _bpp + 3) & ~3;
            _frame = new byte[_stride * height];

            _mmf = MemoryMappedFile.CreateNew(mapName, HEADER_SIZE + 2L * _frame.Length);
            _accessor = _mmf.CreateViewAccessor();
            _bufferIndex = 1;
            _timer = new Timer(_ => WriteFrame(), null, 0, intervalMs);
        }

        private void WriteFrame()
        {
            lock (_lock)
            {
                if (_disposed) return;

                // A bright disc moving across a diagonal gradient, so every frame differs.
                int cx = (_frameId * 4) % _width, cy = _height / 2, r = _height / 5;
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        int dx = x - cx, dy = y - cy;
                        byte gray = dx * dx + dy * dy < r * r ? (byte)230 : (byte)((x + y) * 200 / (_width + _height));
                        int i = y * _stride + x * _bpp;
                        _frame[i] = gray;
                        if (_bpp == 3)
                        {
                            _frame[i + 1] = (byte)(gray * 3 / 4);
                            _frame[i + 2] = (byte)(255 - gray / 2);
                        }
                    }
                }

                // The buffer not being shown is written first, then the header, FrameId last.
                int next = 1 - _bufferIndex;
                _accessor.WriteArray(HEADER_SIZE + (long)next * _frame.Length, _frame, 0, _frame.Length);
                _accessor.Write(0, _width);
                _accessor.Write(4, _height);
                _accessor.Write(8, _stride);
                _accessor.Write(12, _frame.Length);
                _accessor.Write(20, next);
                _accessor.Write(24, _pixelFormat);
                _accessor.Write(16, ++_frameId);
                _bufferIndex = next;
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            lock (_lock)
            {
                _disposed = true;
                _accessor.Dispose();
                _mmf.Dispose();
            }
        }
    }
}
