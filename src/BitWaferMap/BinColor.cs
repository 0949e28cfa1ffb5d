/*
 * Maps die states and bin-code strings to WPF colours and brushes for drawing a wafer map. A
 * flags-style status is turned into a list of colours by testing each known flag. One colour gives
 * a solid brush, and several give a diagonal gradient that is frozen and kept in a shared static
 * cache. String codes are looked up in a static colour table built once, and a matching table of
 * frozen solid brushes is derived from it, so the colour table has to exist before the brush table
 * is built. Blank strings map to transparent and unknown codes to gray, unless the caller supplies
 * a fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace BitWaferMap
{
    /// <summary>
    /// Extension methods that give each DieStatus value, including combinations of flags, a brush.
    /// </summary>
    public static class DieStatusExtensions
    {
        /// <summary>
        /// Cache of gradient brushes keyed by the full status value. ToBrush stores only
        /// multi-colour results here, so the one-colour solid brushes are built again on each call.
        /// </summary>
        public static readonly Dictionary<DieStatus, Brush> Brushes = new Dictionary<DieStatus, Brush>();

        public static Brush ToBrush(this DieStatus status)
        {
            // Entries are frozen when ToBrush adds them at the end of the method, so a cache hit
            // returns that same shared instance.
            if (Brushes.TryGetValue(status, out var cachedBrush))
            {
                cachedBrush.Freeze();
                return cachedBrush;
            }

            // GetColors returns at least one colour, falling back to gray when no listed flag is
            // set, so a status with none of the known flags gets a solid gray brush.
            var colors = GetColors(status);

            if (colors.Count == 0)
                return new SolidColorBrush(Colors.Transparent);

            // A single matching flag, such as GOOD alone, gives a plain solid brush that is
            // returned unfrozen and is not cached.
            if (colors.Count == 1)
                return new SolidColorBrush(colors[0]);

            // 여러 색상인 경우 그라디언트 생성
            var brush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1)
            };

            for (int i = 0; i < colors.Count; i++)
            {
                // Stops are spread evenly from 0 to 1 along the top-left to bottom-right diagonal.
                // With three colours, i = 0, 1, 2 gives offsets 0, 0.5 and 1. The divisor is at
                // least 1 here because this point is only reached with two or more colours.
                double offset = (double)i / (colors.Count - 1);
                brush.GradientStops.Add(new GradientStop(colors[i], offset));
            }
            // Freezing makes the brush immutable, so the one cached instance can be shared by
            // every die with this status and across threads.
            brush.Freeze();
            Brushes.Add(status, brush);
            return brush;
        }

        /// <summary>
        /// Builds the colour list in the fixed order of the table below. A status combining BAD and
        /// HOLD yields red then orange, so the gradient runs in table order however the flags were
        /// combined.
        /// </summary>
        private static List<Color> GetColors(DieStatus status)
        {
            var colors = new List<Color>();

            // Each row pairs one flag with its colour. A status can match several rows, because
            // HasFlag only checks that all bits of the row's flag are set in status.
            var colorMap = new[]
            {
                (DieStatus.GOOD, Color.FromRgb(0, 255, 0)),
                (DieStatus.BAD, Color.FromRgb(255, 0, 0)),
                (DieStatus.EMPTY, Color.FromRgb(245, 245, 220)),
                (DieStatus.REF, Color.FromRgb(0, 191, 255)),
                (DieStatus.IGNORE, Color.FromRgb(105, 105, 105)),
                (DieStatus.EDGE, Color.FromRgb(169, 169, 169)),
                (DieStatus.UGLY, Color.FromRgb(249, 115, 22)),
                (DieStatus.RETEST, Color.FromRgb(255, 215, 0)),
                (DieStatus.HOLD, Color.FromRgb(255, 140, 0))
            };

            foreach (var (flag, color) in colorMap)
            {
                if (status.HasFlag(flag))
                    colors.Add(color);
            }

            // No flag matched, so a neutral gray stands in. The same value is stored under "NONE"
            // in the string table.
            if (colors.Count == 0)
                colors.Add(Color.FromRgb(200, 200, 200));

            return colors;
        }


    }

    /// <summary>
    /// Static lookup tables from bin-code strings to colours and to ready-made frozen brushes,
    /// shared by the string extension methods below.
    /// </summary>
    public static class FastWaferPanelColors
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparer, so "good" does not find the "GOOD"
        /// entry.
        /// </summary>
        public static readonly Dictionary<string, Color> Colors = CreateColors();
        /// <summary>
        /// Static initialisers run in declaration order and CreateBrushes reads Colors, so this
        /// field must stay below Colors or it would enumerate a null table.
        /// </summary>
        public static readonly Dictionary<string, Brush> Brushes = CreateBrushes();

        private static Dictionary<string, Color> CreateColors()
        {
            // The indexer replaces an existing entry instead of throwing, so a key written twice
            // keeps its last value.
            Dictionary<string, Color> dictionary = new Dictionary<string, Color>();
            dictionary["A"] = Color.FromRgb(129, 242, 72);
            dictionary["B"] = Color.FromRgb(242, 242, 72);
            dictionary["C"] = Color.FromRgb(72, 242, 185);
            dictionary["D"] = Color.FromRgb(72, 157, 242);
            dictionary["E"] = Color.FromRgb(72, 72, 242);
            dictionary["F"] = Color.FromRgb(157, 72, 242);
            dictionary["G"] = Color.FromRgb(242, 72, 242);
            dictionary["H"] = Color.FromRgb(72, 242, 72);
            dictionary["I"] = Color.FromRgb(72, 242, 242);
            dictionary["J"] = Color.FromRgb(72, 242, 129);
            dictionary["K"] = Color.FromRgb(129, 242, 72);
            dictionary["L"] = Color.FromRgb(242, 242, 72);
            dictionary["M"] = Color.FromRgb(171, 242, 72);
            dictionary["N"] = Color.FromRgb(185, 72, 242);
            dictionary["O"] = Color.FromRgb(242, 72, 213);
            dictionary["P"] = Color.FromRgb(72, 185, 242);
            dictionary["Q"] = Color.FromRgb(72, 242, 185);
            dictionary["R"] = Color.FromRgb(171, 242, 72);
            dictionary["S"] = Color.FromRgb(199, 242, 72);
            dictionary["T"] = Color.FromRgb(72, 72, 242);
            dictionary["U"] = Color.FromRgb(88, 165, 49);
            dictionary["V"] = Color.FromRgb(165, 165, 49);
            dictionary["W"] = Color.FromRgb(49, 165, 127);
            dictionary["X"] = Color.FromRgb(49, 107, 165);
            dictionary["Y"] = Color.FromRgb(49, 49, 165);
            dictionary["Z"] = Color.FromRgb(107, 49, 165);


            // Numeric codes reuse the colour sequence of the letters. "1" matches "A" and "14"
            // matches "N", and the cycle restarts at "27" and again at "53".
            dictionary["1"] = Color.FromRgb(129, 242, 72);
            dictionary["2"] = Color.FromRgb(242, 242, 72);
            dictionary["3"] = Color.FromRgb(72, 242, 185);
            dictionary["4"] = Color.FromRgb(72, 157, 242);
            dictionary["5"] = Color.FromRgb(72, 72, 242);
            dictionary["6"] = Color.FromRgb(157, 72, 242);
            dictionary["7"] = Color.FromRgb(242, 72, 242);
            dictionary["8"] = Color.FromRgb(72, 242, 72);
            dictionary["9"] = Color.FromRgb(72, 242, 242);
            dictionary["10"] = Color.FromRgb(72, 242, 129);
            dictionary["11"] = Color.FromRgb(129, 242, 72);
            dictionary["12"] = Color.FromRgb(242, 242, 72);
            dictionary["13"] = Color.FromRgb(171, 242, 72);
            dictionary["14"] = Color.FromRgb(185, 72, 242);
            dictionary["15"] = Color.FromRgb(242, 72, 213);
            dictionary["16"] = Color.FromRgb(72, 185, 242);
            dictionary["17"] = Color.FromRgb(72, 242, 185);
            dictionary["18"] = Color.FromRgb(171, 242, 72);
            dictionary["19"] = Color.FromRgb(199, 242, 72);
            dictionary["20"] = Color.FromRgb(72, 72, 242);
            dictionary["21"] = Color.FromRgb(88, 165, 49);
            dictionary["22"] = Color.FromRgb(165, 165, 49);
            dictionary["23"] = Color.FromRgb(49, 165, 127);
            dictionary["24"] = Color.FromRgb(49, 107, 165);
            dictionary["25"] = Color.FromRgb(49, 49, 165);
            dictionary["26"] = Color.FromRgb(107, 49, 165);

            dictionary["27"] = Color.FromRgb(129, 242, 72);
            dictionary["28"] = Color.FromRgb(242, 242, 72);
            dictionary["29"] = Color.FromRgb(72, 242, 185);
            dictionary["30"] = Color.FromRgb(72, 157, 242);
            dictionary["31"] = Color.FromRgb(72, 72, 242);
            dictionary["32"] = Color.FromRgb(157, 72, 242);
            dictionary["33"] = Color.FromRgb(242, 72, 242);
            dictionary["34"] = Color.FromRgb(72, 242, 72);
            dictionary["35"] = Color.FromRgb(72, 242, 242);
            dictionary["36"] = Color.FromRgb(72, 242, 129);
            dictionary["37"] = Color.FromRgb(129, 242, 72);
            dictionary["38"] = Color.FromRgb(242, 242, 72);
            dictionary["39"] = Color.FromRgb(171, 242, 72);
            dictionary["40"] = Color.FromRgb(185, 72, 242);
            dictionary["41"] = Color.FromRgb(242, 72, 213);
            dictionary["42"] = Color.FromRgb(72, 185, 242);
            dictionary["43"] = Color.FromRgb(72, 242, 185);
            dictionary["44"] = Color.FromRgb(171, 242, 72);
            dictionary["45"] = Color.FromRgb(199, 242, 72);
            dictionary["46"] = Color.FromRgb(72, 72, 242);
            dictionary["47"] = Color.FromRgb(88, 165, 49);
            dictionary["48"] = Color.FromRgb(165, 165, 49);
            dictionary["49"] = Color.FromRgb(49, 165, 127);
            dictionary["50"] = Color.FromRgb(49, 107, 165);
            dictionary["51"] = Color.FromRgb(49, 49, 165);
            dictionary["52"] = Color.FromRgb(107, 49, 165);

            dictionary["53"] = Color.FromRgb(129, 242, 72);
            dictionary["54"] = Color.FromRgb(242, 242, 72);
            dictionary["55"] = Color.FromRgb(72, 242, 185);
            dictionary["56"] = Color.FromRgb(72, 157, 242);
            dictionary["57"] = Color.FromRgb(72, 72, 242);
            dictionary["58"] = Color.FromRgb(157, 72, 242);
            dictionary["59"] = Color.FromRgb(242, 72, 242);
            dictionary["60"] = Color.FromRgb(72, 242, 72);
            dictionary["61"] = Color.FromRgb(72, 242, 242);
            dictionary["62"] = Color.FromRgb(72, 242, 129);
            dictionary["63"] = Color.FromRgb(129, 242, 72);
            dictionary["64"] = Color.FromRgb(242, 242, 72);

            // Status names carry the same RGB values as the table in GetColors, so a die looks the
            // same whether drawn from its DieStatus or from its name string. RANGE and SELECT
            // exist only here.
            dictionary["GOOD"] = Color.FromRgb(0, byte.MaxValue, 0);
            dictionary["BAD"] = Color.FromRgb(byte.MaxValue, 0, 0);
            dictionary["EMPTY"] = Color.FromRgb(245, 245, 220);
            dictionary["REF"] = Color.FromRgb(0, 191, byte.MaxValue);
            dictionary["IGNORE"] = Color.FromRgb(105, 105, 105);
            dictionary["EDGE"] = Color.FromRgb(169, 169, 169);
            dictionary["UGLY"] = Color.FromRgb(249, 115, 22);
            dictionary["RETEST"] = Color.FromRgb(byte.MaxValue, 215, 0);
            dictionary["HOLD"] = Color.FromRgb(byte.MaxValue, 140, 0);
            dictionary["NONE"] = Color.FromRgb(200, 200, 200);
            dictionary["RANGE"] = Color.FromRgb(30, 144, byte.MaxValue);
            dictionary["SELECT"] = Color.FromRgb(byte.MaxValue, byte.MaxValue, 0);
            // These reassign the earlier letter keys Z, W and F, so those three letters end up
            // with these colours rather than the ones in the A-to-Z block.
            dictionary["Z"] = Color.FromRgb(220, 20, 60);
            dictionary["W"] = Color.FromRgb(139, 92, 246);
            dictionary["F"] = Color.FromRgb(245, 245, 220);
            return dictionary;
        }

        /// <summary>
        /// Builds one frozen SolidColorBrush per colour entry under the same key, so callers share
        /// a brush instead of allocating one per die.
        /// </summary>
        private static Dictionary<string, Brush> CreateBrushes()
        {
            Dictionary<string, Brush> dictionary = new Dictionary<string, Brush>(Colors.Count);
            foreach (KeyValuePair<string, Color> color in Colors)
            {
                SolidColorBrush brush = new SolidColorBrush(color.Value);
                // Frozen brushes can be handed to any number of elements and threads without
                // change tracking.
                brush.Freeze();
                dictionary[color.Key] = brush;
            }
            return dictionary;
        }
    }
    public static class BinColorExtensions
    {
        // 최고 성능: string → Color
        public static Color ToColor(this string binCode)
        {
            // Null, empty or whitespace-only codes draw nothing. A code with surrounding spaces,
            // such as " A", is not trimmed, so it misses the table and gets gray.
            if (string.IsNullOrWhiteSpace(binCode))
                return System.Windows.Media.Colors.Transparent;

            // Any code not in the table falls back to gray, for example "65" or lowercase "a".
            return FastWaferPanelColors.Colors.TryGetValue(binCode, out Color color)
                ? color
                : System.Windows.Media.Colors.Gray;
        }

        // 최고 성능: string → Brush
        public static Brush ToBrush(this string binCode)
        {
            if (string.IsNullOrWhiteSpace(binCode))
                return System.Windows.Media.Brushes.Transparent;

            // Returns the shared frozen brush from the table, so callers must not try to modify
            // it.
            return FastWaferPanelColors.Brushes.TryGetValue(binCode, out Brush brush)
                ? brush
                : System.Windows.Media.Brushes.Gray;
        }

        // 기본값 있는 버전
        public static Brush ToBrush(this string binCode, Brush fallback)
        {
            // A null fallback is replaced by the same defaults as the plain overload: transparent
            // for blank codes and gray for unknown ones.
            if (string.IsNullOrWhiteSpace(binCode))
                return fallback ?? System.Windows.Media.Brushes.Transparent;

            return FastWaferPanelColors.Brushes.TryGetValue(binCode, out Brush brush)
                ? brush
                : (fallback ?? System.Windows.Media.Brushes.Gray);
        }

        // TryGet 패턴 지원
        public static bool TryGetColor(this string binCode, out Color color)
        {
            // Dictionary lookups throw on a null key, so null is turned into an empty string,
            // which no table entry uses, and the method returns false with color set to its
            // default. Whitespace codes are not filtered here and likewise return false.
            return FastWaferPanelColors.Colors.TryGetValue(binCode ?? "", out color);
        }
    }
}
