using System;
using System.Linq;
using BitWaferMap;
using Xunit;

namespace BitWaferMap.Tests
{
    public class DieStatusHelperTests
    {
        [Theory]
        [InlineData(1, DieStatus.GOOD)]
        [InlineData(2, DieStatus.BAD)]
        [InlineData(3, DieStatus.EMPTY)]
        [InlineData(4, DieStatus.REF)]
        [InlineData(5, DieStatus.EMPTY | DieStatus.IGNORE | DieStatus.EDGE)]
        [InlineData(6, DieStatus.EDGE)]
        [InlineData(7, DieStatus.UGLY)]
        [InlineData(8, DieStatus.NONE)]
        public void FromSigma_GivesEachSigmaItsStatus(int sigma, DieStatus expected)
        {
            Assert.Equal(expected, DieStatusHelper.FromSigma(sigma));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(9)]
        public void FromSigma_ThrowsOutsideOneToEight(int sigma)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => DieStatusHelper.FromSigma(sigma));
        }

        [Fact]
        public void RandomBatch_YieldsAsManyStatusesAsAsked()
        {
            var all = Enumerable.Range(1, 8).Select(DieStatusHelper.FromSigma).ToList();

            var batch = DieStatusHelper.RandomBatch(200).ToList();

            Assert.Equal(200, batch.Count);
            Assert.All(batch, s => Assert.Contains(s, all));
            Assert.Empty(DieStatusHelper.RandomBatch(0));
        }

        [Fact]
        public void RandomValidAndRandomMain_StayInTheirSigmaRanges()
        {
            var valid = Enumerable.Range(1, 5).Select(DieStatusHelper.FromSigma).ToList();
            var main = Enumerable.Range(1, 3).Select(DieStatusHelper.FromSigma).ToList();

            for (int i = 0; i < 500; i++)
            {
                Assert.Contains(DieStatusHelper.RandomValid(), valid);
                Assert.Contains(DieStatusHelper.RandomMain(), main);
            }
        }
    }
}
