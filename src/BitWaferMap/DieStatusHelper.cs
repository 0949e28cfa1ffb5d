using System;
using System.Collections.Generic;
using System.Threading;

namespace BitWaferMap
{
    /// <summary>
    /// DieStatus 测试数据生成帮助器类
    /// </summary>
    public static class DieStatusHelper
    {
        /// <summary>
        /// 线程安全的随机数生成器
        /// </summary>
        private static readonly ThreadLocal<Random> _threadRandom = new ThreadLocal<Random>(() =>
            new Random(Guid.NewGuid().GetHashCode()));

        /// <summary>
        /// 产生一个随机 BIN 码（1~63），不对应 DieStatus
        /// </summary>
        public static int NextBin()
        {
            // Next's upper bound is exclusive, so the result is always from 1 to 63.
            return _threadRandom.Value.Next(1, 64);
        }


        /// <summary>
        /// 根据权重策略随机生成一个 σ 值（1~8）
        /// σ=1：45% | σ=2：20% | σ=3：15% | σ=4：8% | σ=5：5% | σ=6：3% | σ=7：3% | σ=8：1%
        /// </summary>
        private static int NextSigma()
        {
            double r = _threadRandom.Value.NextDouble();
            // These are cumulative thresholds, so each band's width is its weight; for example,
            // 0.65 - 0.45 gives 20% for BAD.
            if (r < 0.45) return 1;  // GOOD
            else if (r < 0.65) return 2;  // BAD
            else if (r < 0.80) return 3;  // EMPTY
            else if (r < 0.88) return 4;  // REF
            else if (r < 0.93) return 5;  // EMPTY|IGNORE|EDGE
            else if (r < 0.96) return 6;  // EDGE
            else if (r < 0.99) return 7;  // UGLY
            // Only r from 0.99 up to 1.0 reaches this, which gives the 1% share.
            return 8;                      // NONE
        }

        /// <summary>
        /// 根据1~8的值，生成对应的 DieStatus
        /// </summary>
        /// <param name="sigma">1~8</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static DieStatus FromSigma(int sigma)
        {
            // Sigma 5 is a combined flag value, so in the composite table it resolves to a striped
            // brush when more than one of its flags has a colour.
            return sigma switch
            {
                1 => DieStatus.GOOD,
                2 => DieStatus.BAD,
                3 => DieStatus.EMPTY,
                4 => DieStatus.REF,
                5 => DieStatus.EMPTY | DieStatus.IGNORE | DieStatus.EDGE,
                6 => DieStatus.EDGE,
                7 => DieStatus.UGLY,
                8 => DieStatus.NONE,
                _ => throw new ArgumentOutOfRangeException(nameof(sigma), "西格玛值必须在1~8之间")
            };
        }

        /// <summary>
        /// 根据权重策略随机生成一个 DieStatus（FromSigma 的便捷方法）
        /// </summary>
        public static DieStatus Random()
        {
            return FromSigma(NextSigma());
        }

        /// <summary>
        /// 生成一个随机的有效 DieStatus（从 σ 值 1~5 中生成）
        /// </summary>
        public static DieStatus RandomValid()
        {
            // Next(1, 6) gives 1 to 5, uniform, without the weights NextSigma uses.
            return FromSigma(_threadRandom.Value.Next(1, 6));
        }

        /// <summary>
        /// 生成一个主流的 DieStatus（σ 值 1~3：GOOD|BAD|EMPTY）
        /// </summary>
        public static DieStatus RandomMain()
        {
            // Next(1, 4) gives 1 to 3, uniform.
            return FromSigma(_threadRandom.Value.Next(1, 4));
        }

        /// <summary>
        /// 生成一批随机的 DieStatus
        /// </summary>
        public static IEnumerable<DieStatus> RandomBatch(int count)
        {
            // Generation is lazy, so each enumeration of the result yields new random values; a
            // count of zero or less yields nothing.
            for (int i = 0; i < count; i++)
            {
                yield return Random();
            }
        }
    }
}
