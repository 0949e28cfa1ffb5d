namespace BitWaferMap
{
    /// <summary>
    /// What FastWaferPanel and WaferPanel read of a die. Status can also be set, as WaferPanel's
    /// Mark GOOD and Mark BAD do.
    /// </summary>
    public interface IDieInfo
    {
        /// <summary>
        /// Die 的 X 坐标
        /// </summary>
        int X { get; }

        /// <summary>
        /// Die 的 Y 坐标
        /// </summary>
        int Y { get; }

        /// <summary>
        /// 此芯片的 BIN 码
        /// </summary>
        string BinCode { get; }

        /// <summary>
        /// Die 的扩展数据
        /// </summary>
        object Tag { get; }

        /// <summary>
        /// Die 状态
        /// </summary>
        DieStatus Status { get; set; }
    }
}
