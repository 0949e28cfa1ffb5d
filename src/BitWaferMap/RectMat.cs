/*
 * Stores a rectangle in image pixels with an optional label and outline brush. It converts
 * implicitly to and from WPF Rect, so the viewer can draw it and add drag results to its list. A
 * negative width or height makes it empty: Right and Bottom then return negative infinity and the
 * conversion yields Rect.Empty. Equality and hashing use only position and size.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BitWaferMap
{
    public class RectMat : IFormattable
    {
        private Brush _colorCode;

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Left => X;

        public double Top => Y;

        public double Right => IsEmpty ? double.NegativeInfinity : X + Width;

        public double Bottom => IsEmpty ? double.NegativeInfinity : Y + Height;

        public bool IsEmpty => Width < 0 || Height < 0;

        public string RectInfo { get; set; }

        public Brush ColorCode
        {
            get => _colorCode;
            // Assigned brushes are frozen, so they can no longer change and may be shared across
            // threads; the brush must be freezable.
            set
            {
                if (_colorCode != value)
                {
                    _colorCode = value;
                    _colorCode?.Freeze();
                }
            }
        }

        public Point TopLeft => new Point(Left, Top);

        /// <summary>
        /// 获取矩形的右上角点。
        /// </summary>
        public Point TopRight => new Point(Right, Top);

        /// <summary>
        /// 获取矩形的左下角点。
        /// </summary>
        public Point BottomLeft => new Point(Left, Bottom);

        /// <summary>
        /// 获取矩形的右下角点。
        /// </summary>
        public Point BottomRight => new Point(Right, Bottom);

        public RectMat()
        {
            // New rectangles start with a green-yellow outline.
            ColorCode = Brushes.GreenYellow;
        }

        public RectMat(double x, double y, double width, double height) : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public static implicit operator Rect(RectMat rect)
        {
            // A null RectMat converts to a zero-sized Rect at the origin, and an empty one, with a
            // negative width or height, to Rect.Empty.
            if (rect == null)
                return new Rect();
            if (rect.IsEmpty)
                return Rect.Empty;
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Builds the label from position and size with four decimals, e.g. Rect(1, 2, 3, 4) gives
        /// X=1.0000, Y=2.0000 on one line and W=3.0000, H=4.0000 on the next; the number format
        /// follows the current culture.
        /// </summary>
        public static implicit operator RectMat(Rect wpfRect)
        {
            var result = new RectMat(wpfRect.X, wpfRect.Y, wpfRect.Width, wpfRect.Height);
            result.RectInfo = $"X={wpfRect.X:F4}, Y={wpfRect.Y:F4}\r\nW={wpfRect.Width:F4}, H={wpfRect.Height:F4}";
            return result;
        }

        /// <summary>
        /// Formats each of the four numbers with the given format and provider, e.g. format F0
        /// gives RectMat: X=1, Y=2, W=3, H=4.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Without a format the numbers keep two decimals.
            format ??= "F2";
            return $"RectMat: X={X.ToString(format, formatProvider)}, Y={Y.ToString(format, formatProvider)}, W={Width.ToString(format, formatProvider)}, H={Height.ToString(format, formatProvider)}";
        }

        public override string ToString()
        {
            return $"RectMat: X={X:F4}, Y={Y:F4},\r\n W={Width:F4}, H={Height:F4}";
        }

        /// <summary>
        /// Edges count as inside; with a negative width or height no point passes.
        /// </summary>
        public bool Contains(double x, double y)
        {
            return x >= X && x <= X + Width && y >= Y && y <= Y + Height;
        }

        /// <summary>
        /// Checks only the top-left and bottom-right corners, which is enough for a rectangle of
        /// non-negative size.
        /// </summary>
        public bool Contains(RectMat rect)
        {
            return Contains(rect.X, rect.Y) && Contains(rect.X + rect.Width, rect.Y + rect.Height);
        }

        /// <summary>
        /// Label and brush are ignored, so two rectangles with equal numbers are equal whatever
        /// their text or color.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RectMat other)
            {
                return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
            }
            return false;
        }

        /// <summary>
        /// Combines the same four values that Equals compares, so equal rectangles hash alike;
        /// unchecked lets the multiplication wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + X.GetHashCode();
                hash = hash * 23 + Y.GetHashCode();
                hash = hash * 23 + Width.GetHashCode();
                hash = hash * 23 + Height.GetHashCode();
                return hash;
            }
        }
    }
}
