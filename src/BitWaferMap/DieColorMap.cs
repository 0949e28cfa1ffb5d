/*
 * Maps die status bit values to display brushes through an observable list of flag and brush
 * entries. Every add, remove, replace, move or clear rebuilds two 512-slot tables: one holding the
 * brush of the first entry that matches each value, and one that combines the brushes of all
 * matching non-zero flags into stacked bands. The Resolve overloads only index these tables, so a
 * lookup never scans the list. Out-of-range numbers, blank strings and unparsable strings get a
 * frozen light grey default, and strings are read as letters before being read as decimal numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows;

namespace BitWaferMap
{
    /// <summary>
    ///  Die 状态颜色条目——代表一种 DieStatus 标志位及其对应的显示笔刷
    /// </summary>
    public class DieColorEntry
    {
        /// <summary>  DieStatus 标志位整数值  </summary>
        public int Flag { get; set; }

        /// <summary>  对应的颜色值  </summary>
        public Color Color { get; set; }

        /// <summary>  对应的显示笔刷  </summary>
        public Brush Brush { get; set; }
    }

    /// <summary>
    ///  Die 状态颜色映射表 DieColorMap
    /// </summary>
    /// <remarks>
    ///  集合变化（CollectionChanged）时重建颜色查找表（LUT）。
    ///  --
    ///  查找策略：
    ///<list type="number">
    ///    <item>"Resolve(DieStatus)"：查组合 LUT，多个标志位匹配时返回叠加笔刷</item>
    ///    <item>"Resolve(int)"：查单值 LUT，返回第一个匹配项目的笔刷</item>
    ///    <item>"Resolve(string)"：解析字母或数字字符串后查单值 LUT</item>
    ///  </list>
    /// </remarks>
    public class DieColorMap : ObservableCollection<DieColorEntry>
    {
        /// <summary>  创建冻结的默认笔刷  </summary>
        private static Brush CreateDefault()
        {
            // This brush is frozen so one instance can be shared by both tables and by any thread.
            var b = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            b.Freeze();
            return b;
        }

        private static readonly Brush DefaultBrush = CreateDefault();

        // LUT 大小 512：覆盖 DieStatus 位域范围 0~511
        private const int LutSize = 512;
        /// <summary>
        /// Each table is indexed directly by the status value and replaced as a whole array, so a
        /// reader sees either the old table or the new one.
        /// </summary>
        private Brush[] _compositeLut = new Brush[LutSize];
        private Brush[] _singleLut = new Brush[LutSize];

        /// <summary>
        ///  构造 DieColorMap，注册 CollectionChanged 以重建 LUT
        /// </summary>
        public DieColorMap()
        {
            // Editing an entry's Flag or Brush in place raises no CollectionChanged, so the tables
            // refresh only when the list itself changes.
            CollectionChanged += (_, _) => RebuildLut();
            // Built once here, so on an empty map every Resolve call returns the default brush.
            RebuildLut();
        }

        #region 公开解析方法

        /// <summary>
        ///  按 DieStatus 枚举值查找颜色
        /// </summary>
        /// <remarks>
        ///  多个标志位匹配时返回叠加笔刷
        /// </remarks>
        public Brush Resolve(DieStatus status)
        {
            int key = (int)status;
            // The unsigned cast folds the negative test into one compare: -1 becomes 4294967295
            // and falls to the default.
            return (uint)key < LutSize ? _compositeLut[key] : DefaultBrush;
        }

        /// <summary>
        ///  按 int 值查找颜色（单值 LUT）
        /// </summary>
        public Brush Resolve(int value)
        {
            return (uint)value < LutSize ? _singleLut[value] : DefaultBrush;
        }

        /// <summary>
        ///  按显示值（如 \"1\", \"A\", \"127\"）解析颜色
        /// </summary>
        public Brush Resolve(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultBrush;

            value = value.Trim();

            // Letters are tried first, so "A" gives 1 and "AB" gives 28; "127" fails the letter
            // parse and is read as the number 127.
            if (TryParseLetter(value, out int number))
                return Resolve(number);

            if (int.TryParse(value, out int intValue))
                return Resolve(intValue);

            return DefaultBrush;
        }

        #endregion

        #region LUT 构建

        /// <summary>  重建颜色查找表  </summary>
        private void RebuildLut()
        {
            // New arrays are filled completely before the fields are swapped, so lookups never see
            // a half-built table.
            var composite = new Brush[LutSize];
            var single = new Brush[LutSize];
            for (int i = 0; i < LutSize; i++)
            {
                composite[i] = BuildComposite(i);
                single[i] = BuildSingle(i);
            }
            _compositeLut = composite;
            _singleLut = single;
        }

        /// <summary>  单值解析——返回第一个 Flag 为 0 或满足 (value &amp; Flag) != 0 的项目的笔刷</summary>
        private Brush BuildSingle(int value)
        {
            foreach (var entry in this)
            {
                // Entries are checked in list order, and a Flag of 0 matches every value, so such
                // an entry hides every entry listed after it.
                if (entry.Flag == 0 || (value & entry.Flag) != 0)
                    return entry.Brush;
            }
            return DefaultBrush;
        }

        /// <summary>  组合解析——收集所有匹配项目的笔刷并合成冻结笔刷</summary>
        private Brush BuildComposite(int value)
        {
            var matches = new List<Brush>(4);
            foreach (var entry in this)
            {
                // Flag-0 entries are left out of composites, so value 0 always resolves to the
                // default here, because no flag overlaps it.
                if (entry.Flag == 0)
                    continue;
                // Duplicates are detected by brush reference, so two entries that share one brush
                // instance give a single band.
                if ((value & entry.Flag) != 0 && !matches.Contains(entry.Brush))
                    matches.Add(entry.Brush);
            }

            if (matches.Count == 0) return DefaultBrush;
            if (matches.Count == 1) return matches[0];

            var group = new DrawingGroup();
            // Each brush gets an equal horizontal band, stacked top to bottom in list order; three
            // matches give bands at 0–1/3, 1/3–2/3 and 2/3–1.
            double h = 1.0 / matches.Count;
            for (int i = 0; i < matches.Count; i++)
            {
                var rect = new RectangleGeometry(
                    new Rect(0, i * h, 1.0, h));
                rect.Freeze();
                group.Children.Add(
                    new GeometryDrawing(matches[i], null, rect));
            }

            group.Freeze();
            // An absolute 0–1 viewbox with Fill stretches the unit bands over whatever rectangle
            // the brush paints.
            var brush = new DrawingBrush(group)
            {
                Stretch = Stretch.Fill,
                Viewbox = new Rect(0, 0, 1, 1),
                ViewboxUnits = BrushMappingMode.Absolute
            };
            brush.Freeze();
            return brush;
        }

        #endregion

        #region 字母解析

        /// <summary>  字母解析：A~Z → 1~26，多个字母按 26 进制累加（同 Excel 列名）</summary>
        public static bool TryParseLetter(string value, out int result)
        {
            result = 0;
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (char c in value)
            {
                int digit;
                if (c >= 'A' && c <= 'Z') digit = c - 'A' + 1;
                else if (c >= 'a' && c <= 'z') digit = c - 'a' + 1;
                else return false;
                // Letters count as base-26 digits from 1 to 26 with no zero, in either case: "AB"
                // is 1*26+2 = 28 and "ZZ" is 26*26+26 = 702.
                result = result * 26 + digit;
            }

            return true;
        }

        #endregion
    }
}
