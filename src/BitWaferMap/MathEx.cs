/*
 * Clamps a value into [min, max]: below min gives min, above max gives max, else the value. The
 * double overload asserts in debug builds that neither bound is NaN.
 */
using System.Diagnostics;

namespace BitWaferMap
{
    public static class MathEx
    {
        public static double Clamp(double value, double min, double max)
        {
            Debug.Assert(!double.IsNaN(min));
            Debug.Assert(!double.IsNaN(max));
            return value < min ? min : value > max ? max : value;
        }

        public static T Clamp<T>(T value, T min, T max) where T : System.IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            else if (value.CompareTo(max) > 0)
                return max;
            return value;
        }
    }
}
