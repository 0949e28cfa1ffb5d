namespace BitWaferMap
{
    /// <summary>
    /// FastWaferPanel 的交互模式
    /// </summary>
    public enum WaferPanelMode
    {
        /// <summary>
        /// 默认：缩放、平移、选择由面板处理
        /// </summary>
        Normal,

        /// <summary>
        /// The host adds dies itself, and the panel leaves the mouse alone.
        /// </summary>
        ExternalAdding
    }
}
