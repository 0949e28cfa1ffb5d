// Stand-in for the WriteableBitmapEx package, which the registry does not serve. It holds only the
// members that FastWaferPanel's flash mode calls, written from those callers: a Pbgra32 bitmap,
// its write lock, solid fills, outlines and text, all clipped to the bitmap. Nothing here needs
// the UI thread, so it runs on the pool thread that made the bitmap.
using System;

namespace System.Windows.Media.Imaging
{
    public static class BitmapFactory
    {
        /// <summary>
        /// A Pbgra32 bitmap at 96 dpi.
        /// </summary>
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
            => new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
    }

    /// <summary>
    /// Keeps the bitmap locked for writing; disposing it marks the whole bitmap dirty and unlocks it.
    /// </summary>
    public sealed class BitmapContext : IDisposable
    {
        private readonly WriteableBitmap _bitmap;

        internal BitmapContext(WriteableBitmap bitmap)
        {
            _bitmap = bitmap;
            _bitmap.Lock();
        }

        public void Dispose()
        {
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
            _bitmap.Unlock();
        }
    }

    public static class WriteableBitmapExtensions
    {
        public static BitmapContext GetBitmapContext(this WriteableBitmap bmp) => new BitmapContext(bmp);

        public static void Clear(this WriteableBitmap bmp, Color color)
            => Fill(bmp, 0, 0, bmp.PixelWidth, bmp.PixelHeight, ToPbgra(color));

        /// <summary>
        /// x2 and y2 are exclusive.
        /// </summary>
        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
            => Fill(bmp, x1, y1, x2, y2, ToPbgra(color));

        /// <summary>
        /// A one-pixel outline inside the box that FillRectangle would fill.
        /// </summary>
        public static void DrawRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int c = ToPbgra(color);
            Fill(bmp, x1, y1, x2, y1 + 1, c);
            Fill(bmp, x1, y2 - 1, x2, y2, c);
            Fill(bmp, x1, y1, x1 + 1, y2, c);
            Fill(bmp, x2 - 1, y1, x2, y2, c);
        }

        /// <summary>
        /// Draws the text in the given colour at (x, y), blending its coverage over what is there.
        /// The coverage is the alpha of the text rendered off-screen.
        /// </summary>
        public static unsafe void DrawText(this WriteableBitmap bmp, FormattedText text, int x, int y, Color color)
        {
            int w = (int)Math.Ceiling(text.WidthIncludingTrailingWhitespace);
            int h = (int)Math.Ceiling(text.Height);
            if (w <= 0 || h <= 0) return;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawText(text, new Point(0, 0));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var coverage = new int[w * h];
            rtb.CopyPixels(coverage, w * 4, 0);

            int* back = (int*)bmp.BackBuffer;
            int stride = bmp.BackBufferStride / 4;
            for (int row = Math.Max(0, -y); row < h && y + row < bmp.PixelHeight; row++)
            {
                for (int col = Math.Max(0, -x); col < w && x + col < bmp.PixelWidth; col++)
                {
                    // Source alpha is the text's coverage times the colour's own alpha.
                    int a = (int)((uint)coverage[row * w + col] >> 24) * color.A / 255;
                    if (a == 0) continue;
                    int* p = back + (y + row) * stride + x + col;
                    uint d = (uint)*p;
                    int inv = 255 - a;
                    uint outA = (uint)(a + (int)(d >> 24) * inv / 255);
                    uint outR = (uint)(color.R * a / 255 + (int)((d >> 16) & 0xFF) * inv / 255);
                    uint outG = (uint)(color.G * a / 255 + (int)((d >> 8) & 0xFF) * inv / 255);
                    uint outB = (uint)(color.B * a / 255 + (int)(d & 0xFF) * inv / 255);
                    *p = (int)((outA << 24) | (outR << 16) | (outG << 8) | outB);
                }
            }
        }

        /// <summary>
        /// Pbgra32 stores each channel already multiplied by alpha.
        /// </summary>
        private static int ToPbgra(Color c)
            => (c.A << 24) | (c.R * c.A / 255 << 16) | (c.G * c.A / 255 << 8) | (c.B * c.A / 255);

        private static unsafe void Fill(WriteableBitmap bmp, int x1, int y1, int x2, int y2, int pixel)
        {
            x1 = Math.Max(x1, 0);
            y1 = Math.Max(y1, 0);
            x2 = Math.Min(x2, bmp.PixelWidth);
            y2 = Math.Min(y2, bmp.PixelHeight);
            if (x1 >= x2 || y1 >= y2) return;

            int* back = (int*)bmp.BackBuffer;
            int stride = bmp.BackBufferStride / 4;
            for (int y = y1; y < y2; y++)
                new Span<int>(back + y * stride + x1, x2 - x1).Fill(pixel);
        }
    }
}
