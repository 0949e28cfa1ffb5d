using System;

namespace BitWaferMap
{
    /// <summary>
    /// Die 状态位域。Bits follow the colour order of DieStatusExtensions.GetColors, so the nine
    /// flags cover keys 0 to 511 of DieColorMap's tables.
    /// </summary>
    [Flags]
    public enum DieStatus
    {
        NONE = 0,
        GOOD = 1,
        BAD = 2,
        EMPTY = 4,
        REF = 8,
        IGNORE = 16,
        EDGE = 32,
        UGLY = 64,
        RETEST = 128,
        HOLD = 256
    }
}
