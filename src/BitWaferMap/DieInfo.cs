using System;
using System.Windows.Media;

namespace BitWaferMap
{
    /// <summary>
    /// The Tag object is also serialized, so serializing fails if Tag holds a type that is not
    /// serializable.
    /// </summary>
    [Serializable]
    public class DieInfo : IDieInfo, IDieInfo<object>
    {
        /// <summary>
        /// A constant is compiled into the code of other assemblies that use it, so changing it
        /// means rebuilding those assemblies.
        /// </summary>
        public const double DefaultDieSize = 12d;

        /// <summary>
        /// Die 的 X 坐标
        /// </summary>
        public int X { get; set; }
        
        /// <summary>
        /// Die 的 Y 坐标
        /// </summary>
        public int Y { get; set; }
        
        /// <summary>
        /// Die 的行索引
        /// </summary>
        public int Row { get; set; }

        /// <summary>
        /// Die 的列索引
        /// </summary>
        public int Col { get; set; }

        /// <summary>
        /// Die 的扩展数据
        /// </summary>
        public object Tag { get; set; }

        private DieStatus _status;
        private double _physicalX;
        private double _physicalY;

        /// <summary>
        /// Die 状态
        /// </summary>
        public DieStatus Status
        {
            get => _status;
            set => _status = value;
        }

        /// <summary>
        /// Die 物理 X 坐标
        /// </summary>
        public double PhysicalX
        {
            get => _physicalX;
            set => _physicalX = value;
        }

        /// <summary>
        /// Die 物理 Y 坐标
        /// </summary>
        public double PhysicalY
        {
            get => _physicalY;
            set => _physicalY = value;
        }

        // IDieInfo<object> 显式接口实现
        int IDieInfo<object>.X => X;
        int IDieInfo<object>.Y => Y;
        int IDieInfo<object>.Row => Row;
        int IDieInfo<object>.Col => Col;
        object IDieInfo<object>.Tag => Tag;
        /// <summary>
        /// BinCode starts as an empty string, not null, so these members give an empty string until
        /// it is set.
        /// </summary>
        string IDieInfo<object>.BinCode => BinCode;

        /// <summary>
        /// 此芯片的 BIN 码
        /// </summary>
        public string BinCode { get; set; } = string.Empty;
        /// <summary>
        /// 默认的芯片颜色
        /// </summary>
        public static readonly System.Windows.Media.Brush DefaultBrush = System.Windows.Media.Brushes.LightGray;


    }
}
